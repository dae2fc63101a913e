/*
 * Defines several extension payloads for the P2P stack. Each one wraps a BufferOffset of raw bytes
 * and exposes it as typed values. Every class pairs a static Create(BufferOffset) factory, which
 * parses incoming bytes, with constructors that build outgoing payloads, and overrides ID_get to
 * report its ExtensionID. Some classes decode eagerly in the constructor (meta response, Morpheus
 * metadata), while others read from the buffer on demand (guess version, media types, path).
 * Media-type matching relies on one static filter table built once per process. Morpheus metadata
 * is converted into XML metadata GGEP extensions that the caller collects from OutputExtensions.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Xml;
using System.Text.RegularExpressions;
using System.Security;
using System.Security.Cryptography;

using UPNPLib;
using System.Web;

using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Filters;

using CalleLix.Swapper.P2PStack.Interfaces;
using CalleLix.Swapper.P2PStack.TransferStuff;

namespace CalleLix.Swapper.P2PStack {
    namespace Extensions {
		/// <summary>
		/// One-byte payload that holds a packed version number, with the major part in one nibble
		/// and the tenths digit in the other.
		/// </summary>
		public class ExtensionDataGuess : ExtensionDataSelfParse, IDataAsHuman {
			/// <summary>
			/// Always exactly one byte long, enforced by the parsing constructor and guaranteed by
			/// the default one.
			/// </summary>
			private readonly BufferOffset bo;

            public static readonly new ExtensionID ID = new ExtensionID("GUESS", "GUE");

            public override ExtensionID ID_get() { return ID; }
			/// <summary>
			/// VersionNum is parsed with the US culture so "0.1" reads as one tenth under any
			/// locale. It is declared before VersionPacked, so it is initialised first and is ready
			/// when VersionPacked calls VersionWrite.
			/// </summary>
			public sealed class Vs {
				public const string Name = "X-Guess";
				public const string Version = "0.1";
				private Vs() {}
				public static readonly float VersionNum= (float)Convert.ToDouble(Vs.Version,Stuff.cultureUS);
                public static readonly byte VersionPacked = VersionWrite(VersionNum);
				public static bool On = true;
				public static byte QueryTTL = 1;
				public static int HostsPerQuery = 48;
			}


            /// <summary>
            /// Inverse of VersionWrite: the nibble given by GetHiSNibble is the whole part and the
            /// one from GetLoSNibble is tenths, so a byte packed from (0,1) reads back as 0.1.
            /// </summary>
            public static float VersionRead(byte PackedVersion) {
                return (float)(Raw.GetHiSNibble(PackedVersion) + (Raw.GetLoSNibble(PackedVersion) / 10.0));
            }

			public float VersionNum {
				get { return VersionRead(bo.GetByte(0)); }
                set { bo.SetByte(0, VersionWrite(value)); }
			}

			/// <summary>
			/// Splits a float into a whole part and a single truncated decimal digit. For example,
			/// 1.25 gives Major 1 and Minor floor(2.5) = 2, and 0.1 gives 0 and 1.
			/// </summary>
			public static byte VersionWrite(float Version) {
                byte Major = (byte)Math.Floor(Version);
                byte Minor = (byte)Math.Floor(10 * (Version-Major));
                return VersionWrite(Major, Minor);
            }

            /// <summary>
            /// Each part must fit in four bits (0..15); anything larger throws instead of being
            /// silently truncated into the byte.
            /// </summary>
            public static byte VersionWrite(byte Major, byte Minor) {
                if ((Major > 0x0F) || (Minor > 0x0F)) {
                    throw new P2PStackException("Each of the Major and Minor parts of a version must be < 16");
                }
                return Raw.MakeByte(Major,Minor);
            }

            /// <summary>
            /// Starts from a zero byte, which reads as version 0 and fails Validate2 until
            /// VersionNum is set.
            /// </summary>
            public static IExtensionData Create() { return Create(new BufferOffset(new byte[1])); }

            public static IExtensionData Create(BufferOffset bo) { return new ExtensionDataGuess(bo); }

			/// <summary>
			/// Parsed payloads of any size other than one byte are rejected here rather than later
			/// in validation.
			/// </summary>
			public ExtensionDataGuess(BufferOffset bo) {
                if (bo.size != 1) { throw new P2PStackException("ExtensionDataGuess BufferOffset MUST have length=1"); }
                this.bo = bo;
			}

            /// <summary>
            /// Outgoing default carries the current packed version from Vs.
            /// </summary>
            public ExtensionDataGuess() {
                bo = new BufferOffset(new byte[]{ Vs.VersionPacked });
            }

            public override BufferOffset GetRawData() { return bo; }

	        /// <summary>
	        /// A zero version byte (0.0) is treated as invalid.
	        /// </summary>
	        protected override bool Validate2() { return base.Validate2() && (VersionNum > 0);  }

	        /// <summary>
	        /// For example, the default payload persists as "Version=0.1".
	        /// </summary>
	        public override string Persist() { return String.Format("Version={0}", VersionNum); }
		}

        public class ExtensionDataHostName : ExtensionDataStringVal {
            public static readonly new ExtensionID ID = new ExtensionID("HostName","HNAME");

            public sealed class Vs {
                private Vs() { }
                public static bool Read = true;

                public static bool Write = true;
            }

            public override ExtensionID ID_get() { return ID; }

            public static IExtensionData Create(BufferOffset bo) { return new ExtensionDataHostName(bo); }

            /// <summary>
            /// Used only by Create when parsing received bytes; the public constructor builds the
            /// payload from a host name string.
            /// </summary>
            private ExtensionDataHostName(BufferOffset bo) : base(bo) { }

            public ExtensionDataHostName(string hostName) : base(hostName) { }

            public string HostName { get { return StringVal; } }
        }

        /// <summary>
        /// Carries no payload; only the presence of the extension matters.
        /// </summary>
        public class ExtensionDataMcast : ExtensionDataBinary {
            public static readonly new ExtensionID ID = new ExtensionID("Multicast","MCAST");

            public override ExtensionID ID_get() { return ID; }
            public bool IsBogus = false;

            public ExtensionDataMcast() {
                // Raw data is always the shared empty buffer, so nothing may write into it.
                boRawData = Stuff.Empty.bufferOffsetEmpty;
            }

            /// <summary>
            /// The incoming bytes are ignored and a fresh empty instance is returned.
            /// </summary>
            public static IExtensionData Create(BufferOffset bo) {
                return new ExtensionDataMcast();
            }
       }

		/// <summary>
		/// One-byte flag set of requested media types that also acts as a filter over file sources.
		/// </summary>
		public class ExtensionDataMediaType : ExtensionDataSelfParse, IFilter {
            public readonly static new ExtensionID ID = new ExtensionID("MediaTypes","M");
			[Flags]
			public enum MediaTypes : byte {
				None		= 0x0,
				Reserved0	= 0x1,
				Reserved1	= 0x2,
				Audio		= 0x4,
				Video		= 0x8,
				Documents	= 0x10,
				Images		= 0x20,
				WindowsPrograms= 0x40,
				LinuxUnixMacPrograms= 0x80
			}
            /// <summary>
            /// Maps each concrete media flag to the filter that recognises it. The two reserved
            /// flags and None have no entry.
            /// </summary>
            protected readonly static IDictionary FilterByMediaType;

            public override ExtensionID ID_get() { return ID; }

			//No good bits are 0x3
			public static bool IsMediaTypeGood(MediaTypes mediaType) { return (((byte)mediaType & 0xFC) != 0); }

            /// <summary>
            /// Audio, video and images are matched by MIME type derived from the file name, while
            /// documents and programs are matched by extension list. Some extensions (.bin, .zip,
            /// .jar, .nrg, .cue) appear in both program lists, so such a file matches either flag.
            /// </summary>
            static ExtensionDataMediaType() {
                {
                    IFilter f;
                    FilterByMediaType = new Hashtable();
                    FilterByMediaType[MediaTypes.Audio] = new MimeFilter("audio/*");
                    FilterByMediaType[MediaTypes.Video] = new MimeFilter("video/*");
                    FilterByMediaType[MediaTypes.Images] = new MimeFilter("image/*");
                    f = new FileExtensionFilter(new String[] {
					    ".html", ".htm", ".xhtml", ".mht", ".mhtml",
					    ".xml",
					    ".txt", ".ans", ".asc", ".diz",
					    ".eml",
					    ".pdf", ".ps", ".eps", ".epsf",
					    ".rtf", ".wri", ".doc", ".mcw", ".wps", 
					    ".xls", ".wk1", ".dif", ".csv",
					    ".ppt", ".hlp", ".chm",
					    ".tex", ".texi", ".latex", ".info", ".man",
					    ".pps"});
                    FilterByMediaType[MediaTypes.Documents] = f;
                    f = new FileExtensionFilter(new String[] {
					    ".exe", ".zip", ".jar", ".cab", ".msi", ".msp",
					    ".arj", ".rar", ".ace", ".lzh", ".lha",
					    ".bin", ".nrg", ".cue" });
                    FilterByMediaType[MediaTypes.WindowsPrograms] = f;
                    f = new FileExtensionFilter(new String[] {
					    ".bin", ".mdb", 
					    ".sh", ".csh", ".awk", ".pl", 
					    ".rpm", ".deb", 
					    ".gz", ".gzip", ".z", ".bz2", ".zoo",
					    ".tar", ".tgz", ".taz", ".shar", 
					    ".hqx", ".sit", ".dmg",
					    ".7z", ".jar", ".zip",
					    ".nrg", ".cue"});
                    FilterByMediaType[MediaTypes.LinuxUnixMacPrograms] = f;
                }
            }

            /// <summary>
            /// Converts a wildcard MIME expression to a regex and tests it against the content type
            /// looked up from a file name rather than against the name itself.
            /// </summary>
            private class MimeFilter : RegexFilter {
                public MimeFilter(string mimeExpression) : base(ZALDETOR.RegexHelpers.Common.MimeExpression2Regex(mimeExpression)) { }
                public override bool IsMatch(object Test) {
                    string ct = ContentTypeStuff.ContentTypeFromFileName((string)Test);
                    // A file name with no known content type never matches.
                    return (ct == null) ? false : base.IsMatch(ct);
                }
            }

            public MediaTypes Types { get { return (MediaTypes)bo.GetByte(0); } }

            /// <summary>
            /// Requires at least one byte and at least one non-reserved bit. For example, 0x03
            /// fails and 0x04 (Audio) passes.
            /// </summary>
            protected override bool Validate2() { return base.Validate2() && (bo.size > 0) && IsMediaTypeGood(Types); }

            public static IExtensionData Create(BufferOffset bo) { return new ExtensionDataMediaType(bo); }

			/// <summary>
			/// No size check is made here; Validate2 is what rejects an empty buffer.
			/// </summary>
			protected ExtensionDataMediaType(BufferOffset bo) : base(true) { this.bo = bo; }

            public ExtensionDataMediaType(MediaTypes types) : base(true) {
                bo = new BufferOffset(new byte[1]);
                bo.SetByte(0, (byte)types);
            }

            public override BufferOffset GetRawData() { return bo; }

			private readonly BufferOffset bo;

	        public override void PersistBody(XmlTextWriter w) {
	            base.PersistBody(w);
	            w.WriteString(String.Format("{0}", Types));
	        }
            /// <summary>
            /// Anything other than an IFileSource is rejected; otherwise its Name is tested against
            /// the filter of each requested flag, and the first hit returns true.
            /// </summary>
            public bool IsMatch(object Test) {
                IFileSource sfs = Test as IFileSource;
                if (sfs == null) { return false; }
                Test = sfs.Name;
                MediaTypes MTs = Types;
                if (Stuff.FlagAny(MTs, MediaTypes.Audio) && ((IFilter)FilterByMediaType[MediaTypes.Audio]).IsMatch(Test)) { return true; }
                if (Stuff.FlagAny(MTs, MediaTypes.Documents) && ((IFilter)FilterByMediaType[MediaTypes.Documents]).IsMatch(Test)) { return true; }
                if (Stuff.FlagAny(MTs, MediaTypes.Images) && ((IFilter)FilterByMediaType[MediaTypes.Images]).IsMatch(Test)) { return true; }
                if (Stuff.FlagAny(MTs, MediaTypes.LinuxUnixMacPrograms) && ((IFilter)FilterByMediaType[MediaTypes.LinuxUnixMacPrograms]).IsMatch(Test)) { return true; }
                if (Stuff.FlagAny(MTs, MediaTypes.Video) && ((IFilter)FilterByMediaType[MediaTypes.Video]).IsMatch(Test)) { return true; }
                if (Stuff.FlagAny(MTs, MediaTypes.WindowsPrograms) && ((IFilter)FilterByMediaType[MediaTypes.WindowsPrograms]).IsMatch(Test)) { return true; }
                // Reached only when no requested filter matched, so a mask with no usable bits
                // (None or reserved only) accepts every file, while a usable mask rejects. For
                // example, Audio|Images (0x24) against "a.txt" returns false.
                return !IsMediaTypeGood(MTs);
            }
		}

		/// <summary>
		/// Text payload of the form "KeyName;schema1,schema2" that asks for metadata in the listed
		/// schemas.
		/// </summary>
		public class ExtensionDataMetaRequest : ExtensionDataSelfParse {
			public sealed class Vs {
				/// <summary>
				/// When "*" is the only schema listed, MetaResponse.Create treats the request as
				/// asking for every schema.
				/// </summary>
				public const string AllSchemas = "*";
				public const string KeyNoEncrypt = "P1";
				public const string KeyEncrypt = "M1";
				private Vs() {}
				public static string DefaultKeyName= KeyNoEncrypt;
			}

			private string KeyName_p;
			public string KeyName { get { return KeyName_p; } }

			/// <summary>
			/// Starts as the shared empty list; the getter hands out a copy, so callers can never
			/// modify the stored or shared list.
			/// </summary>
			private ArrayList Schemas_p = Stuff.Empty.alEmpty;
			public ArrayList Schemas { get { return new ArrayList(Schemas_p); } }

			public override ExtensionID ID_get() { return ExtensionID.Vs.Swapper.MetaRequest; }

			public ExtensionDataMetaRequest() {}

			public ExtensionDataMetaRequest(string KeyName, ICollection Schemas) {
				this.KeyName_p = KeyName;
				Schemas_p = new ArrayList(Schemas);
			}

			/// <summary>
			/// Splits at the first ';'. For example, "P1;Audio,Video" gives KeyName "P1" and
			/// schemas Audio and Video. With no ';', KeyName stays null and Schemas stays empty,
			/// and "P1;" yields a single empty schema name.
			/// </summary>
			public void Parse(BufferOffset bo) {
                string s = Raw.Buf2String(bo.buffer,bo.offset,bo.size);
				int x= s.IndexOf(";");
				if(x>-1) {
					this.KeyName_p = s.Substring(0,x);
					s = s.Substring(x+1);
					this.Schemas_p = new ArrayList(s.Split(','));
				}
			}

			/// <summary>
			/// Produces the same "KeyName;a,b" form that Parse reads.
			/// </summary>
			public override string Persist() { return String.Format("{0};{1}", KeyName, Format.List(Schemas,",")); }

			public static IExtensionData Create(BufferOffset bo) {
				ExtensionDataMetaRequest rc = new ExtensionDataMetaRequest();
				rc.Parse(bo);
				return rc;
			}
		}

		/// <summary>
		/// Binary list of metadata items, each stored as three strings (file index, schema name,
		/// data). Every string is followed by two zero bytes.
		/// </summary>
		internal class ExtensionDataMetaResponse : ExtensionDataBinary {
			public struct Item {
                public string name;
                public int FileIndex;
                public object data;
                public Item(string name, int FileIndex, object data) {
                    this.name = name; this.FileIndex = FileIndex; this.data = data;
                }
			}

            public override ExtensionID ID_get() { return ExtensionID.Vs.Swapper.MetaResponse; }

			protected readonly Item[] Items_p= null;
			public ICollection Items { get { return Items_p; } }

			protected ExtensionDataMetaResponse(BufferOffset bo) {
                boRawData = bo;
                IList a = new object[] { GetRawData().GetBytes() };
                byte[] buf = ((byte[])a[0]);
				ArrayList al= new ArrayList();
				string len,aliasIndex,data;
				// Each step reads one string and then skips its two-byte gap, so every item
				// consumes three strings. For example, "5\0\0Music\0\0<x/>\0\0" yields Item(name
				// "Music", FileIndex 5, data "<x/>"). The first string is the file index, and it
				// becomes -1 if it is not a number.
				for(int offset= 0;offset<buf.Length;) {
					len = Raw.Buf2AsciiSZ(buf,offset);
					offset += len.Length+2;
					aliasIndex = Raw.Buf2AsciiSZ(buf,offset);
					offset+= aliasIndex.Length +2;
					data = Raw.Buf2AsciiSZ(buf,offset);
					offset += data.Length+2;
                    Item idl = new Item(aliasIndex, Stuff.ParseInt32(len, -1), data);
					al.Add(idl);
				}
                Items_p = (Item[])al.ToArray(typeof(Item));
			}

			/// <summary>
			/// Builds the wire form that the parsing constructor reads. The buffer is the total
			/// string length plus 2 bytes per string, and it is left zero-filled so that each gap
			/// consists of zero bytes. For example, index 5, name "Music" and data "x" take 1+5+1
			/// bytes plus 6 gap bytes, 13 in total.
			/// </summary>
			public ExtensionDataMetaResponse(Item[] items) {
                Items_p = items;
				ArrayList aBufs= new ArrayList(3*items.Length);
                for (int i = 0; i < items.Length; ++i) {
                    Item idl = items[i];
				    aBufs.Add(Raw.String2Buf(idl.FileIndex.ToString()));
				    aBufs.Add(Raw.String2Buf(idl.name.ToString()));
				    aBufs.Add(Raw.String2Buf(idl.data.ToString()));
				}
                int dataLen = 0;
				for(int i=0;i<aBufs.Count;++i)
					dataLen += ((byte[])aBufs[i]).Length;
                byte[] buf = new byte[dataLen + 2 * aBufs.Count];
                dataLen = 0;
				for(int i=0;i<aBufs.Count;++i) {
				    byte[] bo= ((byte[])aBufs[i]);
				    bo.CopyTo(buf,dataLen);
				    dataLen += bo.Length + 2;
				}
                boRawData = new BufferOffset(buf);
			}
			
    		/// <summary>
    		/// Returns the items for one file index, or the shared empty list when none match, so
    		/// the result must not be modified.
    		/// </summary>
    		public ICollection GetItems(int FileIndex) {
                ArrayList rc = null;
				foreach(Item item in Items) {
                    if (item.FileIndex == FileIndex) { Stuff.ArrayListAdd(ref rc, item); }
				}
                return rc ?? Stuff.Empty.alEmpty;
			}

			/// <summary>
			/// Builds a response for the slice rs[offset] to rs[offset+len-1]. It returns null when
			/// there is no request, len is zero, no schemas were asked for, the key is neither P1
			/// nor M1, or no item qualifies. Each entry is read as a Transfer for its metadata and
			/// as a file source for its name and ID.
			/// </summary>
			public static ExtensionDataMetaResponse Create(ExtensionDataMetaRequest req, FileSystem.IItem[] rs, int offset,int len) {
				if(req==null || len==0 || req.Schemas.Count==0)
					return null;
				if(req.KeyName!=ExtensionDataMetaRequest.Vs.KeyEncrypt && req.KeyName!=ExtensionDataMetaRequest.Vs.KeyNoEncrypt)
					return null;
				ArrayList al= null;
				// True only when the request lists exactly one schema, and that schema is "*".
				bool b = (1==req.Schemas.Count && ExtensionDataMetaRequest.Vs.AllSchemas.Equals(req.Schemas[0]) );
				for(int i=0;i<len;++i) {
					FileSystem.IItem ifs = rs[i+offset];
                    Transfer t = ifs as Transfer;
                    foreach (MetaDataStuff.SchemaInfoXmlTuple mt in t.MetaDataTuples) {
                        // A tuple is included only if its schema is marked for transmission, was
                        // requested, and is relevant to the file name. Its index comes from
                        // ServentGnutella.ID2FileIndex of the local ID.
                        if ((mt.si!=null) && mt.si.sm.Transmit && (b || req.Schemas.Contains(mt.si.Name)) ) {
                            if ( mt.si.sm.Relevant(((IFileSource)ifs).Name) ) {
						        Stuff.ArrayListAdd(ref al, new Item(mt.si.Name,ServentGnutella.ID2FileIndex(((ILocalFileSource)ifs).ID),mt.Xml));
                            }
                        }
                    }
				}
				if (al == null) { return null; }
                return new ExtensionDataMetaResponse((Item[])al.ToArray(typeof(Item)));
			}

            public static IExtensionData Create(BufferOffset bo) {
				return new ExtensionDataMetaResponse(bo);
			}
		}


		/// <summary>
		/// Payload made of the "s:xml:" prefix followed by XML. It is translated into up to three
		/// XML metadata extensions (Summary, Audio, Music) that are collected in OutputExtensions.
		/// </summary>
		public class ExtensionDataMorpheusMetadata : ExtensionDataBinary {
            public static readonly new ExtensionID ID = new ExtensionID("Metadata","md");
            public override ExtensionID ID_get() { return ID; }
			public const string Prefix = "s:xml:";
            protected static readonly Regex rTime = new Regex(@"(\d+):(\d+)", RegexOptions.Compiled);
            public readonly ArrayList OutputExtensions = new ArrayList();

            public static IExtensionData Create(BufferOffset bo) {
                // The first Prefix.Length bytes are skipped without checking that they really hold
                // the prefix.
                string s = Raw.Buf2String(bo.buffer, bo.offset + Prefix.Length, bo.size - Prefix.Length);
                return new ExtensionDataMorpheusMetadata(bo, s);
            }

            public ExtensionDataMorpheusMetadata(BufferOffset boRawData, string Xml) {
				this.boRawData = boRawData;
				XmlDocument xd = new XmlDocument();
				// A null resolver stops LoadXml from fetching any external DTDs or entities that
				// the received XML refers to.
				xd.XmlResolver = null;
				xd.LoadXml(Xml);
				XmlNode xn = xd.DocumentElement;
                XmlTextWriter twa = null, twm = null, tws = null;
                // Expected shape: root "y", a child "k", and entries "l" that carry the field name
                // in attribute "m" and its value in "n". Anything else produces no extensions.
                if (xn.Name == "y") {
                    foreach (XmlNode xn2 in xn.ChildNodes) {
                        if (xn2.Name == "k") {
                            foreach (XmlNode xn3 in xn2.ChildNodes) {
                                if (xn3.Name != "l") { continue; }
                                string n = Configuration.GetAttr(xn3, "m");
                                string v = Configuration.GetAttr(xn3, "n");
                                if (v != null) { v = v.Trim(); }
                                // Fields with missing or blank values are dropped before any
                                // writer is created.
                                if (Stuff.StringHasNoData(v)) { continue; }
                                switch (n) {
                                case "Title":
                                    CreateWriter(ref tws, "Summary");
                                    tws.WriteAttributeString("Title", v);
                                    break;
                                case "Description":
                                    CreateWriter(ref tws, "Summary");
                                    tws.WriteAttributeString("Comments", v);
                                    break;
                                case "Artist":
                                    CreateWriter(ref twm, "Music");
                                    twm.WriteAttributeString("Artist", v);
                                    break;
                                case "Album":
                                    CreateWriter(ref twm, "Music");
                                    twm.WriteAttributeString("Album_Title", v);
                                    break;
                                case "Release Year":
                                    CreateWriter(ref twm, "Music");
                                    twm.WriteAttributeString("Year", v);
                                    break;
                                case "Length":
                                    // "Length" is read as minutes:seconds. For example, "3:25"
                                    // becomes 60*3+25 = 205. Values that do not yield exactly two
                                    // numbers are skipped.
                                    string[] r = RegexHelpers.Matches(v, rTime, false);
                                    if (r.Length != 2) { continue; }
                                    CreateWriter(ref twa, "Audio");
                                    twa.WriteAttributeString("Duration", (60 * Convert.ToInt32(r[0]) + Convert.ToInt32(r[1])).ToString());
                                    break;
                                case "Bitrate":
                                    CreateWriter(ref twa, "Audio");
                                    // The bitrate is scaled by 1024, so "128" becomes 131072. A
                                    // non-numeric value makes Convert.ToInt32 throw a
                                    // FormatException out of the constructor.
                                    twa.WriteAttributeString("Bit_Rate", (1024 * Convert.ToInt32(v)).ToString());
                                    break;
                                }
                            }
                            // Only the first "k" element is processed.
                            break;
                        }
                    }
                }
                // Only the writers that were actually created produce extensions, always added in
                // the order Summary, Audio, Music.
                CreateAndAddRealExtension(OutputExtensions,tws);
                CreateAndAddRealExtension(OutputExtensions,twa);
                CreateAndAddRealExtension(OutputExtensions,twm);
            }

		    /// <summary>
		    /// Closes the single root element, turns the XML into a GGEP extension named "QHFile",
		    /// and retags it with the internal XmlMetaData ID before adding it.
		    /// </summary>
		    private void CreateAndAddRealExtension(ArrayList a, XmlTextWriter tw) {
    		    if (tw != null) {
				    tw.WriteEndElement();
				    string s = Stuff.XmlTWClose(ref tw);
				    ExtensionGGEP e = (ExtensionGGEP)ExtensionGGEP.Create(new ExtensionDataXmlMetaData(s),"QHFile");
                    e.ID_p = ExtensionID.Vs.Internal.XmlMetaData;
				    a.Add(e);
			    }
            }

		    /// <summary>
		    /// Creates the writer and opens its root element only on first use, so later fields of
		    /// the same group become further attributes on that element.
		    /// </summary>
		    private void CreateWriter(ref XmlTextWriter tw, string Name) {
			    if(tw==null) {
				    tw = Stuff.XmlTWCreate();
				    tw.WriteStartElement(Name);
			    }
		    }
		}

		/// <summary>
		/// The path travels with alternate separators ('/' on Windows) and is converted to the
		/// local separator when read.
		/// </summary>
		public class ExtensionDataPath : ExtensionDataSelfParse, IDataAsHuman {
            public static readonly new ExtensionID ID = new ExtensionID("Path","PATH");
            public override ExtensionID ID_get() { return ID; }

            private BufferOffset bo;
            private string path = null;
            public static IExtensionData Create(BufferOffset bo) { return new ExtensionDataPath(bo); }

            public ExtensionDataPath(BufferOffset bo) : base(true) { this.bo = bo; }

            /// <summary>
            /// Decoded and converted on first access, then cached. On Windows, "a/b" becomes "a\b".
            /// </summary>
            public string Path {
                get {
                    if (path == null) {
                        path = Raw.Buf2String(bo.buffer, bo.offset, bo.size);
                        path = path.Replace(System.IO.Path.AltDirectorySeparatorChar, 
                            System.IO.Path.DirectorySeparatorChar);
                    }
                    return path;
                }
            }
            /// <summary>
            /// Local separators are swapped for the alternate one before encoding; where both
            /// separators are '/' the string is unchanged.
            /// </summary>
            public ExtensionDataPath(string path) : base(true) {
                path = path.Replace(System.IO.Path.DirectorySeparatorChar, 
                    System.IO.Path.AltDirectorySeparatorChar);
                bo = new BufferOffset(Raw.String2Buf(path));
            }
            public override BufferOffset GetRawData() { return bo; }
        	/// <summary>
        	/// Writes the path in its local-separator form.
        	/// </summary>
        	public override void PersistBody(XmlTextWriter w) {
        	    base.PersistBody(w);
        	    w.WriteString(Path);
        	}
        }
	}
}
