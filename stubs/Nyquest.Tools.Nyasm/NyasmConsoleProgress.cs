// Stand-in for the maker's Nyquest.Tools.Nyasm library: the progress that the assembler reports.
using System;

namespace Nyquest.Tools.Nyasm
{
    public class NyasmConsoleProgress : EventArgs
    {
        public NyasmConsoleProgress(int progress, object userState)
        {
            Progress = progress;
            UserState = userState;
        }

        /// <summary>
        /// The progress in percent; -1 when the assembler reports a result in UserState.
        /// </summary>
        public int Progress { get; }

        public object UserState { get; }
    }
}
