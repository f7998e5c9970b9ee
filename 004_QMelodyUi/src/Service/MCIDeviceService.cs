/*
 * Plays a MIDI file through Windows MCI command strings, all sent to one fixed device alias, so
 * every instance drives the same MCI device. Load closes whatever is already open under that
 * alias, opens the file, switches the time format to milliseconds and then reads the total length;
 * that order matters because length and position replies are only in milliseconds after the format
 * command. Play starts from the cached _position, Stop halts playback and refreshes that cache
 * from the device, and reading Position queries the device each time. The finalizer stops and
 * closes the alias when the object is collected.
 */
using System.Runtime.Remoting.Contexts;
using System.Text;
using QMelody.Ui.Utils;

namespace QMelody.Ui.Service
{
    internal class MCIDeviceService
    {
        /// <summary>
        /// 获取/设置 歌曲总长度（ms）
        /// </summary>
        public long TotalLength { get; private set; }

        /// <summary>
        /// 获取/设置 当前位置（ms）
        /// </summary>
        public long Position
        {
            get
            {
                GetPosition();
                return _position;
            }
            set => _position = value;
        }

        /// <summary>
        /// 加载MIDI文件（暂不支持异步操作）
        /// </summary>
        public void Load(string filePath)
        {
            // A missing file returns silently and leaves any open device and TotalLength as they
            // were.
            if (!System.IO.File.Exists(filePath))
            {
                return;
            }

            // An empty mode reply is taken to mean nothing is open under the alias; otherwise the
            // previous file is closed before the alias is reused.
            if (GetCurrentStatusString() != "")
            {
                close();
            }

            _position = 0;
            Open(filePath);
            SetTimeFormatMilliseconds();
            GetTotalLength();
        }

        public void Play()
        {
            playFrom(_position);
        }

        public void Stop()
        {
            stop();
            GetPosition();
        }

        public void Close()
        {
            close();
        }

        public void GoToStart()
        {
            goToStart();
        }

        public void GoToEnd()
        {
            goToEnd();
        }

        public string GetCurrentStatus()
        {
            return GetCurrentStatusString();
        }

        #region method

        /// <summary>
        /// Sends "status &lt;alias&gt; mode" and returns the device's reply text, read into a
        /// buffer of _capacity characters.
        /// </summary>
        private string GetCurrentStatusString()
        {
            var sb = new StringBuilder(_capacity);
            NativeMethod.mciSendString($"status {sAlias} mode", sb, sb.Capacity, System.IntPtr.Zero);
            return sb.ToString();
        }

        private void close()
        {
            NativeMethod.mciSendString($"close {sAlias}",  null, 0, System.IntPtr.Zero);
        }

        /// <summary>
        /// Opens the quoted path under the shared alias and returns the MCI error code, which is
        /// zero on success.
        /// </summary>
        private long Open(string sFileName)
        {
            long ret = 0;
            long tmp = NativeMethod.mciSendString("open \"" + sFileName + $"\" alias {sAlias}",  null, 0, System.IntPtr.Zero);
            if (tmp != 0)
            {
                ret = tmp;
            }

            return ret;
        }

        private long SetTimeFormatMilliseconds()
        {
            long ret = 0;
            //这里必须选择以毫秒为单位，否则所有毫秒数据是无法操作的
            long tmp = NativeMethod.mciSendString($"set {sAlias} time format milliseconds",  null, 0, System.IntPtr.Zero);
            if (tmp != 0 )
            {
                ret = tmp;
            }

            return ret;
        }

        /// <summary>
        /// Because the time format is milliseconds, a value of 1500 starts playback 1.5 seconds
        /// into the file.
        /// </summary>
        private long playFrom(long milliseconds)
        {
            long ret = 0;
            var sb = new StringBuilder(_capacity);
            long tmp = NativeMethod.mciSendString($"play {sAlias} from " + milliseconds.ToString(), sb, sb.Capacity, System.IntPtr.Zero);
            if (tmp != 0)
            {
                ret = tmp;
            }

            return ret;
        }

        private void stop()
        {
            var sb = new StringBuilder(_capacity);
            NativeMethod.mciSendString($"stop {sAlias}", sb, sb.Capacity, System.IntPtr.Zero);
        }

        private void goToStart()
        {
            var sb = new StringBuilder(_capacity);
            NativeMethod.mciSendString($"seek {sAlias} to start", sb, sb.Capacity, System.IntPtr.Zero);
        }

        private void goToEnd()
        {
            var sb = new StringBuilder(_capacity);
            NativeMethod.mciSendString($"seek {sAlias} to end", sb, sb.Capacity, System.IntPtr.Zero);
        }

        /// <summary>
        /// If the reply does not parse as a number, for example when nothing is open, _position
        /// keeps its previous value.
        /// </summary>
        private void GetPosition()
        {
            string strCommand = $"status {sAlias} position";
            var sb = new StringBuilder(_capacity);
            NativeMethod.mciSendString(strCommand, sb, sb.Capacity, System.IntPtr.Zero);
            long milliseconds = 0;
            if (long.TryParse(sb.ToString(), out milliseconds) )
            {
                _position = milliseconds;
            }

        }

        private void SetPosition( int milliseconds )
        {
            var sb = new StringBuilder(_capacity);
            NativeMethod.mciSendString($"seek {sAlias} to " + milliseconds.ToString(), sb, sb.Capacity, System.IntPtr.Zero);
        }

        /// <summary>
        /// Returns the MCI error code and stores the parsed length in TotalLength; on an unparsable
        /// reply TotalLength keeps its old value.
        /// </summary>
        private long GetTotalLength()
        {
            long ret = 0;
            string strCommand = $"status {sAlias} length";
            var sb = new StringBuilder(_capacity);
            long tmp = NativeMethod.mciSendString(strCommand,  sb, sb.Capacity, System.IntPtr.Zero );
            if (tmp != 0)
            {
                ret = tmp;
            }

            long milliseconds = 0;
            if (long.TryParse(sb.ToString(), out milliseconds) )
            {
                this.TotalLength = milliseconds;
            }

            return ret;
        }

        /// <summary>
        /// Runs during garbage collection and stops and closes the shared alias, which also ends
        /// playback started by any other instance.
        /// </summary>
        ~MCIDeviceService()
        {
            stop();

            close();
        }


        #endregion

        #region Field

        /// <summary>
        /// Size in characters of the reply buffer passed with each status command.
        /// </summary>
        private int _capacity = 128;
        /// <summary>
        /// A const, so every instance addresses the same MCI device.
        /// </summary>
        private const string sAlias = "AppMidiPlayer"; //播放器别名
        private long _position = 0;

        #endregion
    }
}
