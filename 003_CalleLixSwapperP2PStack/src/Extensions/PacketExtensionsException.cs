/*
 * Exception type under PacketValidationException, so handlers for that type or for
 * P2PStackException also catch it; it adds no state of its own.
 */
using System;

namespace CalleLix.Swapper.P2PStack.Extensions
{
    [Serializable]
    public class PacketExtensionsException : PacketValidationException
    {
        public PacketExtensionsException()
        {
        }

        public PacketExtensionsException(string message) : base(message)
        {
        }

        public PacketExtensionsException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Serialization constructor, which hands info and context to the base so the inherited
        /// state is restored.
        /// </summary>
        protected PacketExtensionsException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
          : base(info, context)
        {
        }
    }
}
