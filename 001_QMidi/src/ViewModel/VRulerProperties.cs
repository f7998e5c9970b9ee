namespace Q_Midi.ViewModel
{
    /// <summary>
    /// State of a vertical ruler over sample values: the value at its top, its margins above and
    /// below the values along its height.
    /// </summary>
    public class VRulerProperties : RulerProperties<VerticalScaleUnit>
    {
    }
}
