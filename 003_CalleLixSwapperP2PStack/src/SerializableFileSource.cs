/*
 * An XML-serializable IFileSource. Name and Size are stored through the field-applicator base
 * under "FileInfo." keys, and URNs and URLs live in private lists that are exchanged as string
 * arrays. Most getters call FireDataAccessed before returning. It always reports no constituent
 * sources, so Flatten treats it as a leaf.
 */
using System;
using System.Collections;
using System.Xml.Serialization;

using CalleLix.ZALDETOR;
using CalleLix.Swapper.P2PStack.Interfaces;

namespace CalleLix.Swapper.P2PStack
{
	/// <summary>
	/// A data file access descriptor.   It is XML serializable
	/// </summary>
	public class SerializableFileSource : SerializableFieldApplicator, IFileSource
	{
		#region Xml Serialization
		/// <summary>
		/// Created on first use of Serializer and then cached for every later call.
		/// </summary>
		private static XmlSerializer serializer = null;

		[XmlIgnore]
		public static XmlSerializer Serializer
		{
			get
			{
				if (serializer == null)
				{
					int t0 = Environment.TickCount;
					// The extra types let the base class and its Field entries serialize with this
					// type, and the build time is logged.
					serializer = new XmlSerializer(typeof(SerializableFileSource), new Type[] { typeof(SerializableFieldApplicator), typeof(SerializableFieldApplicator.Field) });
					DebugMessages.WriteLine("SerializableFileSource::Serializer() took  {0}ms", Environment.TickCount - t0);
				}
				return serializer;
			}
		}
		#endregion

		#region Constructors/Destructors
		public SerializableFileSource():
			base()
		{ }

		/// <summary>
		/// The cast requires fs to also implement IFieldApplicator; if it does not, an
		/// InvalidCastException is thrown.
		/// </summary>
		public SerializableFileSource(IFileSource fs):
			base((IFieldApplicator)fs)
		{
			Urns = fs.Urns;
			Urls = fs.Urls;
			Name = fs.Name;
			Size = fs.Size;
			FileServer = fs.FileServer;
		}
		#endregion

		#region Implementation of IDataSource
		private IFileServer fileServer;
		/// <summary>
		/// Readonly lists: the setters clear them and add the new items rather than replacing them.
		/// </summary>
		readonly private ArrayList urns = new ArrayList();
		readonly private ArrayList urls = new ArrayList();

		[XmlIgnore]
		public IFileServer FileServer
		{
			get
			{
				FireDataAccessed();
				return fileServer;
			}
			set
			{
				fileServer = value;
			}
		}

		[XmlIgnore]
		public string PrimaryUrn
		{
			get
			{
				FireDataAccessed();
				// The first URN counts as the primary one, and null is returned when there are
				// none.
				if (0 < urns.Count)
				{
					return (string)urns[0];
				}
				return null;
			}
		}

		[XmlAttribute]
		public long Size
		{
			// An unset Size reads as 0, not UnknownSize.
			get { return (long)FieldApplicator.FieldGet(this, "FileInfo." + nameof(Size), 0L); }
			set { FieldSet("FileInfo." + nameof(Size), value); }
		}

		[XmlArrayItem("Urn")]
		public string[] Urns
		{
			get
			{
				FireDataAccessed();
				return Stuff.StringCollectionToStringArray(urns);
			}
			set { urns.Clear(); urns.AddRange(value); }
		}

		[XmlArrayItem("Url")]
		public string[] Urls
		{
			get
			{
				FireDataAccessed();
				return Stuff.StringCollectionToStringArray(urls);
			}
			set { urls.Clear(); urls.AddRange(value); }
		}

		[XmlAttribute]
		public string Name
		{
			// An unset Name reads as the empty string.
			get { return (string)FieldApplicator.FieldGet(this, "FileInfo." + nameof(Name), ""); }
			set { FieldSet("FileInfo." + nameof(Name), value); }
		}

		[XmlIgnore]
		public IFileSource[] ConstituentSources
		{
			get { return FileSourceHelpers.NoSources; }
		}
		#endregion
	}
}
