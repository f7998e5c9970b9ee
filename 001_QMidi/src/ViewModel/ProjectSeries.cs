namespace Q_Midi.ViewModel
{
    /// <summary>
    /// Project的系列
    /// </summary>
    public enum ProjectSeries
    {
        /// <summary>
        /// 入门系列版本
        /// </summary>
        Ny25,
        /// <summary>
        /// 常规版本分两种
        /// </summary>
        Ny5Plus67Nx1,
        /// <summary>
        /// 专业系列，可定制
        /// </summary>
        Ny8L
    }
}
