using System.Reflection;
using Nyquest.Core;

// The entry assembly's attributes that the editors read for their title, product name and version,
// and that the envelope files record as their product.
[assembly: AssemblyTitle(GlobalAssemblyInfo.Product)]
[assembly: AssemblyDescription(GlobalAssemblyInfo.Description)]
[assembly: AssemblyCompany(GlobalAssemblyInfo.Company)]
[assembly: AssemblyProduct(GlobalAssemblyInfo.Product)]
[assembly: AssemblyVersion(GlobalAssemblyInfo.FullVersion)]
[assembly: AssemblyFileVersion(GlobalAssemblyInfo.FullVersion)]
[assembly: NyquestProductName(NyquestAssemblyInfo.NyquestProductName, NyquestAssemblyInfo.NyquestShortProductName)]
[assembly: NyquestProductVersion(GlobalAssemblyInfo.FullVersion, "[Build " + NyquestAssemblyInfo.NyquestBuild + "." + NyquestAssemblyInfo.NyquestRevision + "]")]
