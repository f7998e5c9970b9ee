// Stand-in for the maker's Nyquest.Gui.Wpf library: the revision-history window, showing a history text.
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Nyquest.Gui.Wpf
{
    public class RevisionHistoryWpf : Window
    {
        private readonly TextBox _historyText;

        public RevisionHistoryWpf()
        {
            Title = "Revision History";
            Width = 640;
            Height = 480;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            _historyText = new TextBox
            {
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(8)
            };
            Content = _historyText;
        }

        /// <summary>
        /// Shows the history read from the stream as text.
        /// </summary>
        public void LoadHistory(Stream stream)
        {
            using (StreamReader reader = new StreamReader(stream))
            {
                _historyText.Text = reader.ReadToEnd();
            }
        }
    }
}
