/*
 * Lets a dialog list envelope models and track the one the user selects. The OK command closes the
 * dialog with a true result. The selection starts as null until the view or a caller sets it.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using QMelody.Ui.Model.Audio;

namespace QMelody.Ui.ViewModel
{
    public class AddEnvelopeViewModel:ViewModelBase
    {
        private RelayCommand<Window> _okBtnCommand;
        /// <summary>
        /// Starts empty rather than null, so a bound list shows nothing until it is filled.
        /// Replacing the collection raises a change notification so the view rebinds.
        /// </summary>
        private ObservableCollection<EnvelopeModel> _envelopeCollection = new ObservableCollection<EnvelopeModel>();
        private EnvelopeModel _selectEnvelope;

        /// <summary> 
        /// EnvelopeCollection
        /// </summary>
        public ObservableCollection<EnvelopeModel> EnvelopeCollection
        {
            get=> _envelopeCollection;
            set
            {
                _envelopeCollection = value; 
                RaisePropertyChanged(nameof(EnvelopeCollection));
            }
        }

        /// <summary> 
        /// SelectEnvelope
        /// </summary>
        public EnvelopeModel SelectEnvelope
        {
            get=> _selectEnvelope;
            set
            {
                _selectEnvelope = value; 
                RaisePropertyChanged(nameof(SelectEnvelope));
            }
        }
        public ICommand OkButtonCommand => _okBtnCommand ?? (_okBtnCommand = new RelayCommand<Window>(OkClick,false));

        private void OkClick(Window e)
        {
            // Closes the dialog with a true result; a null window leaves it open.
            if (e != null) e.DialogResult = true;
        }
    }
}
