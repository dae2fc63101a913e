namespace CalleLix.Swapper.P2PStack
{
	/// <summary>
	/// The values CommonAssemblyInfo.cs stamps on the assembly. Not named Version, which would hide
	/// System.Version in this assembly.
	/// </summary>
	internal static class VersionInfo
	{
		public const string Company = "CalleLix";
		public const string Copyright = "Copyright (c) CalleLix";
#if DEBUG
		public const string Configuration = "Debug";
#else
		public const string Configuration = "Release";
#endif
		public const string Number = "1.0.0.0";
	}
}
