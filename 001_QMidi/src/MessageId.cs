namespace Q_Midi
{
    /// <summary>
    /// Numbers of messages in the message dictionaries (Language/Message_*.xaml).
    /// </summary>
    public enum MessageId
    {
        M100 = 14,
        IDB00058 = 58,
        IDB00080 = 80,
        IDB01047 = 1047,
    }
}
