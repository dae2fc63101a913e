using System;
using System.Text.RegularExpressions;

using CalleLix.ZALDETOR;

namespace CalleLix.Swapper.P2PStack.MetaDataStuff
{
	/// <summary>
	/// A metadata schema a file's XML may be written in: its name, as asked for in a meta request,
	/// and sm, which says whether it is sent to peers and for which files.
	/// </summary>
	public class SchemaInfo
	{
		public readonly string Name;
		public readonly SchemaMeta sm;

		public SchemaInfo(string name, SchemaMeta sm)
		{
			if (name == null) throw new ArgumentNullException("name");
			if (sm == null) throw new ArgumentNullException("sm");
			this.Name = name;
			this.sm = sm;
		}

		public class SchemaMeta
		{
			/// <summary>
			/// Whether XML in this schema is offered to peers in meta responses.
			/// </summary>
			public readonly bool Transmit;
			private readonly Regex mimeTypes;

			/// <summary>
			/// mimeExpressions lists the content types the schema describes, e.g. "audio/*".
			/// </summary>
			public SchemaMeta(bool transmit, string mimeExpressions)
			{
				this.Transmit = transmit;
				this.mimeTypes = RegexHelpers.Common.MimeExpression2Regex(mimeExpressions);
			}

			/// <summary>
			/// True when the content type found from the file name's extension is one the schema
			/// describes; a name with no known content type is never relevant.
			/// </summary>
			public bool Relevant(string fileName)
			{
				string ct = HardCoded.ContentType(fileName);
				return ct.Length > 0 && mimeTypes.IsMatch(ct);
			}
		}
	}

	/// <summary>
	/// One file's metadata XML in one schema.
	/// </summary>
	public class SchemaInfoXmlTuple
	{
		public readonly SchemaInfo si;
		public readonly string Xml;

		public SchemaInfoXmlTuple(SchemaInfo si, string xml)
		{
			this.si = si;
			this.Xml = xml;
		}
	}
}
