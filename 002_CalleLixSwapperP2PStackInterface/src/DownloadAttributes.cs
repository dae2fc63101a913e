using System;

namespace CalleLix.Swapper.P2PStack.Interfaces
{

		/// <summary>
		/// Values are single bits so they combine with bitwise OR; Normal is zero, meaning no flags
		/// set.
		/// </summary>
		[Flags]
		public enum DownloadAttributes
		{
				Normal = 0,
				Suspended = 0x00000001,
				Invisible = 0x00000002,
				Protected = 0x00000004,
				AppendWebserverExtension = 0x00000008,
				OnlyDownloadIfAlreadyInProgress = 0x00000010,
				DontFindAdditionalSources = 0x00000020,
				MustCompleteInThisSession = 0x00000040,
				DeleteAfterDownload = 0x00000080,
				IndexAfterDownload = 0x00000100,
				/// <summary>
				/// The source may deliver only part of a file, or a file of unknown size.
				/// </summary>
				Partial = 0x00000200,
				DontDeleteAfterNDownloads = 0x00000400,
				NotCompletable = 0x00000800,
				/// <summary>
				/// Other names of existing values: no flags; add sources only to a download already in
				/// progress; a transfer the user may not abort.
				/// </summary>
				None = Normal,
				HoleFill = OnlyDownloadIfAlreadyInProgress,
				TransferProtected = Protected,
		};
}
