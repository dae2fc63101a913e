using System;

using System.Reflection;
using System.Runtime.CompilerServices;

//
// Version information for an assembly consists of the following four values:
//
//      Major Version
//      Minor Version 
//      Build Number
//      Revision
//
[assembly: AssemblyCompany(CalleLix.Swapper.P2PStack.VersionInfo.Company)]
[assembly: AssemblyCopyright(CalleLix.Swapper.P2PStack.VersionInfo.Copyright)]
[assembly: AssemblyConfiguration(CalleLix.Swapper.P2PStack.VersionInfo.Configuration)]
[assembly: AssemblyVersion(CalleLix.Swapper.P2PStack.VersionInfo.Number)]
[assembly: AssemblyTrademark("")]
