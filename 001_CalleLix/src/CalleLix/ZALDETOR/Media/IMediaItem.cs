/*
 * Read-only description of a playable item addressed by Url, with a skip permission.
 */
namespace CalleLix.ZALDETOR.Media
{
	public interface IMediaItem
	{
		string Title {get;}
		string Url {get;}
		object Tag {get;}
		bool CanSkip {get;}
	}
}
