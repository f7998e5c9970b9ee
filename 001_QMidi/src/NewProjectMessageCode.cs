namespace Q_Midi
{
    /// <summary>
    /// Numbers of the new-project messages in the message dictionaries (Language/Message_*.xaml).
    /// </summary>
    public enum NewProjectMessageCode
    {
        DefaultIdbNotExist = 6,
    }
}
