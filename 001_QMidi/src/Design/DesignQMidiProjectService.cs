/*
 * Design-time project service whose four project methods return at once without calling their
 * callbacks, so no project and no error ever reaches the caller.
 */
using Q_Midi.Model;
using System;

namespace Q_Midi.Design
{
    using Q_Midi.Model;

    public class DesignQMidiProjectService : IQMidiProjectService
    {
        public void ClodeProject(Action<QMidiProject, Exception> callback)
        {
        }

        public void OpenProject(string filePath, Action<QMidiProject, Exception> callback)
        {
        }

        public void SaveAsProject(Action<QMidiProject, Exception> callback)
        {
        }

        public void SaveProject(Action<QMidiProject, Exception> callback)
        {
        }
    }
}
