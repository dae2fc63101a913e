using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using CalleLix.ZALDETOR;
using ZALDETORWeb = CalleLix.ZALDETOR.WebHelpers;

namespace CalleLix.Swapper.P2PStack
{
	/// <summary>
	/// While active, answers "/name" with the embedded resource of that manifest name from the
	/// assemblies added, tried in the order added.
	/// </summary>
	public class ResourceWebHandler : WebHandlerBase
	{
		private readonly ArrayList assemblies = new ArrayList();

		public ResourceWebHandler()
			: base("Resource")
		{
		}

		/// <summary>
		/// Adds the assembly that calls this, the program's entry assembly and this one.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void AddCallingEntryExecutingAssemblies()
		{
			foreach (Assembly a in new Assembly[] { Assembly.GetCallingAssembly(), Assembly.GetEntryAssembly(), Assembly.GetExecutingAssembly() })
			{
				lock (assemblies)
				{
					if (a != null && !assemblies.Contains(a))
					{
						assemblies.Add(a);
					}
				}
			}
		}

		public override bool HandleWebRequest(ServentWebserver ws, ConnectionWebserver conn, ZALDETORWeb.RequestInfo ri, NameValueCollection nvResponse)
		{
			if (!WebHandlerActive || ri.Obj == null || ri.Obj.Length < 2 || ri.Obj[0] != '/') return false;
			string name = ri.Obj.Substring(1);
			Assembly[] aa;
			lock (assemblies)
			{
				aa = (Assembly[])assemblies.ToArray(typeof(Assembly));
			}
			foreach (Assembly a in aa)
			{
				Stream s = a.GetManifestResourceStream(name);
				if (s != null)
				{
					string contentType = ContentTypeStuff.ContentTypeFromFileName(name);
					conn.RespondItem(ri.Headers, nvResponse, new StreamWebItem(s, s.Length, contentType == "" ? null : contentType));
					return true;
				}
			}
			return false;
		}
	}
}
