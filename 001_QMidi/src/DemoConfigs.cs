/*
 * Lists chip demo configs with a Current pick that starts null and is never checked against the
 * list.
 */
using System.Collections.Generic;

namespace Q_Midi
{
    public class DemoConfigs : List<IDemoConfig>
    {
        private IDemoConfig _current;

        public IDemoConfig Current
        {
            get { return _current; }
            set { _current = value; }
        }
    }
}
