// Stand-in for the maker's Nyquest.Tools.QCode.BuildService library: the Q-Code build service, which is not rebuilt.
using Nyquest.Tools.QCode;

namespace Nyquest.Tools.QCode.BuildService
{
    public class QCodeBuildService
    {
        public static QCodeBuildService GetInstance(IToolInfo toolInfo)
        {
            return new QCodeBuildService();
        }

        /// <summary>
        /// No build service is at hand: nothing is built and the result is false.
        /// </summary>
        public bool Build(QCodeCompilerInvokeParameter parameter)
        {
            return false;
        }

        /// <summary>
        /// Ends the service (there is none running).
        /// </summary>
        public void Shutdown()
        {
        }
    }
}
