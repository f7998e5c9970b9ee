namespace Q_Midi.ViewModel
{
    /// <summary>
    /// The NY7 group of the encode algorithm mapping: the same switch as the NX1 group.
    /// </summary>
    public class Ny7EncodeAlgorithmViewModel : Nx1EncodeAlgorithmViewModel
    {
    }
}
