/*
 * Main window code-behind: after loading its markup, it takes its view model from the Locator
 * resource and registers a domain-wide handler that shows unhandled exceptions in an error box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using QMelody.Ui.ViewModel;

namespace QMelody.Ui.View
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // This must run after InitializeComponent so the window's resources are loaded.
            DataContext = ((QMelodyLocator)FindResource("Locator")).MainViewModel;
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionHandler);
        }

        private void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            Exception error = (Exception)e.ExceptionObject;

            string message = error.Message;
            if (error.InnerException != null)
            {
                // The inner exception's message and stack trace replace the outer message
                // entirely.
                message = error.InnerException.Message + "\r\n" +
                error.InnerException.StackTrace;
            }

            MessageBox.Show(message, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
