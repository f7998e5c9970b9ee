// https://msdn.microsoft.com/en-us/library/dd743866(v=vs.85).asp
namespace Q_Midi
{
    public enum MMRESULT : uint
    {
        /// <summary>
        /// no error
        /// </summary>
        MMSYSERR_NOERROR = 0,

        /// <summary>
        /// unspecified error
        /// </summary>
        MMSYSERR_ERROR = 1,

        /// <summary>
        /// device ID out of range
        /// </summary>
        MMSYSERR_BADDEVICEID = 2,

        /// <summary>
        /// driver failed enable
        /// </summary>
        MMSYSERR_NOTENABLED = 3,

        /// <summary>
        /// device already allocated
        /// </summary>
        MMSYSERR_ALLOCATED = 4,

        /// <summary>
        /// device handle is invalid
        /// </summary>
        MMSYSERR_INVALHANDLE = 5,

        /// <summary>
        /// no device driver present
        /// </summary>
        MMSYSERR_NODRIVER = 6,

        /// <summary>
        /// memory allocation error
        /// </summary>
        MMSYSERR_NOMEM = 7,

        /// <summary>
        /// function isn't supported
        /// </summary>
        MMSYSERR_NOTSUPPORTED = 8,

        /// <summary>
        /// error value out of range
        /// </summary>
        MMSYSERR_BADERRNUM = 9,

        /// <summary>
        /// invalid flag passed
        /// </summary>
        MMSYSERR_INVALFLAG = 10,

        /// <summary>
        /// invalid parameter passed
        /// </summary>
        MMSYSERR_INVALPARAM = 11,

        /// <summary>
        /// handle being used; simultaneously recorded and played
        /// </summary>
        MMSYSERR_HANDLEBUSY = 12,

        /// <summary>
        /// specified alias not found
        /// </summary>
        MMSYSERR_INVALIDALIAS = 13,

        /// <summary>
        /// bad registry database
        /// </summary>
        MMSYSERR_BADDB = 14,

        /// <summary>
        /// registry key not found
        /// </summary>
        MMSYSERR_KEYNOTFOUND = 15,

        /// <summary>
        /// registry read error
        /// </summary>
        MMSYSERR_READERROR = 16,

        /// <summary>
        /// regsitry write error 
        /// </summary>
        MMSYSERR_WRITEERROR = 17,

        /// <summary>
        /// registry delete error 
        /// </summary>
        MMSYSERR_DELETEERROR = 18,

        /// <summary>
        /// registry value not found
        /// </summary>
        MMSYSERR_VALNOTFOUND = 19,

        /// <summary>
        /// driver does not call DriverCallback 
        /// </summary>
        MMSYSERR_NODRIVERCB = 20,

        /// <summary>
        /// invalid format
        /// </summary>
        WAVERR_BADFORMAT = 32,

        /// <summary>
        /// still something playing
        /// </summary>
        WAVERR_STILLPLAYING = 33,

        /// <summary>
        /// header not prepared
        /// </summary>
        WAVERR_UNPREPARED = 34,
    }
}
