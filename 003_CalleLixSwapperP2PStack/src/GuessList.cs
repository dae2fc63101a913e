/*
 * Queues endpoints to try on a stack and records those already handed out in a table, both guarded
 * by one mutex. Endpoints arrive from pongs carrying the GUESS extension or directly, and Pop
 * never returns the same endpoint twice, newest first.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using CalleLix.ZALDETOR;
using static CalleLix.ZALDETOR.Comparers;
using static CalleLix.ZALDETOR.HashCodes;
using CalleLix.Swapper.P2PStack.Extensions;

namespace CalleLix.Swapper.P2PStack
{
    public class GuessList
    {
        protected readonly DbgMutex m = new DbgMutex();
        protected readonly Stack Current = new Stack();
        protected readonly Hashtable Used = new Hashtable(new ProviderIpEndPoint(), ComparerIpEndpoint.Instance);

        public GuessList()
        {
        }

        public void Push(Pong p)
        {
            var exd = ExtensionBase.Find(p.Extensions, ExtensionDataGuess.ID);
            if (exd != null) Push(p.IPEndPoint);
        }

        public void Push(IPEndPoint ipep)
        {
            // Unset addresses, suspicious ports and a disabled GUESS setting all leave the stack
            // unchanged.
            if (!Stuff.IsIpAddressInitialized(ipep.Address) || ServentGnutella.IsPortSuspicious(ipep.Port)) return;
            if (!ExtensionDataGuess.Vs.On) return;
            m.WaitOne();
            try
            {
                if (!Used.Contains(ipep)) Current.Push(ipep);
            }
            finally
            {
                m.ReleaseMutex();
            }
        }

        /// <summary>
        /// For example, pushing A, B, A and popping 3 returns A then B, since the second A is
        /// already used.
        /// </summary>
        public IPEndPoint[] Pop(int Cnt)
        {
            var keepers = new ArrayList();
            m.WaitOne();
            try
            {
                while (Cnt > 0 && Current.Count > 0)
                {
                    var ipep = (IPEndPoint)Current.Pop();
                    if (Used.Contains(ipep)) continue;
                    Used.Add(ipep, true);
                    keepers.Add(ipep);
                    --Cnt;
                }
            }
            finally
            {
                m.ReleaseMutex();
            }
            return (IPEndPoint[])keepers.ToArray(typeof(IPEndPoint));
        }
    }
}
