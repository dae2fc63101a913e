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
[assembly: AssemblyCompany(Version.Company)]
[assembly: AssemblyCopyright(Version.Copyright)]
[assembly: AssemblyConfiguration(Version.Configuration)]
[assembly: AssemblyVersion(Version.Number)]
[assembly: AssemblyTrademark("")]
