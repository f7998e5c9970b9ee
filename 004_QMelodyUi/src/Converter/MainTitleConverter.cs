/*
 * Joins a program title and a project title into a window caption, adding an asterisk when an
 * optional third bound value is true. For example, "App", "Song" and true give "App - Song*". A
 * missing program title returns an empty string, and a missing project title returns the program
 * title alone.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace QMelody.Ui.Converter;

class MainTitleConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        try 
        {
            var modified = false;
            var programTitle = values[0] as string;
            var projectTitle = values[1] as string;
            if (string.IsNullOrEmpty(programTitle)) 
            {
                return string.Empty;
            }
            if (string.IsNullOrEmpty(projectTitle))
            {
                return programTitle;
            }
            // A third value that is not a bool is caught here, and the title shows without the
            // asterisk.
            if (values.Length == 3)
            {
                try
                {
                    modified = (bool)values[2];
                }
                catch (Exception ex)
                {
                    var message = ex.Message;
                }
            }
            return modified ? $"{programTitle} - {projectTitle}*" : $"{programTitle} - {projectTitle}";
        }
        catch (Exception ex)
        {
            // Fewer than two values, or any other failure, end up here and give an empty title.
            var message = ex.Message;
            return string.Empty;
        }
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
