/*
 * Plays a media file through the Windows MCI string interface of winmm.dll. Load opens the file
 * under one fixed alias, switches the time format to milliseconds and reads the file's length;
 * Play, Stop and the seek methods then send text commands to that alias. The pause point lives in
 * _position: Stop refreshes it from the device and Play uses it as its start, so stopping and
 * playing again resumes where playback halted. The finalizer stops and closes the alias.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;

namespace Q_Midi
{
    /// <summary>
    /// This class use to provide functions that play background music.
    /// </summary>
    public class MciDevice
    {
        #region DllImports
        [DllImport("Winmm.dll", EntryPoint = "PlaySound")]
        private static extern long PlaySound(byte[] data, IntPtr hMod, uint dwFlags);

        /// <summary>
        /// Sends one MCI command string; a return of 0 means success and any other value is an MCI
        /// error code, and a reply is written into the buffer up to the given length.
        /// </summary>
        [DllImport("winmm.dll", EntryPoint = "mciSendString")]
        private static extern int mciSendString(string strCommand, System.Text.StringBuilder strReturn, int iReturnLength, IntPtr hwndCallback);

        [DllImport("winmm.dll", EntryPoint = "mciGetErrorString")]
        private static extern bool mciGetErrorString(long fdwError, string lpszErrorText, long cchErrorText);   
        #endregion

        /// <summary>
        /// Every command addresses the device by this one alias, so a new file can only be opened
        /// after the previous one is closed, as Load does.
        /// </summary>
        private const string sAlias = "QuanenoMidPlayer";

        private int _capacity = 128;

        /// <summary>
        /// Cached playback point in milliseconds; Play starts from it, and Stop and the Position
        /// getter refresh it.
        /// </summary>
        private long _position;

        private string getCurrentStatus()
        {
            System.Text.StringBuilder strStatus = new System.Text.StringBuilder(_capacity);
            mciSendString("status " + sAlias + " mode", strStatus, strStatus.Capacity, IntPtr.Zero);
            return strStatus.ToString();
        }

        private void close()
        {
            mciSendString("close " + sAlias, null, 0, IntPtr.Zero);
        }

        private long open(string sFileName)
        {
            long RST = 0;
            // The path is wrapped in double quotes so a path containing spaces stays a single
            // argument of the command.
            long RST_Success = mciSendString("open \"" + sFileName + "\" alias " + sAlias, null, 0, IntPtr.Zero);
            if (RST_Success != 0)
            {
                RST = RST_Success;
            }
            return RST;
        }

        private long setTimeFormatMilliseconds()
        {
            long RST = 0;
            // Position, length and play-from values are all read and sent in milliseconds only
            // because this command has run.
            long RST_Success = mciSendString("set " + sAlias + " time format milliseconds", null, 0, IntPtr.Zero);
            if (RST_Success != 0)
            {
                RST = RST_Success;
            }
            return RST;
        }

        private long playFrom(long miliseconds)
        {
            long RST = 0;
            System.Text.StringBuilder strError = new System.Text.StringBuilder(_capacity);
            long RST_Success = mciSendString("play " + sAlias + " from " + miliseconds.ToString(), strError, strError.Capacity, IntPtr.Zero);
            if (RST_Success != 0)
            {
                RST = RST_Success;
            }
            return RST;
        }

        private void stop()
        {
            System.Text.StringBuilder strStatus = new System.Text.StringBuilder(_capacity);
            mciSendString("stop " + sAlias, strStatus, strStatus.Capacity, IntPtr.Zero);
        }

        private void goToStart()
        {
            System.Text.StringBuilder strStatus = new System.Text.StringBuilder(_capacity);
            mciSendString("seek " + sAlias + " to start", strStatus, strStatus.Capacity, IntPtr.Zero);
        }

        private void goToEnd()
        {
            System.Text.StringBuilder strStatus = new System.Text.StringBuilder(_capacity);
            mciSendString("seek " + sAlias + " to end", strStatus, strStatus.Capacity, IntPtr.Zero);
        }

        private void getPosition()
        {
            string sCommand = "status " + sAlias + " position";
            System.Text.StringBuilder sReturn = new System.Text.StringBuilder(_capacity);
            mciSendString(sCommand, sReturn, sReturn.Capacity, IntPtr.Zero);
            long tempPosition = 0;
            // If the reply does not parse as a number, the previously cached position is kept.
            if (long.TryParse(sReturn.ToString(), out tempPosition))
            {
                _position = tempPosition;
            }
        }

        private void setPosition(int miliseconds)
        {
            System.Text.StringBuilder strStatus = new System.Text.StringBuilder(_capacity);
            mciSendString("seek " + sAlias + " to " + miliseconds.ToString(), strStatus, strStatus.Capacity, IntPtr.Zero);
        }

        private long getTotalLength()
        {
            long RST = 0;
            string sCommand = "status " + sAlias + " length";
            System.Text.StringBuilder sReturn = new System.Text.StringBuilder(_capacity);
            long RST_Success = mciSendString(sCommand, sReturn, sReturn.Capacity, IntPtr.Zero);
            if (RST_Success != 0)
            {
                RST = RST_Success;
            }
            long tempLength = 0;
            // TotalLength is updated only when the reply parses, so a failed query leaves the
            // previous length in place.
            if (long.TryParse(sReturn.ToString(), out tempLength))
            {
                TotalLength = tempLength;
            }
            return RST;
        }

        ~MciDevice()
        {
            stop();
            close();
        }

        public void Load(string filePath)
        {
            if (File.Exists(filePath))
            {
                // An empty mode reply is treated as nothing being open under the alias; otherwise
                // the old file is closed first so the alias can be reused.
                if (getCurrentStatus() != "")
                {
                    close();
                }
                open(filePath);
                // Resets the resume point so a newly loaded file plays from its beginning; the
                // time format is set before the length is read so that TotalLength is in
                // milliseconds.
                _position = 0;
                setTimeFormatMilliseconds();
                getTotalLength();

            }
        }

        public void Play()
        {
            playFrom(_position);
        }

        public void Stop()
        {
            stop();
            // Reading the position right after stopping stores the pause point for the next Play.
            getPosition();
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
            return getCurrentStatus();
        }

        public long Position
        {
            get
            {
                getPosition();
                return _position;
            }
            set
            {
                // Only changes the cached value; nothing is sent to the device until Play starts
                // from it.
                _position = value;
            }
        }

        public long TotalLength { get; private set; }
    }
}
