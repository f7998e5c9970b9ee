// Stand-in for the maker's Nyquest.Gui.Wpf library: the About window, showing the running program's title and version.
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace Nyquest.Gui.Wpf
{
    public class AboutDialogWpf : Window
    {
        public AboutDialogWpf()
        {
            Assembly assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            string product = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? assembly.GetName().Name;
            string copyright = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? string.Empty;

            Title = "About " + product;
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            Button okButton = new Button { Content = "OK", IsDefault = true, IsCancel = true, Width = 80, Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
            okButton.Click += (s, e) => Close();

            StackPanel panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock { Text = product, FontWeight = FontWeights.Bold });
            panel.Children.Add(new TextBlock { Text = "Version " + assembly.GetName().Version });
            panel.Children.Add(new TextBlock { Text = copyright });
            panel.Children.Add(okButton);
            Content = panel;
        }
    }
}
