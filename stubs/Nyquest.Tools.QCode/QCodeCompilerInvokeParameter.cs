// Stand-in for the maker's Nyquest.Tools.QCode library: what the Q-Code build is started with, and the
// messages it reports.
using System;
using Nyquest.Tools.Nyasm;

namespace Nyquest.Tools.QCode
{
    public class QCodeCompilerInvokeParameter
    {
        public QCodeCompilerInvokeParameter(string qcFilePath)
        {
            QcFilePath = qcFilePath;
        }

        public event EventHandler<QCodeConsoleMessage> Message;

        public event EventHandler<NyasmConsoleProgress> ProgressChange;

        public string QcFilePath { get; }

        /// <summary>
        /// The name of the tool that asks for the build.
        /// </summary>
        public string ToolName { get; set; }

        /// <summary>
        /// Whether the SPI data is packed into the result.
        /// </summary>
        public bool PackSpi { get; set; }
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
