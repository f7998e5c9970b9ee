namespace Q_Midi
{
    /// <summary>
    /// Numbers of the new-project messages in the message dictionaries (see Utility/MessageBook.cs).
    /// </summary>
    public enum NewProjectMessageCode
    {
        DefaultIdbNotExist = 6,
    }
}
