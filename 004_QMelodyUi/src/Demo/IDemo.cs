using QMelody.Ui.Demo.Config;

namespace QMelody.Ui.Demo
{
    /// <summary>
    /// Demo 程式的匯出
    /// </summary>
    internal interface IDemo
    {
        bool Export(IDemoConfig demoConfig);
    }
}
