/*
 * Params extension that carries a host name and a friendly machine name as a URL-encoded query
 * string such as h=box1&m=Office. Whether read from received bytes or built from values, the raw
 * bytes in bo are always parsed back into htParams. The typed properties and the XML output
 * therefore reflect exactly what GetRawData returns.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Web;
using System.Xml;
using CalleLix.ZALDETOR;

namespace CalleLix.Swapper.P2PStack.Extensions
{
	/// <summary>
	/// Summary description for ExtensionDataParams.
	/// </summary>
	public class ExtensionDataParams : ExtensionDataSelfParse, IDataAsHuman
	{
		public class Prefixes
		{ 
			public const string HostName="h"; 
			public const string MachineFriendly="m"; 
		}

		private BufferOffset bo;
		private readonly IDictionary htParams;
		public override ExtensionID ID_get() {return ExtensionID.Vs.Swapper.Params;}

		public static IExtensionData Create(BufferOffset bo)
		{
			return new ExtensionDataParams(bo);
		}

		/// <summary>
		/// A missing key yields an empty string instead of null.
		/// </summary>
		public string HostName {get {return (string)Stuff.DictionaryFind(htParams,Prefixes.HostName,"");}}
		public string MachineFriendly {get {return (string)Stuff.DictionaryFind(htParams,Prefixes.MachineFriendly,"");}}

		public ExtensionDataParams(BufferOffset bo) : base(true)
		{
			this.bo=bo;
			htParams = WebHelpers.ParseGetParams(Raw.Buf2String(bo.buffer,bo.offset,bo.size));
		}

		public ExtensionDataParams(string HostName, string MachineFriendly) : base(true)
		{
			NameValueCollection nvc = new NameValueCollection();
			nvc.Add(Prefixes.HostName,HostName);
			nvc.Add(Prefixes.MachineFriendly,MachineFriendly);
			Construct(nvc);
			// Parses the freshly encoded buffer rather than the arguments, so the dictionary
			// matches the encoded form.
			htParams = WebHelpers.ParseGetParams(Raw.Buf2String(bo.buffer,bo.offset,bo.size));
		}

		public ExtensionDataParams(NameValueCollection nvc) : base(true)
		{
			Construct(nvc);
			htParams = WebHelpers.ParseGetParams(Raw.Buf2String(bo.buffer,bo.offset,bo.size));
		}

		/// <summary>
		/// Encodes each key and value separately and joins the pairs with ampersands. For a key
		/// added more than once, NameValueCollection.Get returns the values comma-joined, so they
		/// are sent as one encoded value.
		/// </summary>
		protected void Construct(NameValueCollection nvc)
		{
			ArrayList al=new ArrayList();
			foreach (string key in nvc.Keys)
				al.Add(String.Format("{0}={1}",HttpUtility.UrlEncode(key),HttpUtility.UrlEncode(nvc.Get(key))));
			string s=Format.List(al,"&");
			bo= new BufferOffset(Raw.String2Buf(s));
		}

		public override BufferOffset GetRawData() {return bo;}

		public override void PersistChildNodes(XmlTextWriter w)
		{
			base.PersistChildNodes (w);
			foreach (DictionaryEntry de in htParams)
				w.WriteAttributeString(de.Key.ToString(),de.Value.ToString());
		}
	}
}
