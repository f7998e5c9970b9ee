namespace Q_Midi
{
    /// <summary>
    /// Callback that winmm's midiOutOpen calls with the messages of an opened MIDI output device.
    /// </summary>
    public delegate void MidiCallBack(int handle, int msg, int instance, int param1, int param2);
}
