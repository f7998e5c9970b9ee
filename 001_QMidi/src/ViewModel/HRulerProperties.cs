namespace Q_Midi.ViewModel
{
    /// <summary>
    /// State of a horizontal ruler: the value at its left end, its margins before and after the
    /// values along its width.
    /// </summary>
    public class HRulerProperties : RulerProperties<HorizontalScaleUnit>
    {
    }
}
