namespace QMelody.Ui.Model.UndoRedo;

/// <summary>
/// 可復原、可重做的操作
/// </summary>
public interface IUndoRedo
{
    void Undo();

    void Redo();
}
