/*
 * Defines constant string keys for fields describing files, file usage and servers. They are
 * grouped in nested sealed classes with private constructors, so the classes only act as
 * namespaces and are never created.
 */
namespace CalleLix.Swapper.P2PStack.Interfaces
{
		public sealed class CommonFieldNames
		{
				/// <summary>
				/// Each nested class also has a private constructor, so none of them can be
				/// created.
				/// </summary>
				private CommonFieldNames() { }

				public sealed class File
				{
						/// <summary>
						/// Being const, each string is copied into the code that uses it when that
						/// code is compiled, so changing a value only takes effect once those users
						/// are rebuilt.
						/// </summary>
						public const string Name = "FileInfo.Name";
						public const string Size = "FileInfo.Size";

						public const string PrimaryUrn = "FileInfo.URN";
						public const string ThumbnailUrl = "FileInfo.ThumbnailUrl";
						/// <summary>
						/// Constant names and values do not always match: ThumbnailUrn holds
						/// "FileInfo.Thumbnail".
						/// </summary>
						public const string ThumbnailUrn = "FileInfo.Thumbnail";

						private File() { }

						public sealed class Usage
						{
								public const string DownloadRequests = "Usage.DownloadRequests";
								public const string OpenCount = "Usage.OpenCount";
								public const string HitCount = "Usage.HitCount";
								public const string LastOpenTime = "Usage.LastOpened";
								public const string Rating = "Usage.Rating";

								private Usage() { }
						}

				}

				public sealed class Server
				{
						public const string Address = "Server.Address";
						public const string Name = "Server.Name";
						public const string Service = "Server.Service";
						public const string BrowseHost = "Server.BrowseHost";
						public const string Uptime = "Server.Uptime";

						public const string ID = "Server.ID";

						/// <summary>
						/// These two keys start with "PageInfo." rather than "Server.", although
						/// they are grouped under Server.
						/// </summary>
						public const string PageInfoUrl = "PageInfo.URL";
						public const string PageInfoArchive = "PageInfo.Archive";

						public const string DateChecked = "Server.DateChecked";

						private Server() { }
				}

		}
}
