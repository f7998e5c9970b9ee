/*
 * Numbers a row in a grid of envelope nodes: given a node and the bound collection, it returns the
 * node's 1-based position as text, so the third node shows "3". If the first value is not a node,
 * or the second is not an ObservableCollection of nodes, it returns an empty string.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Data;
using QMelody.Ui.Model.Instrument;

namespace QMelody.Ui.Converter;

class NodeListDataGridConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values[0] is not EnvelopeListNodeModel model)
        {
            return string.Empty;
        }
        var index = (values[1] as ObservableCollection<EnvelopeListNodeModel>)?.IndexOf(model);
        // IndexOf returns -1 for a node that is not in the collection; that result still passes
        // this check and shows "0".
        if (index != null)
        {
            return string.Format("{0}", index + 1);
        }
        return string.Empty;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
