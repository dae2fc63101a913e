using System;
using CalleLix.ZALDETOR;

namespace CalleLix.Swapper.P2PStack
{
    /// <summary>
    /// This exception usually indicates that something about the P2P stack is busted.
    /// Applications should not generally catch this exception.
    /// </summary>
    [Serializable]
    public class P2PStackException : ZaldetorException
    {
        public P2PStackException()
        {
        }

        public P2PStackException(string message) : base(message)
        {
        }

        public P2PStackException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Needed because the class is [Serializable]: the runtime calls this constructor to
        /// rebuild the exception, and deserialization fails without it.
        /// </summary>
        protected P2PStackException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
          : base(info, context)
        {
        }
    }
}
