/*
 * Supplies a fixed welcome DataItem by invoking the callback synchronously with a null exception.
 */
using System;

namespace Q_Midi.Model
{
    public class DataService : IDataService
    {
        public void GetData(Action<DataItem, Exception> callback)
        {
            var item = new DataItem("Welcome to MVVM Light");
            callback(item, null);
        }
    }
}
