/*
 * Labels a MarkNumberModel with its abbreviation followed by its index, adding the tag in brackets
 * when one is set. For example, abbreviation M, index 3 and tag intro give "M3 [intro]". Any other
 * value returns an empty string, and ConvertBack throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using QMelody.Ui.Model.Mark;

namespace QMelody.Ui.Converter;

class MarkNumberConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if(value is not MarkNumberModel markModel)
        {
            return string.Empty;
        }
        if (!string.IsNullOrEmpty(markModel.Tag))
        {
            return $"{markModel.Abbreviate}{markModel.Index} [{markModel.Tag}]";
        }
        else
        {
            return $"{markModel.Abbreviate}{markModel.Index}";
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
