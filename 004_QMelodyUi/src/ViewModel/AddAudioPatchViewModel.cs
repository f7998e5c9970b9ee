/*
 * Holds the audio models a dialog lists and the one the user picks, and closes that dialog with a
 * true result when the OK command runs with the window as its parameter. A caller can fill
 * AudioCollection before showing the dialog and read SelectAudio after it closes.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using QMelody.Ui.Model.Audio;

namespace QMelody.Ui.ViewModel
{
    public class AddAudioPatchViewModel:ViewModelBase
    {
        private RelayCommand<Window> _okBtnCommand;
        private AudioModel _selectAudio;
        private ObservableCollection<AudioModel> _audioCollection = new ObservableCollection<AudioModel>();

        /// <summary> 
        /// AudioCollection
        /// </summary>
        public ObservableCollection<AudioModel> AudioCollection
        {
            get=> _audioCollection;
            set
            {
                _audioCollection = value; 
                RaisePropertyChanged(nameof(AudioCollection));
            }
        }

        /// <summary> 
        /// 选择AudioModel
        /// </summary>
        public AudioModel SelectAudio
        {
            get=> _selectAudio;
            set
            {
                _selectAudio = value; 
                RaisePropertyChanged(nameof(SelectAudio));
            }
        }

        /// <summary>
        /// The command is created on first read and then reused, so every binding gets the same
        /// instance.
        /// </summary>
        public ICommand OkButtonCommand => _okBtnCommand ?? (_okBtnCommand = new RelayCommand<Window>(OkClick,false));

        private void OkClick(Window e)
        {
            // Setting DialogResult closes a window opened with ShowDialog; a null parameter does
            // nothing and the dialog stays open.
            if (e != null) e.DialogResult = true;
        }
    }
}
