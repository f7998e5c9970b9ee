#pragma warning disable
/// <summary>
/// Main Class
/// </summary>
internal class AssemblyInfo
{
    /// <summary>
    /// 메이저 
    /// </summary>
    public const string Major = "1";
    /// <summary>
    /// 마이너
    /// </summary>
    public const string Minor = "00";
    /// <summary>
    /// 빌드
    /// </summary>
    public const string Build = "0";
    /// <summary>
    /// 리비전
    /// </summary>
    public const string Revision = "1782";
    /// <summary>
    /// 메이저+마이너
    /// </summary>
    public const string MainVersion = "1.00";
    /// <summary>
    /// 전체 버전
    /// </summary>
    public const string FullVersion = "1.00.0.1782";

    /// <summary>
    /// main key
    /// </summary>
    public const string Product = "Q-Midi.WCFService";
    /// <summary>
    /// 상세
    /// </summary>
    public const string Description = "Quaneno Library";
    /// <summary>
    /// 제조
    /// </summary>
    public const string Company = "Quaneno Technology Co., Ltd.";
}
