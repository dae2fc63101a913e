/*
 * Holds an application's settings as a plain property bag implementing IAppSettings. Every value
 * except ApplicationId can be read and set directly with no checks. ApplicationId is given once to
 * the constructor and has no setter, so it stays fixed for the object's life.
 */
using System;
using System.Diagnostics;

namespace CalleLix.Swapper.P2PStack.Interfaces
{
		public class AppSettingsBase : IAppSettings
		{
				public AppSettingsBase(Guid applicationId) { this.applicationId = applicationId; }

				private byte[] key;
				/// <summary>
				/// The setter stores the caller's array reference itself, not a copy, so later
				/// changes to that array show up in Key.
				/// </summary>
				public byte[] Key { [DebuggerStepThrough] get { return key; } [DebuggerStepThrough] set { key = value; } }

				private string vendorCode;
				public string VendorCode { [DebuggerStepThrough] get { return vendorCode; } [DebuggerStepThrough] set { vendorCode = value; } }

				private string userAgent;
				public string UserAgent { [DebuggerStepThrough] get { return userAgent; } [DebuggerStepThrough] set { userAgent = value; } }

				private string name;
				public string Name { [DebuggerStepThrough] get { return name; } [DebuggerStepThrough] set { name = value; } }

				private string friendlyMachineName;
				/// <summary>
				/// Values are trimmed on set, so "  pc1  " is stored as "pc1"; a null value is
				/// stored as null instead of throwing.
				/// </summary>
				public string FriendlyMachineName { [DebuggerStepThrough] get { return friendlyMachineName; } [DebuggerStepThrough] set { friendlyMachineName = (value == null) ? null : value.Trim(); } }

				private Version version;
				public Version Version { [DebuggerStepThrough] get { return version; } [DebuggerStepThrough] set { version = value; } }

				private bool debugMode;
				public bool DebugMode { [DebuggerStepThrough] get { return debugMode; } [DebuggerStepThrough] set { debugMode = value; } }

				private Guid applicationId;
				public Guid ApplicationId { [DebuggerStepThrough] get { return applicationId; } }
		}
}
