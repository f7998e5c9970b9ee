namespace Q_Midi.ViewModel
{
    /// <summary>
    /// The NY6 group of the encode algorithm mapping: the same switch as the NX1 group.
    /// </summary>
    public class Ny6EncodeAlgorithmViewModel : Nx1EncodeAlgorithmViewModel
    {
    }
}
