// Stand-in for the Microsoft Exception Management Application Block (outside code):
// ExceptionManager.Publish and BaseApplicationException, writing the exception to System.Diagnostics.Trace.
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace Microsoft.ApplicationBlocks.ExceptionManagement
{
	public sealed class ExceptionManager
	{
		private ExceptionManager() {}

		public static void Publish(Exception exception)
		{
			Publish(exception, null);
		}

		/// <summary>
		/// The block itself hands the exception to the publishers named in configuration, the event
		/// log by default; this stub uses only Trace.
		/// </summary>
		public static void Publish(Exception exception, NameValueCollection additionalInfo)
		{
			if (exception == null)
				return;
			Trace.WriteLine(exception.ToString(), "Exception");
			if (additionalInfo != null)
				foreach (string key in additionalInfo)
					Trace.WriteLine(key + ": " + additionalInfo[key], "Exception");
		}
	}

	[Serializable]
	public class BaseApplicationException : ApplicationException
	{
		public BaseApplicationException() {}
		public BaseApplicationException(string message) : base(message) {}
		public BaseApplicationException(string message, Exception inner) : base(message, inner) {}
		protected BaseApplicationException(SerializationInfo info, StreamingContext context) : base(info, context) {}
	}
}
