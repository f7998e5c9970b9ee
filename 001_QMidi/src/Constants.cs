namespace Q_Midi
{
    /// <summary>
    /// Values shared by the windows and dialogs of the program.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// The caption of message boxes and the name in file dialog filters.
        /// </summary>
        public const string ProgramTitle = GlobalAssemblyInfo.Product;
    }
}
