/*
 * Generators turn a range of IFileSource objects into XML metadata fragments. XmlMetaDataGenerator
 * writes one root element in its namespace and calls the per-file abstract GenerateXml for each
 * file in the range; it returns null when no file wrote anything it counts.
 * PreviewXmlMetaDataGenerator writes thumbnail references, and AudioXmlMetaDataGenerator writes
 * album, artist and duration for files whose name maps to an audio content type.
 * AllXmlMetaDataGenerator joins the outputs of those two, logging and skipping a generator that
 * throws. Each class has a private constructor and is used through its static Instance.
 */
using System;
using System.Collections;
using System.Xml;
using CalleLix.ZALDETOR;
using CalleLix.Swapper.P2PStack.Interfaces;

namespace CalleLix.Swapper.P2PStack.MetaDataStuff
{
	/// <summary>
	/// This generator will combine ALL generators
	/// </summary>
	internal sealed class AllXmlMetaDataGenerator : IXmlMetaDataGenerator
	{
		/// <summary>
		/// The order of this array is the order of the fragments in the combined output, so preview
		/// comes before audio.
		/// </summary>
		static readonly IXmlMetaDataGenerator[] Generators=new IXmlMetaDataGenerator[] {PreviewXmlMetaDataGenerator.Instance,AudioXmlMetaDataGenerator.Instance};
		AllXmlMetaDataGenerator() { }

		#region IXmlMetaDataGenerator Members

		public string GenerateXml(IList fileSources, int offset, int length)
		{
			if (fileSources == null)
				throw new ArgumentNullException();
			int count=0;
			XmlTextWriter w = Stuff.XmlTWCreate();
			foreach (IXmlMetaDataGenerator g in Generators)
			{
				try
				{
					string xml = g.GenerateXml(fileSources, offset, length);
					if (xml != null)
					{
                        // Each fragment is a finished element with its own root, and the fragments
                        // are written unescaped, one after another.
                        w.WriteRaw(xml);
						count++;
					}
				}
				catch (Exception exp)
				{
					DebugMessages.WriteLine(exp);
				}
			}
			if (count == 0)
				return null;
            return Stuff.XmlTWClose(ref w);
		}

		#endregion

		public static readonly IXmlMetaDataGenerator Instance = new AllXmlMetaDataGenerator();
	}

	internal abstract class XmlMetaDataGenerator : IXmlMetaDataGenerator
	{
		public readonly string Namespace;
		public readonly string Prefix;
		protected readonly string Root;
		protected readonly bool ElementsAreQualified;
		protected readonly bool AttributesAreQualified;

		protected XmlMetaDataGenerator(string ns, string prefix, string root, bool elementsAreQualified, bool attributesAreQualified)
		{
			Namespace = ns;
			Prefix = prefix;
			Root = root;
			ElementsAreQualified = elementsAreQualified;
			AttributesAreQualified = attributesAreQualified;
		}

		protected abstract bool GenerateXml(IFileSource fs, int index, XmlWriter w);

		#region IXmlMetaDataGenerator Members

		public virtual string GenerateXml(IList fileSources, int offset, int length)
		{
			if (fileSources == null)
				throw new ArgumentNullException();
			XmlTextWriter w = Stuff.XmlTWCreate();
			w.WriteStartElement(Prefix, Root, Namespace);
			int children = 0;
			// Entries offset to offset+length-1 are read, but the index passed on is relative to
			// offset: with offset 10 and length 3, entries 10, 11 and 12 are written with index 0,
			// 1 and 2. A length of 0 gives null.
			for (int i=0;i<length;i++)
			{
				IFileSource fs = (IFileSource) fileSources[i+offset];
				children += GenerateXml(fs, i, w) ? 1 : 0;
			}
			if (children == 0)
				return null;
			w.WriteEndElement();
			return Stuff.XmlTWClose(ref w);
		}

		#endregion

		/// <summary>
		/// Field names are tried in order and the first one present wins, so album comes from
		/// Music.Album_Title and falls back to Summary.Title. When none is present, no attribute is
		/// written and false is returned.
		/// </summary>
		protected bool WriteAttributeString(XmlWriter w, IFileSource fs, string localName, params string[] fieldNames)
		{
			object o;
			for (int i=0;i<fieldNames.Length;i++)
			{
				string fieldName=fieldNames[i];
				if (fs.FieldGet(fieldName, out o))
				{
					WriteAttributeString(w, localName, o.ToString());
					return true;
				}
			}
			return false;
		}

		protected void WriteStartElement(XmlWriter w, string localName)
		{
			if (ElementsAreQualified)
				w.WriteStartElement(Prefix, localName, Namespace);
			else
				w.WriteStartElement(localName);
		}

		protected void WriteAttributeString(XmlWriter w, string localName, string val)
		{
			if (AttributesAreQualified)
				w.WriteAttributeString(Prefix, localName, Namespace, val);
			else
				w.WriteAttributeString(localName, val);
		}

		protected void WriteIndexAttribute(XmlWriter w, int index)
		{
			// The index attribute is always unqualified, whatever AttributesAreQualified says.
			w.WriteAttributeString("index", index.ToString());
		}
	}

	internal class PreviewXmlMetaDataGenerator : XmlMetaDataGenerator
	{
		PreviewXmlMetaDataGenerator() : base("urn:www.callelix.com/schemas/preview.xsd", "p", "LCP", true, true) {}

		protected override bool GenerateXml(IFileSource fs, int index, XmlWriter w)
		{
			const string NoThumbUri="urn:www.callelix.com:thumb:0";
			object o;
			if (fs.FieldGet("FileInfo.Thumbnail", out o))
			{
				string thumbUri=(string) o;
				// This URN means the file has no thumbnail, so nothing is written and the file
				// does not count.
				if (NoThumbUri==thumbUri)
					return false;
				WriteStartElement(w, "CP");
				WriteIndexAttribute(w, index);
				WriteStartElement(w, "T");
				WriteAttributeString(w, "urn", thumbUri);
				w.WriteEndElement();
				w.WriteEndElement();
				return true;
			}
			return false;
		}

		public static readonly IXmlMetaDataGenerator Instance = new PreviewXmlMetaDataGenerator();
	}

	internal class AudioXmlMetaDataGenerator : XmlMetaDataGenerator
	{
		AudioXmlMetaDataGenerator() : base("http://www.limewire.com/schemas/audio.xsd", "a", "audios", false, false) {}

		protected override bool GenerateXml(IFileSource fs, int index, XmlWriter w)
		{
			int children=0;
			string ctype=ContentTypeStuff.ContentTypeFromFileName(fs.Name);
			// The content type comes only from the file name, so a file without an audio/ type
			// writes nothing and returns false.
			if (ctype!=null && ctype.StartsWith("audio/"))
			{
				WriteStartElement(w, "audio");
				WriteIndexAttribute(w, index);
				children += WriteAttributeString(w, fs, "album", "Music.Album_Title", "Summary.Title") ? 1 : 0;
				children += WriteAttributeString(w, fs, "artist", "Music.Artist", "Summary.Author") ? 1 : 0;
				children += WriteAttributeString(w, fs, "seconds", "Audio.Duration") ? 1 : 0;
				w.WriteEndElement();
			}
			// The audio element with its index is written even when none of the three fields is
			// found, but such a file returns false and does not count as a child.
			return children>0;
		}

		public static readonly IXmlMetaDataGenerator Instance = new AudioXmlMetaDataGenerator();
	}
}
