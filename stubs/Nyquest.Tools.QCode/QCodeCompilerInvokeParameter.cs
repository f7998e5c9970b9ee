// Stand-in for the maker's Nyquest.Tools.QCode library: what the Q-Code build is started with, and its messages.
using System;
using Nyquest.Tools.Nyasm;

namespace Nyquest.Tools.QCode
{
    public class QCodeCompilerInvokeParameter
    {
        /// <param name="qcFilePath">the Q-Code project to build</param>
        public QCodeCompilerInvokeParameter(string qcFilePath)
        {
            QcFilePath = qcFilePath;
        }

        internal string QcFilePath { get; }

        public event EventHandler<QCodeConsoleMessage> Message;

        public event EventHandler<NyasmConsoleProgress> ProgressChange;

        /// <summary>
        /// The name of the tool that asks for the build.
        /// </summary>
        public string ToolName { get; set; }

        /// <summary>
        /// Whether the SPI data is packed into the result.
        /// </summary>
        public bool PackSpi { get; set; }

        internal void ReportProgress(int progress)
        {
            ProgressChange?.Invoke(this, new NyasmConsoleProgress(progress, null));
        }

        internal void ReportMessage(string text)
        {
            Message?.Invoke(this, new QCodeConsoleMessage(text));
        }
    }

    public class QCodeConsoleMessage : EventArgs
    {
        public QCodeConsoleMessage(string msgText)
        {
            MsgText = msgText;
        }

        public string MsgText { get; }
    }
}
