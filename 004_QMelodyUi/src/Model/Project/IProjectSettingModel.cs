namespace QMelody.Ui.Model.Project;

/// <summary>
/// IC 系列的專案設定
/// </summary>
public interface IProjectSettingModel
{
}
