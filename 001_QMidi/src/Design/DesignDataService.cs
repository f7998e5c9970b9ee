/*
 * Supplies fixed design-time data: GetData builds one DataItem with a welcome string and passes it
 * synchronously to the callback with no error.
 */
using Q_Midi.Model;
using System;

namespace Q_Midi.Design
{
    using Q_Midi.Model;

    public class DesignDataService : IDataService
    {
        public void GetData(Action<DataItem, Exception> callback)
        {
            // Use this to create design time data

            var item = new DataItem("Welcome to MVVM Light [design]");
            callback(item, null);
        }
    }
}
