namespace Q_Midi
{
    /// <summary>
    /// Numbers of the project service's messages in the message dictionaries (Language/Message_*.xaml).
    /// </summary>
    public static class MessageCode
    {
        public const int UpgradeIdb = 1004;
        public const int CreateDirectoryFail = 1023;
        public const int OpenIdbFail = 1028;
    }
}
