namespace Q_Midi
{
    /// <summary>
    /// Defines a node of an x,y line graph; each kind of node implements this interface.
    /// </summary>
    public interface INode
    {
        double Abscissa { get; set; }
        double Ordinate { get; set; }
    }
}
