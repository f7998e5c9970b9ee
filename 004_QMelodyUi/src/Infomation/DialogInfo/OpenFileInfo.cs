/*
 * Options for an open-file dialog: filter, multi-select, title, and directory restore, which
 * defaults to on.
 */
namespace QMelody.Ui.Infomation.DialogInfo
{
    internal class OpenFileInfo
    {
        public string Filter { get; set; }

        public bool MultiSelect { get; set; }

        public bool RestoreDirectory { get; set; } = true;

        public string Title { get; set; } = string.Empty;
    }
}
