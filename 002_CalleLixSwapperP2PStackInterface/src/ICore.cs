/*
 * Contract for the top-level engine object: its version and settings, session id and local file
 * system, plus shutdown and disposal.
 */
using System;

namespace CalleLix.Swapper.P2PStack.Interfaces
{
		public interface ICore : IDisposable
		{
				string License { get; }
				string Credits { get; }
				Version Version { get; }
				string CreateUserAgentString(string[] extraOptions);

				IAppSettings AppSettings { get; }

				Guid SessionId { get; }

				IFileSystem LocalFileSystem { get; }

				void Shutdown();
		}
}
