namespace Q_Midi
{
    /// <summary>
    /// Numbers of the general messages in the message dictionaries (Language/Message_*.xaml).
    /// </summary>
    public enum GeneralMessageCode
    {
        InvalidName = 42,
        FileNameNoSubpatch = 79,
        YouHaveOpenedAnOldVersionOfIdbFiles = 1004,
    }
}
