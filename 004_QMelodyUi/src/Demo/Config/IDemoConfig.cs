namespace QMelody.Ui.Demo.Config
{
    /// <summary>
    /// Demo 程式的匯出設定
    /// </summary>
    internal interface IDemoConfig
    {
        /// <summary>
        /// Demo 程式 (*.qc) 的輸出路徑
        /// </summary>
        string ProjectPath { get; set; }
    }
}
