using System;
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using System.Xml;

using CalleLix.ZALDETOR;

namespace CalleLix.Swapper.P2PStack.MetaDataStuff
{
	/// <summary>
	/// Turns metadata XML into field values. The program's own form is one element per field group
	/// with one attribute per field, e.g. &lt;Music Artist="x" /&gt; gives "Music.Artist" = "x".
	/// </summary>
	public sealed class MetaDataExtractor
	{
		private MetaDataExtractor()
		{
		}

		private const string XsiNamespace = "http://www.w3.org/2001/XMLSchema-instance";
		private const string XmlnsNamespace = "http://www.w3.org/2000/xmlns/";

		/// <summary>
		/// The fields that AudioXmlMetaDataGenerator and PreviewXmlMetaDataGenerator write under other
		/// names, mapped back to the field names they were read from.
		/// </summary>
		private static readonly IDictionary FieldByXmlName = CreateFieldByXmlName();

		private static IDictionary CreateFieldByXmlName()
		{
			IDictionary d = new HybridDictionary(true);
			d["audio.album"] = "Music.Album_Title";
			d["audio.artist"] = "Music.Artist";
			d["audio.seconds"] = "Audio.Duration";
			d["T.urn"] = "FileInfo.Thumbnail";
			return d;
		}

		/// <summary>
		/// Every attribute of every element gives a field named element.attribute, case-insensitive,
		/// holding the attribute's text. Namespace declarations, schema-instance attributes and the
		/// "index" attribute that ties an element to a result are not fields. Empty text gives none.
		/// </summary>
		public static IDictionary ExtractNameValuePairsFromXml(string xml)
		{
			IDictionary rc = new HybridDictionary(true);
			if (Stuff.StringHasNoData(xml)) return rc;
			XmlDocument xd = new XmlDocument();
			xd.XmlResolver = null;
			xd.LoadXml(xml);
			AddFields(xd.DocumentElement, rc);
			return rc;
		}

		private static void AddFields(XmlElement e, IDictionary rc)
		{
			foreach (XmlAttribute a in e.Attributes)
			{
				if (a.NamespaceURI == XmlnsNamespace || a.NamespaceURI == XsiNamespace) continue;
				if (a.LocalName == "index") continue;
				string name = e.LocalName + "." + a.LocalName;
				string field = (string)FieldByXmlName[name];
				rc[field != null ? field : name] = a.Value;
			}
			foreach (XmlNode n in e.ChildNodes)
			{
				XmlElement c = n as XmlElement;
				if (c != null) AddFields(c, rc);
			}
		}
	}

	/// <summary>
	/// Metadata that follows from what every query hit carries: the name, size and urn.
	/// </summary>
	public sealed class HardCoded
	{
		private HardCoded()
		{
		}

		/// <summary>
		/// The FileInfo group for a file in the form MetaDataExtractor reads: Name, Size, URN, and the
		/// Extension and Mime taken from the name ("" when the name has none).
		/// </summary>
		public static string FileInfoXml(string name, long size, string urn)
		{
			XmlTextWriter w = Stuff.XmlTWCreate();
			w.WriteStartElement("FileInfo");
			if (name != null)
			{
				w.WriteAttributeString("Name", name);
				w.WriteAttributeString("Extension", Extension(name));
				w.WriteAttributeString("Mime", ContentType(name));
			}
			w.WriteAttributeString("Size", size.ToString(CultureInfo.InvariantCulture));
			if (urn != null) w.WriteAttributeString("URN", urn);
			w.WriteEndElement();
			return Stuff.XmlTWClose(ref w);
		}

		/// <summary>
		/// The extension of the last part of the name including its dot, e.g. ".mp3", or "".
		/// Names from peers may hold characters a path may not, so System.IO.Path is not used.
		/// </summary>
		internal static string Extension(string name)
		{
			int slash = name.LastIndexOfAny(new char[] { '/', '\\' });
			int dot = name.LastIndexOf('.');
			return dot > slash ? name.Substring(dot) : "";
		}

		/// <summary>
		/// The content type registered for the name's extension, or "".
		/// </summary>
		internal static string ContentType(string name)
		{
			string ext = Extension(name);
			string ct = ext.Length > 0 ? ContentTypeStuff.ContentTypeFromExtension(ext) : null;
			return ct != null ? ct : "";
		}
	}
}
