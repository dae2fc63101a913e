/*
 * Base exception for this library. It derives from the Exception Management Application Block's
 * BaseApplicationException and forwards each constructor to it; the protected constructor lets
 * serialized instances be rebuilt.
 */
using System;

namespace CalleLix.ZALDETOR
{
	[Serializable]
	public class ZaldetorException : Microsoft.ApplicationBlocks.ExceptionManagement.BaseApplicationException
	{
		public ZaldetorException()
		{
		}
		
		public ZaldetorException(string message) : base (message)
		{
		}

		public ZaldetorException(string message, Exception inner) : base (message, inner)
		{
		}

		protected ZaldetorException(System.Runtime.Serialization.SerializationInfo info,
			System.Runtime.Serialization.StreamingContext context ) : base(info, context)
		{
		}
	}
}
