namespace QMelody.Ui.Enum
{
    /// <summary>
    /// 專案檔案類型
    /// </summary>
    public enum ProjectFileType
    {
        UnKnow,
        Mpj,
        Mpj2,
        Spr
    }
}
