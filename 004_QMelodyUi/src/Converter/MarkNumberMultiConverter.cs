/*
 * Builds a mark label from a MarkType and a number, looking up the type's abbreviation through
 * MarkService. When a third value is bound, it is read as a track index and added as a prefix, so
 * track 2 and number 5 give "Track2: " followed by the abbreviation and 5. A value of the wrong
 * type or a missing value falls into the catch and returns an empty string.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using QMelody.Ui.Enum;
using QMelody.Ui.Service;

namespace QMelody.Ui.Converter;

class MarkNumberMultiConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        try 
        {
            var markType = MarkService.GetMarkTypeAbbreviate((MarkType)values[0]);
            int number =(int) values[1];
            // Only the count of bound values selects the fingering format, not their contents.
            bool fingeringMark = values.Length >= 3;
            int trackIndex = fingeringMark ? (int)values[2] : 0;
            return fingeringMark ?
                $"Track{trackIndex}: {markType}{number}" :
                $"{markType}{number}";
        }
        catch (Exception ex)
        {
            var message = ex.Message;
            return string.Empty;
        }
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
