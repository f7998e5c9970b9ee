namespace Q_Midi
{
    /// <summary>
    /// Numbers of the general messages in the message dictionaries (see Utility/MessageBook.cs).
    /// </summary>
    public enum GeneralMessageCode
    {
        InvalidName = 42,
        FileNameNoSubpatch = 79,
        YouHaveOpenedAnOldVersionOfIdbFiles = 104,
    }
}
