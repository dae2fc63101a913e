/*
 * Remembers which connection each servent ID was last seen on, for routing push messages. Routes
 * live in three rotating hashtables. AddRoute writes to the current one, and once it holds more
 * than 4096 entries it moves to the next table and clears it. Old routes therefore expire a table
 * at a time. FindRoute searches from the newest table back to the oldest and returns the matching
 * connection only if it is still active.
 */
using System;
using System.Collections;

using Microsoft.ApplicationBlocks.ExceptionManagement;

using CalleLix.ZALDETOR;

namespace CalleLix.Swapper.P2PStack
{
	public class PushRouteTable
	{
        public sealed class Vs
        {
            private Vs() {}
            public static int NumTables = 3;
            public static int MaxTableLength = 4096;
        };
        private readonly Hashtable[] Tables;
        private int WriteTable = 0;
        private readonly Stats stats;
        private readonly ConnectionList connections;

        public Hashtable GetTable(int TableNum)
        {
            lock (this)
            {
                // Tables are created lazily on first use.
                if (null == Tables[TableNum]) Tables[TableNum] = new Hashtable(Vs.MaxTableLength);
                return Tables[TableNum];
            }
        }

        public PushRouteTable(Stats stats, ConnectionList connections)
        {
            this.Tables = new Hashtable[Vs.NumTables];
            this.stats = stats;
            this.connections = connections;
        }

		public void AddRoute(Connection c, BufferOffset ServentId)
		{
			int Key = HashCodes.GetHashCode(ServentId.buffer, ServentId.offset, ServentId.size, true);
            lock (this)
            {
            Hashtable wt = GetTable(WriteTable % Tables.Length);
			wt[Key]=c.ID;
			// Going past the limit advances WriteTable and clears the table it now points at,
			// which is the oldest one. The routes in the other two tables stay.
			if(wt.Count>Vs.MaxTableLength)
			{
				WriteTable++;
				try
				{
					stats.Increment("PushRouteTable: Recycled", 1);
					GetTable(WriteTable % Tables.Length).Clear();
				}
                catch (Exception)
				{
				}
			}
            }
		}

		public Connection FindRoute(BufferOffset ServentId)
		{
			try
			{
				int Key = HashCodes.GetHashCode(ServentId.buffer, ServentId.offset, ServentId.size, true);
			    for(int ri = 0 ; ri < Tables.Length ; ri ++)
			    {
                	// Walks backwards from the current table. With WriteTable=4 it visits tables
                	// 1, 0 and 2. A negative i, such as -1, maps to 3 + (-1 % 3) = 2.
                	int i = WriteTable - ri;
                	
                    Hashtable t = GetTable((0 <= i) ? (i % Tables.Length) : (Tables.Length + (i % Tables.Length)));
                    int CID = (int)Stuff.DictionaryFind(t, Key, -1);
                    // The first table holding the key decides the outcome. If that connection is
                    // gone or inactive, the method returns null without checking older tables.
                    if (-1 != CID)
                    {
                        foreach(Connection c in connections.ToList(false))
                        {
                            if (c.ID == CID && c.ActiveConnection)
                            {
                                stats.Increment("PushRouteTable: Route Found", 1);
                                return c;
                            }
                        }
                        stats.Increment("PushRouteTable: Route Disconnected", 1);
                        return null;
                    }
                }
                // Reached only when no table holds the key. A route that exists but is
                // disconnected returns earlier, under a separate stat.
                stats.Increment("PushRouteTable: Route Missing", 1);
			}
			catch (Exception e)
			{
                ExceptionManager.Publish(e);
			}
			return null;
		}
    }
}
