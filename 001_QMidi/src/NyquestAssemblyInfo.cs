internal class NyquestAssemblyInfo
{
    #region NyquestAssemblyInfo

    public const string NyquestBuild = "250904";
    public const string NyquestRevision = "00";
    public const string NyquestProductVersion = NyquestProductName + " [Build " + NyquestBuild + "." + NyquestRevision + "]";
    public const string NyquestShortProductName = NyquestProductName;
    public const string NyquestProductName = GlobalAssemblyInfo.Product + " " + GlobalAssemblyInfo.MainVersion;
    
    #endregion
}
