using System;

namespace CalleLix.Swapper.P2PStack
{
    /// <summary>
    /// This usually means that a protocol message was received that has a byte count that exceeds
    /// some arbitrary limit that we've set.   This limit has been set to mitigate denial of service
    /// attacks.   If a client is sending messages this long, its clearly messed up, malicious or otherwise
    /// part of someone's plan, and its a good idea to disconnect from it.
    /// </summary>
    [Serializable]
    public class PacketValidationException : P2PStackException
    {
        /// <summary>
        /// A handler that catches P2PStackException also catches this type, since it derives from
        /// it.
        /// </summary>
        public PacketValidationException()
        {
        }

        public PacketValidationException(string message) : base(message)
        {
        }

        public PacketValidationException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Kept protected, not private, so PacketExtensionsException can chain its own
        /// serialization constructor to it.
        /// </summary>
        protected PacketValidationException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
          : base(info, context)
        {
        }
    }
}
