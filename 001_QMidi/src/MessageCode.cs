namespace Q_Midi
{
    /// <summary>
    /// Numbers of the project service's messages in the message dictionaries (see Utility/MessageBook.cs).
    /// </summary>
    public static class MessageCode
    {
        public const int UpgradeIdb = 104;
        public const int CreateDirectoryFail = 123;
        public const int OpenIdbFail = 128;
    }
}
