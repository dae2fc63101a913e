using System;

namespace CalleLix.ZALDETOR.Caching
{
  /// <summary>
  /// Zero length cache entry that replaces non-existent ones to improve code clarity
  /// </summary>
	public class CacheEntryOld : ICacheEntry
	{
		public virtual bool IsOld(int tcEnvironment)
		{
			return true;
		}
	}  

	public class CacheEntryBase : ICacheEntry
	{
		public int tcCreated = Environment.TickCount;
		public static int tcLifeTime = 60000;
		public int tcLastSeen = 0;

		public int Hits = 0;
		public virtual bool IsOld(int tcEnvironment)
		{
			// TickCount is in milliseconds, so with the default lifetime of 60000 an entry counts
			// as old once more than 60 seconds have passed since it was created.
			return (tcCreated + tcLifeTime < tcEnvironment);
		}	
	}
}
