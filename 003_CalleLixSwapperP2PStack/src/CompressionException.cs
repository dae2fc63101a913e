using System;

namespace CalleLix.Swapper.P2PStack
{
	/// <summary>
	/// The zlib codec behind a compressed Gnutella link reported an error.
	/// </summary>
	[Serializable]
	public class CompressionException : P2PStackException
	{
		public CompressionException(string message) : base(message)
		{
		}

		protected CompressionException(
			System.Runtime.Serialization.SerializationInfo info,
			System.Runtime.Serialization.StreamingContext context)
			: base(info, context)
		{
		}
	}
}
