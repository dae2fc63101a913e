/*
 * Contract for application settings that can be read and set, apart from ApplicationId, which is
 * read-only.
 */
using System;

namespace CalleLix.Swapper.P2PStack.Interfaces
{
		public interface IAppSettings
		{
				byte[] Key { get; set; }
				string VendorCode { get; set; }
				string UserAgent { get; set; }
				string Name { get; set; }
				string FriendlyMachineName { get; set; }
				Version Version { get; set; }
				bool DebugMode { get; set; }
				Guid ApplicationId { get; }
		}

}
