using System;
using System.Collections;
using System.Net.Sockets;

using CalleLix.ZALDETOR;

namespace CalleLix.Swapper.P2PStack
{
	/// <summary>
	/// One protocol engine held by ServentManager.servents (ServentBase implements it): it is
	/// offered each incoming socket, runs, saves, and reports its connections and statistics.
	/// </summary>
	public interface IServent
	{
		int ID { get; }
		string Name { get; }
		Stats stats { get; }
		/// <summary>
		/// With check true only answers whether the servent wants the socket whose first bytes
		/// are buf; with check false it takes the socket over. True means it is (or would be)
		/// taken.
		/// </summary>
		bool IncomingConnection(bool check, Socket s, byte[] buf);
		void Run();
		void Save(bool full);
		IList GetConnections(Type type);
		IList GetDiscoveredHosts();
		string ToString(bool verbose);
	}
}
