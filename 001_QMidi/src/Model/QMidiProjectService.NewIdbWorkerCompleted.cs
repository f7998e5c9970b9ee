/*
 * Relays progress from the IDB-loading background worker to ProcessValueChanged and handles its
 * completion. A failed load is reported through IdbFileAdded as one error message. A successful
 * load appends its IdbFiles to the current project, marks the project dirty and passes the same
 * files on.
 */
using Q_Midi.Service;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Q_Midi.Model
{
    public partial class QMidiProjectService
    {
        private void NewIdbFileBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            ProcessEventArgs arguments = new ProcessEventArgs
            {
                Value = e.ProgressPercentage,
            };
            ProcessValueChanged?.Invoke(this, arguments);
        }

        private void NewIdbFileBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The worker returns a failure as its Result, not through e.Error, so this type test
            // picks the path.
            if (e.Result is System.Exception)
            {
                System.Exception exception = e.Result as System.Exception;

                IdbFileEventArgs arguments = new IdbFileEventArgs();

                Message message = new Message()
                {
                    Description = MessageService.GetMessage(58),
                    Type = MessageType.Error
                };
                arguments.Messages.Add(message);

                IdbFileAdded?.Invoke(this, arguments);
            }
            else
            {
                List<IdbFile> filenames = e.Result as List<IdbFile>;
                // With no open project, the loaded files are dropped and IdbFileAdded is not
                // raised.
                if (_currentProject != null)
                {
                    _currentProject.IdbFiles.AddRange(filenames);
                    _currentProject.IsDirty = true;

                    // Raise Event
                    IdbFileEventArgs arguments = new IdbFileEventArgs();
                    arguments.IdbFiles.AddRange(filenames);
                    IdbFileAdded?.Invoke(this, arguments);
                }
            }
            // Runs on both paths, after any IdbFileAdded listeners have returned.
            RaiseProcessEndEvent();
        }

    }
}
