/*
 * Writes a set of packet extensions into one byte buffer and parses such a buffer back into
 * extension objects. WriteMany puts every legacy extension first, joined by separators that depend
 * on the location. It then appends the GGEP extensions as one block through ExtensionGGEP, and
 * retries with a larger buffer when a write fails. LoadMany works the other way: it tastes each
 * position for a GGEP block, falls back to a legacy load, and skips one 0 or delimiter byte
 * between items. It collects results in a per-thread list and then checks count and size limits.
 * Each extension's typed payload (ED) is built lazily through the static ID-to-factory map that
 * the static constructor fills.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Xml;

using CalleLix.ZALDETOR;
using Microsoft.ApplicationBlocks.ExceptionManagement;

namespace CalleLix.Swapper.P2PStack.Extensions
{
    public abstract class ExtensionBase : IExtension, ISimplePersist
    {
        public sealed class Vs
        {
            private Vs()
            { }

            /// <summary>
            /// Separator byte that WriteSeparator writes between extensions for query-type
            /// locations; LoadMany skips it, or a 0 byte, after each parsed item.
            /// </summary>
            public const byte GEMFieldDelim = 0x1c; //28

            /// <summary>
            /// Shared zero-length array, so callers can return "no extensions" without allocating.
            /// </summary>
            public static readonly IExtension[] NoExtensions = new IExtension[0];
        }

        /// <summary>
        /// Location strings passed to WriteMany, LoadMany and WriteSeparator; WriteSeparator
        /// matches on these exact values to decide whether a separator byte is written.
        /// </summary>
        public class Locations
        {
            public const string Ping = "Ping";
            public const string Pong = "Pong";
            public const string Push = "Push";
            public const string Query = 	"Query";
            public const string QHDPrivate = "QHDPrivate";
            public const string QHFile = "QHFile";
        }


        public abstract bool Validate();

        public abstract ExtensionID ID { get; }
        public abstract int TotalLength { get; }
        public abstract int Write(byte[] buf, int offset);
        public abstract BufferOffset Header();
        public abstract BufferOffset DataAsByte();

        #region ToString
        /// <summary>
        /// Wraps the indented, newline-separated string form of each extension in an
        /// &lt;Extensions&gt; element.
        /// </summary>
        public static string PrintMany(ICollection extensions)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<Extensions>\n");
            sb.Append(CalleLix.ZALDETOR.Format.Indent(CalleLix.ZALDETOR.Format.List(extensions, "\n", "{0}")));
            sb.Append("\n");
            sb.Append("</Extensions>");
            return sb.ToString();
        }

        /// <summary>
        /// Joins HumanName values with ", "; for example two extensions named A and B give "A, B".
        /// A null or empty collection gives "".
        /// </summary>
        public static string PrintSummary(ICollection extensions)
        {
            if ((null == extensions) || (extensions.Count == 0))
            {
                return "";
            }
            else
            {
                string rc = "";
                foreach (IExtension e in extensions)
                {
                    if (rc.Length > 0)
                    {
                        rc += ", ";
                    }
                    rc += e.ID.HumanName;
                }
                return rc;
            }
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Returns the first extension whose ID compares equal with ==, or null when none match or
        /// the collection is null.
        /// </summary>
        public static IExtension Find(ICollection extensions, ExtensionID ID)
        {
            if (null != extensions)
            {
                foreach (IExtension e in extensions)
                {
                    if ((ID == e.ID))
                    {
                        return e;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the typed payload of the first matching extension, or null; the payload can also
        /// be null when building it failed (see ED).
        /// </summary>
        public static IExtensionData FindData(ICollection extensions, ExtensionID ID)
        {
            IExtension e = Find(extensions, ID);
            return (null != e) ? e.ED : null;
        }

        #endregion

        #region Loading and unloading of extensions
        /// <summary>
        /// The collection must be non-null, since Count is read first. Sizing and GGEP counting run
        /// only when ExtensionGGEP.Vs.On is set; otherwise gemC stays 0, no GGEP block is written
        /// and the first try uses 64 bytes. Example with GGEP on and two extensions of 10 and 20
        /// bytes: 64 + (10+16) + (20+16) = 126 bytes.
        /// </summary>
        public static BufferOffset WriteMany(ICollection extensions, string location)
        {
            if (extensions.Count == 0)
            {
                return Stuff.Empty.bufferOffsetEmpty;
            }
            int gemC = 0;
            int bufSz = 64;
            if (ExtensionGGEP.Vs.On)
            {
                foreach (IExtension e in extensions)
                {
                    if (e is ExtensionGGEP)
                    {
                        ++gemC;
                    }
                    bufSz += e.TotalLength + 16;
                }
            }

            // Retries with a larger buffer when a write overruns. It grows by twice the bytes
            // written before the failure, or by its current size if that is larger, and gives up
            // at 16 KiB (16 << 10 = 16384), returning the empty buffer.
            for (;;)
            {
                // Declared outside the try so the catch can size the next attempt from how far
                // this one got; for example bufSz 64 failing at x = 50 grows to 64 + max(100, 64)
                // = 164.
                int x = 0;
                BufferOffset bo = new BufferOffset(new byte[bufSz]);
                try
                {
                    int totalC = 0;
                    foreach (IExtension e in extensions)
                    {
                        // Only legacy extensions go in this pass. Each one after the first is
                        // preceded by a location-dependent separator.
                        if (e is ExtensionLegacy)
                        {
                            if (x > 0)
                            {
                                x += WriteSeparator(bo, x, location);
                            }
                            x += e.Write(bo.buffer, x);
                            totalC++;
                        }
                    }
                    // For queries, the run of legacy extensions ends with a 0 byte; LoadMany
                    // treats a 0 after an item as a skippable separator.
                    if ((totalC > 0) && (location == Locations.Query))
                    {
                        bo.SetByte(x, 0x00);
                        x++;
                    }

                    // The GGEP block always follows the legacy ones, with a separator first if any
                    // bytes were already written.
                    if (gemC > 0)
                    {
                        if (x > 0)
                        {
                            x += WriteSeparator(bo, x, location);
                        }
                        x += ExtensionGGEP.WriteMany(bo.buffer, x, extensions, gemC);
                    }
                    // The buffer may be larger than the data, so size is set to the bytes actually
                    // written.
                    bo.size = x;
                }
                catch (Exception ex)
                {
                    ExceptionManager.Publish(ex);
                    if (bufSz < 16 << 10)
                    {
                        bufSz += Math.Max(x*2, bufSz);
                        continue;
                    }
                    return Stuff.Empty.bufferOffsetEmpty;
                }
                return bo;
            }
        }

        /// <summary>
        /// Returns how many bytes it wrote: 1 for Query, QHFile and QHDPrivate, and 0 for Ping,
        /// Pong, Push or any other string.
        /// </summary>
        protected static int WriteSeparator(BufferOffset bo, int offset, string location)
        {
            switch (location)
            {
                case Locations.Query:
                case Locations.QHFile:
                case Locations.QHDPrivate:
                    bo.SetByte(offset, (byte)Vs.GEMFieldDelim);
                    return 1;
                case Locations.Ping:
                case Locations.Pong:
                case Locations.Push:
                    return 0;
            }
            return 0;
        }

        /// <summary>
        /// Each thread gets its own list, reused across calls to avoid allocation; it starts null
        /// on every thread, so LoadMany creates it on first use.
        /// </summary>
        [ThreadStatic]
        static ArrayList LoadManyList;

        /// <summary>
        /// Scans a buffer containing many extensions, and loads them 
        /// </summary>
        /// <param name="raw">raw buffer</param>
        /// <returns>loaded extensions list</returns>
        public static ICollection LoadMany(BufferOffset raw, string location)
        {
            if (LoadManyList == null)
            {
                LoadManyList = new ArrayList();
            }
            ArrayList rc = LoadManyList;
            rc.Clear();
            try
            {
                // Consumes raw by advancing it past each item; the loop ends when nothing is left
                // or a load fails.
                while (raw.size > 0)
                {
                    // Taste decides whether the current bytes begin a GGEP block; if they don't, a
                    // legacy extension is tried. A failed load stops the scan, but the extensions
                    // gathered so far are kept.
                    if (ExtensionGGEP.Taste(raw))
                    {
                        if (!ExtensionGGEP.LoadMany(raw, rc))
                        {
                            break;
                        }
                    }
                    else
                    {
                        IExtension e = ExtensionLegacy.Load(raw, location);
                        if (e == null)
                        {
                            break;
                        }
                        raw.Advance(e.TotalLength);
                        rc.Add(e);
                    }
                    // At most one 0 or delimiter byte is skipped between items, matching what
                    // WriteMany emits.
                    if (0 < raw.size)
                    {
                        byte b = raw.GetByte(0);
                        if ((0==b) || (Vs.GEMFieldDelim == b))
                        {
                            raw.Advance(1);
                        }
                    }
                }
                // Throws when the limits are exceeded; this and any parse exception land in the
                // empty catch, which ends the scan.
                ValidateTotalExtensionSize(rc);
            }
            catch (Exception)
            {
            }
            if (rc.Count == 0)
            {
                return Stuff.Empty.listEmpty;
            }
            // The results are copied out and the shared list is cleared, so the returned array
            // doesn't change on the thread's next call and the list holds no references.
            Array rc2 = rc.ToArray(typeof(object));
            rc.Clear();

            return rc2;
        }

        /// <summary>
        /// Limits: at most 32 extensions, no single payload above 64 KiB (65536 bytes), and headers
        /// plus payloads totalling at most 128 KiB (131072 bytes). A null collection passes.
        /// </summary>
        private static void ValidateTotalExtensionSize(ICollection col)
        {
            if (null == col)
            {
                return;
            }
            if (32 < col.Count)
            {
                throw new P2PStackException("too many extensions");
            }
            long sum2 = 0;
            foreach (IExtension e in col)
            {
                sum2 += e.Header().size;
                long each = e.DataAsByte().size;
                if (each > (64 << 10))
                {
                    throw new P2PStackException("single extension too large");
                }
                sum2 += each;
            }
            if (sum2 > (128 << 10))
            {
                throw new P2PStackException("total extension length too large");
            }
        }
        #endregion

        #region Data providers
        /// <summary>
        /// Decodes the raw payload with the given decoder, or with ASCII when d is null.
        /// </summary>
        public string DataAsString(Decoder d)
        {
            if (null == d)
            {
                d = System.Text.Encoding.ASCII.GetDecoder();
            }
            BufferOffset bo = this.DataAsByte();
            return CalleLix.ZALDETOR.Raw.Buf2String(bo.buffer, bo.offset, bo.size, d);
        }

        /// <summary>
        /// Uses the typed payload's own human form when it has one. Otherwise it gives decoded text
        /// when every byte is printable-range ASCII, or an ASCII rendering of the raw bytes.
        /// </summary>
        public string DataAsHuman()
        {
            string rc;
            if ((null != ED) && (ED is IDataAsHuman))
            {
                rc = ((IDataAsHuman)ED).DataAsHuman();
            }
            else
            {
                rc = DataIsText
                    ? DataAsString(null)
                    : Raw.Buf2ASCIIString(DataAsByte().GetBytes());
            }
            return rc;
        }
        #endregion

        #region ToString
        public override string ToString()
        {
            return PersistToString();
        }
        #endregion

        #region ISimplePersist
        public string PersistToString()
        {
            return SimplePersist.ToString(this);
        }

        /// <summary>
        /// Writes the ID and an ASCII rendering of the header bytes as attributes.
        /// </summary>
        public virtual void PersistAttributeValuePairs(XmlTextWriter w)
        {
            w.WriteAttributeString("ID", ID.ToString());
            BufferOffset hdr = Header();
            w.WriteAttributeString("Header", Raw.Buf2ASCIIString(hdr.buffer, hdr.offset, hdr.size, false, false));
        }

        /// <summary>
        /// Emits the human form, wrapped at 80 columns and indented, only when it has
        /// non-whitespace content.
        /// </summary>
        public virtual void PersistChildNodes(XmlTextWriter w)
        {
            string humanStuff = DataAsHuman();
            if (Stuff.StringHasData(humanStuff.Trim()))
            {
                w.WriteRaw(System.Environment.NewLine + Format.Indent(Format.InsertLineBreaks(DataAsHuman(), 80)) + System.Environment.NewLine);
            }
        }
        public virtual void PersistBody(XmlTextWriter w)
        {}
        #endregion

        /// <summary>
        /// Maps an extension ID to the factory that builds its typed payload; ED calls Create on
        /// it. The two MetaSearch IDs are registered with a null factory.
        /// </summary>
        public static ExtensionMap emap = new ExtensionMap();
        static ExtensionBase()
        {
            emap.Add(new ExtensionMap.Item(ExtensionID.Vs.Limewire.MetaSearch, null));
            emap.Add(new ExtensionMap.Item(ExtensionID.Vs.Limewire.MetaSearchResult, null));
            emap.Add(new ExtensionMap.Item(ExtensionDataBrowseHost.ID, ExtensionDataBrowseHost.Create));
            emap.Add(new ExtensionMap.Item(ExtensionDataGuess.ID, ExtensionDataGuess.Create));
            emap.Add(new ExtensionMap.Item(ExtensionDataMcast.ID, ExtensionDataMcast.Create));
            emap.Add(new ExtensionMap.Item(ExtensionDataUP.ID, ExtensionDataUP.Create));
            emap.Add(new ExtensionMap.Item(ExtensionDataDailyUptime.ID, ExtensionDataDailyUptime.Create));
            emap.Add(new ExtensionMap.Item(ExtensionDataMorpheusMetadata.ID, ExtensionDataMorpheusMetadata.Create));
            emap.Add(new ExtensionMap.Item(ExtensionDataURN.ID, ExtensionDataURN.Create));
            emap.Add(new ExtensionMap.Item(ExtensionDataBitrate.ID, ExtensionDataBitrate.Create));
            emap.Add(new ExtensionMap.Item(ExtensionDataQueryStuff.ID, ExtensionDataQueryStuff.Create));
            emap.Add(new ExtensionMap.Item(ExtensionID.Vs.Swapper.MetaRequest, ExtensionDataMetaRequest.Create));
            emap.Add(new ExtensionMap.Item(ExtensionID.Vs.Swapper.MetaResponse, ExtensionDataMetaResponse.Create));
            emap.Add(new ExtensionMap.Item(ExtensionDataVC.ID, ExtensionDataVC.Create));
            emap.Add(new ExtensionMap.Item(ExtensionDataPush.ID, ExtensionDataPush.Create));
            emap.Add(new ExtensionMap.Item(ExtensionID.Vs.Internal.XmlMetaData, ExtensionDataXmlMetaData.Create));
            emap.Add(new ExtensionMap.Item(ExtensionDataAuth.ID, ExtensionDataAuth.Create));
            emap.Add(new ExtensionMap.Item(ExtensionDataAlts.ID, ExtensionDataAlts.Create));
            emap.Add(new ExtensionMap.Item(ExtensionDataPath.ID, ExtensionDataPath.Create));
            emap.Add(new ExtensionMap.Item(ExtensionDataHostName.ID, ExtensionDataHostName.Create));
            emap.Add(new ExtensionMap.Item(ExtensionDataFriendlyMachineName.ID, ExtensionDataFriendlyMachineName.Create));
            emap.Add(new ExtensionMap.Item(ExtensionDataMediaType.ID, ExtensionDataMediaType.Create));
        }

        protected bool Error = false;

        private bool ED_pCreated = false;
        private IExtensionData ED_p = null;
        /// <summary>
        /// Built on first access from the raw data through emap. The created flag is set even when
        /// creation throws, so a failure is published once and later reads return null without
        /// retrying.
        /// </summary>
        public virtual IExtensionData ED
        {
            get
            {
                if (!ED_pCreated)
                {
                    try
                    {
                        this.ED_p = ExtensionBase.emap.Create(this.ID, DataAsByte());
                    }
                    catch (Exception e)
                    {
                        ExceptionManager.Publish(new PacketExtensionsException("Problem creating extension = " + this.ID.ToString(), e));
                    }
                    ED_pCreated = true;
                }
                return ED_p;
            }
        }

        protected CalleLix.ZALDETOR.Ternary DataIsText_p = CalleLix.ZALDETOR.Ternary.Unknown;

        /// <summary>
        /// Cached tri-state: the data counts as text unless some byte is 0 or above 127. Empty data
        /// counts as text because the loop never runs.
        /// </summary>
        public bool DataIsText
        {
            get
            {
                if (Ternary.Unknown == this.DataIsText_p)
                {
                    Ternary tmp = Ternary.Yes;
                    BufferOffset bo = DataAsByte();
                    for (int i = 0; i < bo.size; i++)
                    {
                        byte b = bo.GetByte(i);
                        if ((b == 0) || (b > 127))
                        {
                            tmp = Ternary.No;
                            break;
                        }
                    }
                    this.DataIsText_p = tmp;
                }
                return (Ternary.Yes == this.DataIsText_p);
            }
        }
    }
}
