namespace CalleLix.Swapper.P2PStack
{
	/// <summary>
	/// A link that carries Gnutella descriptors, over TCP (ConnectionGnutellaGnet) or UDP
	/// (ConnectionGnutellaGuess).
	/// </summary>
	public interface IConnectionGnutella
	{
		/// <summary>
		/// Queues the packet; null when it was dropped.
		/// </summary>
		SendPacketInfo SendPacket(SendPacketInfo spi);
		void Flush();
	}
}
