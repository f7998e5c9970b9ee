/*
 * Options for a save-file dialog: file name, filter, directory restore and title.
 */
namespace QMelody.Ui.Infomation.DialogInfo
{
    internal class SaveFileInfo
    {
        public string FileName { get; set; }

        public string Filter { get; set; }

        public bool RestoreDirectory { get; set; }

        public string Title { get; set; }
    }
}
