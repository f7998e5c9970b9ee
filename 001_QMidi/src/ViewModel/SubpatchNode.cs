namespace Q_Midi.ViewModel
{
    /// <summary>
    /// Subpatch node of the instrument tree: its tag is a PitchSection or a Timbre.
    /// </summary>
    public class SubpatchNode : CustomTreeNode
    {
        public SubpatchNode(string text, object tag)
            : base(text, tag)
        {
        }
    }
}
