/*
 * Loads an envelope file into an EnvelopeModel and reports problems through an Action<string>
 * callback instead of throwing. ReadFile checks the path and the extension,
 * ConvertEnvFileToEnvelopeModel builds the model from what ReadEnvFile parsed, and ReadEnvFile
 * wraps EnvFile.Read. Each layer stores the inner layer's message in a local and passes it up.
 * Null is returned whenever the file can't be used.
 */
using QMelody.Ui.File.Envelope;
using QMelody.Ui.Model.Audio;
using QMelody.Ui.Utils;
using System;
using System.IO;

namespace QMelody.Ui.Service
{
    class EnvelopeService
    {
        public EnvelopeModel? ReadFile(Action<string> action, string envPath)
        {
            string path = envPath;

            try
            {
                // An empty path or a missing file is reported as message M0004, formatted with the
                // path, and null is returned.
                if (string.IsNullOrEmpty(path)
                || !System.IO.File.Exists(path))
                {
                    string errorMessage = string.Format(ResourceHelp.GetResourceValue<string>(Enum.MessageType.M0004), path);
                    action.Invoke(errorMessage);
                    return null;
                }

                // The extension is lowercased, so "Song.ENV" is handled the same as "song.env".
                string ext = Path.GetExtension(path).ToLower();
                string errorMessageError = string.Empty;
                EnvelopeModel? model = null;
                switch (ext)
                {
                    case ".env":
                        model = ConvertEnvFileToEnvelopeModel(msg => errorMessageError = msg, path);
                        break;
                    // Any other extension yields message M0008 and a null model.
                    default:
                        string errorMsg = string.Format(ResourceHelp.GetResourceValue<string>(Enum.MessageType.M0008), path);
                        errorMessageError = errorMsg;
                        break;
                }

                // Only non-empty messages reach the caller, so the empty message passed up after a
                // successful read is dropped here.
                if (!string.IsNullOrEmpty(errorMessageError))
                {
                    action.Invoke(errorMessageError);
                }
                return model;
            }
            catch (Exception ex)
            {
                action.Invoke(ex.Message);
                return null;
            }
        }

        EnvelopeModel? ConvertEnvFileToEnvelopeModel(Action<string> action, string envPath)
        {
            string path = envPath;

            string errorMessage = string.Empty;
            var envFileInfo = ReadEnvFile(msg => errorMessage = msg, path);

            if (envFileInfo == null)
            {
                action.Invoke(errorMessage);
                return null;
            }

            var model = new EnvelopeModel()
            {
                FilePath = path,
                Interval = envFileInfo.Interval,
                Step = envFileInfo.Step,
                Tempo = envFileInfo.Tempo,
            };

            // Points are copied one by one into the model's own EnvelopeList, keeping the file's
            // order.
            foreach (var point in envFileInfo.EnvelopeList)
            {
                model.EnvelopeList.Add(point);
            }

            return model;
        }

        EnvFileInfo? ReadEnvFile(Action<string> action, string envPath)
        {
            string path = envPath;

            try
            {
                var file = new EnvFile();

                string errorMessage = string.Empty;
                // The cast uses as, so a result of another type becomes null, just like a failed
                // read.
                var fileInfo = file.Read(msg => errorMessage = msg, path) as EnvFileInfo;
                // The callback runs even when Read left errorMessage empty, so the caller receives
                // an empty string on success.
                action.Invoke(errorMessage);

                return fileInfo;
            }
            catch (Exception ex)
            {
                _ = ex.Message;
                // Any exception from EnvFile is replaced with message M0009 naming the path; the
                // exception's own text is not passed on.
                string errorMessage = string.Format(ResourceHelp.GetResourceValue<string>(Enum.MessageType.M0009), path);
                action.Invoke(errorMessage);
                return null;
            }
        }
    }
}
