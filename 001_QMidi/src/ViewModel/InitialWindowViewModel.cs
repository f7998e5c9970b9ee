/*
 * Drives the start window where the user picks a ProjectSeries by double-clicking one of three
 * entries or confirms with OK. Each pick sets ProjectSeries and then raises
 * InitialProjectFinished, so subscribers read the series just chosen. OK raises the same event
 * with whatever series is current and leaves closing the window to subscribers. Commands are
 * created lazily and then reused. Cancel only closes the window.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using System;
using System.Runtime.ConstrainedExecution;
using System.Windows;
using System.Windows.Input;

namespace Q_Midi.ViewModel
{
    public class InitialWindowViewModel : ViewModelBase
    {
        public InitialWindowViewModel()
        {
        }

        #region 定义

        string _title = "Q-MIDI";

        /// <summary>
        /// Ny5Plus67Nx1 is preselected, so OK without a double-click reports that series.
        /// </summary>
        ProjectSeries _projectSeries= ProjectSeries.Ny5Plus67Nx1;
        public ProjectSeries ProjectSeries
        {
            get
            {
                return _projectSeries;
            }
            set
            {
                if (_projectSeries == value)
                    return;
                _projectSeries = value;
                RaisePropertyChanged("ProjectSeries");
            }
        }

        public string Title
        {
            get {
                return _title;
            }
            set {
                if (_title==value)
                {
                    return;
                }
                _title = value;
                RaisePropertyChanged("Title");
            }
        }

        /// <summary>
        /// Raised with null event args; subscribers must read the choice from ProjectSeries on the
        /// sender, not from the args.
        /// </summary>
        public event EventHandler InitialProjectFinished;
        #endregion 定义

        RelayCommand<MouseButtonEventArgs> _ny25DoubleClickCommand;
        /// <summary>
        /// Exposed as ICommand, so the view can only execute it; the typed RelayCommand stays
        /// private.
        /// </summary>
        public ICommand Ny25DoubleClickCommand
        {
            get
            {
                if (_ny25DoubleClickCommand == null)
                    _ny25DoubleClickCommand = new RelayCommand<MouseButtonEventArgs>(ExecuteNy25DoubleClick);
                return _ny25DoubleClickCommand;
            }
        }
        RelayCommand<MouseButtonEventArgs> _ny5Plus67Nx1DoubleClickCommand;
        public ICommand Ny5Plus67Nx1DoubleClickCommand
        {
            get
            {
                if (_ny5Plus67Nx1DoubleClickCommand == null)
                    _ny5Plus67Nx1DoubleClickCommand = new RelayCommand<MouseButtonEventArgs>(ExecuteNy5Plus67Nx1DoubleClick);
                return _ny5Plus67Nx1DoubleClickCommand;
            }
        }
        RelayCommand<MouseButtonEventArgs> _ny8LDoubleClickCommand;
        public ICommand Ny8LDoubleClickCommand
        {
            get
            {
                if (_ny8LDoubleClickCommand == null)
                    _ny8LDoubleClickCommand = new RelayCommand<MouseButtonEventArgs>(ExecuteNy8LDoubleClick);
                return _ny8LDoubleClickCommand;
            }
        }


        /// <summary>
        /// Series first, then the event, so handlers see the new value; marking the mouse event
        /// handled keeps the double-click from routing further.
        /// </summary>
        private void ExecuteNy5Plus67Nx1DoubleClick(MouseButtonEventArgs e)
        {
            ProjectSeries = ProjectSeries.Ny5Plus67Nx1;
            if (InitialProjectFinished != null)
                InitialProjectFinished(this, null);
            e.Handled = true;
        }

        private void ExecuteNy25DoubleClick(MouseButtonEventArgs e)
        {
            ProjectSeries = ProjectSeries.Ny25;
            if (InitialProjectFinished != null)
                InitialProjectFinished(this, null);
            e.Handled = true;
        }


        private void ExecuteNy8LDoubleClick(MouseButtonEventArgs e)
        {
            ProjectSeries = ProjectSeries.Ny8L;
            if (InitialProjectFinished != null)
                InitialProjectFinished(this, null);
            e.Handled = true;
        }

        RelayCommand<Window> _okCommand;
        public ICommand OkCommand
        {
            get
            {
                if (_okCommand == null)
                    _okCommand = new RelayCommand<Window>(ExecuteOk);
                return _okCommand;
            }
        }
        RelayCommand<Window> _cancelCommand;
        public ICommand CancelCommand
        {
            get
            {
                if (_cancelCommand == null)
                    _cancelCommand = new RelayCommand<Window>(ExecuteCancel);
                return _cancelCommand;
            }
        }

        /// <summary>
        /// Unlike Cancel, this does not close the window; the window parameter is not used.
        /// </summary>
        private void ExecuteOk(Window win)
        {
            if (InitialProjectFinished != null)
                InitialProjectFinished(this, null);
        }
        private void ExecuteCancel(Window win)
        {
            // The start window is shown modeless, so it is closed without a DialogResult.
            if (win != null)
            {
                win.Close();
            }
        }
    }
}
