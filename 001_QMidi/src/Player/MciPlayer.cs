namespace Q_Midi.Player
{
    /// <summary>
    /// An MCI device that has one MIDI file opened for playing.
    /// </summary>
    public class MciPlayer : MciDevice
    {
        public MciPlayer(string midFilePath)
        {
            Load(midFilePath);
        }
    }
}
