/*
 * Persists download transfers to XML and rebuilds them. Serialize writes a Transfers element
 * holding one Transfer element per transfer, with its urns, download mesh and typed custom fields;
 * for downloads not yet approved it adds save options and the hit list with per-hit spans.
 * DeserializeTransfers walks a Transfers element and calls DeserializeTransfer for each Transfer
 * child, publishing and skipping any that fail so the rest still load. DeserializeTransfer
 * dispatches child elements by name, but some cases use values set by earlier ones, so the order
 * Serialize writes (State, then Size, then Path, then LFID_ID) matters. Urns and mesh entries are
 * gathered in per-thread scratch lists that are reset after each call.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Specialized;
using System.Xml;


using Microsoft.ApplicationBlocks.ExceptionManagement;

using CalleLix.ZALDETOR;
using CalleLix.Swapper.P2PStack.Interfaces;

namespace CalleLix.Swapper.P2PStack.TransferStuff
{
    /// <summary>
    /// Holds only static members; the private constructor keeps it from being instantiated.
    /// </summary>
    sealed class TransferDatastore
    {
        /// <summary>
        /// Per-thread scratch list of urn strings collected while one Transfer element is read;
        /// ThreadStatic gives each thread its own copy, so reads running on different threads do
        /// not mix their urns.
        /// </summary>
        [ThreadStatic] static System.Collections.Specialized.StringCollection UrnList;
        /// <summary>
        /// Per-thread list of Mesh entries gathered for the transfer being read; when non-empty it
        /// is handed to that transfer and this field is reset to null.
        /// </summary>
        [ThreadStatic] static ArrayList MeshList;

        TransferDatastore()
        {
        }

        /// <summary>
        /// Wraps all transfers in one Transfers element; an empty array gives an empty Transfers
        /// element, and a null entry makes the single-transfer overload throw ArgumentNullException
        /// partway through the output.
        /// </summary>
        public static void Serialize(XmlWriter x, Transfer[] transfers)
        {
            if (x == null) throw new ArgumentNullException("x");
            x.WriteStartElement("Transfers");
            foreach (Transfer t in transfers)
            {
                Serialize(x, t);
            }
            x.WriteEndElement();
        }

        /// <summary>
        /// Writes one Transfer element. State and Size are written before Path, and Path before
        /// LFID_ID, because DeserializeTransfer's Path and LFID_ID cases use those earlier values.
        /// </summary>
        public static void Serialize(XmlWriter x, Transfer transfer)
        {
            if (x == null) throw new ArgumentNullException("x");
            if (transfer == null) throw new ArgumentNullException("transfer");
            x.WriteStartElement("Transfer");
            x.WriteElementString("State", transfer.State.ToString());
            x.WriteElementString("Name", transfer.Name);
            x.WriteElementString("Size", transfer.Size.ToString());
            // Tag is left out when it has no data and ShareAffinity when it is Automatic, the
            // value passed as the default when reading it back.
            if (Stuff.StringHasData(transfer.SimpleTag)) x.WriteElementString("Tag", transfer.SimpleTag);
            if (transfer.ShareAffinity != AlwaysNeverAutomatic.Automatic) x.WriteElementString("ShareAffinity", string.Format("{0}", transfer.ShareAffinity));
            x.WriteElementString("Path", transfer.FullName);
            // The local file ID is stored so DeserializeTransfer can compare it with the ID of the
            // file it finds again at Path.
            x.WriteElementString("LFID_ID", XmlConvert.ToString(transfer.lfid.ID));
            x.WriteStartElement("Urns");
            foreach (string u in transfer.Urns) x.WriteElementString("U", u);
            // A full end tag is written even with no urns, because the Urns reading loop waits for
            // an explicit Urns end element; after a self-closing Urns none would come and that
            // loop would read on past the transfer.
            x.WriteFullEndElement();
            // Mesh entries become M elements with the uri in u, the time in d, and b="1" only for
            // bad entries; the element is omitted when the list is null or empty, so it never
            // needs a full end tag.
            if (transfer.DownloadMeshList!=null && transfer.DownloadMeshList.Count>0)
            {
                x.WriteStartElement("DownloadMesh");
                foreach (Mesh m in transfer.DownloadMeshList)
                {
                    x.WriteStartElement("M");
                    x.WriteAttributeString("u", m.uri);
                    x.WriteAttributeString("d", XmlConvert.ToString(m.dt));
                    if (m.Bad) x.WriteAttributeString("b", "1");
                    x.WriteEndElement();
                }
                x.WriteEndElement();
            }
            x.WriteStartElement("Fields");
            object oValue;
            string stringXmlValue;
            Type type;
            foreach (string fieldName in transfer.FieldNames)
            {
                if (transfer.ShouldSerializeField(fieldName))
                {
                    transfer.FieldGet(fieldName, out oValue);
                    // Types are matched exactly, so a short or a double, for example, matches none
                    // of the branches below.
                    type = oValue.GetType();
                    if(type == typeof(string))
                    {
                        x.WriteStartElement("S");
                        stringXmlValue = (string)oValue;
                    }
                    else if (type == typeof(int))
                    {
                        x.WriteStartElement("I");
                        stringXmlValue = XmlConvert.ToString((int)oValue);
                    }
                    else if (type == typeof(DateTime))
                    {
                        x.WriteStartElement("D");
                        stringXmlValue = XmlConvert.ToString((DateTime)oValue);
                    }
                    else if (type == typeof(bool))
                    {
                        x.WriteStartElement("B");
                        stringXmlValue = XmlConvert.ToString((bool)oValue);
                    }
                    else if(type == typeof(long))
                    {
                        x.WriteStartElement("L");
                        stringXmlValue = XmlConvert.ToString((long)oValue);
                    }
                    else if (oValue is Enum)
                    {
                        x.WriteStartElement("E");
                        x.WriteAttributeString("t", type.Name);
                        stringXmlValue = oValue.ToString();
                    }
                    else
                    {
                        // Values of other types are skipped; a start element is only opened inside
                        // a matching branch, so continuing here leaves no element half written.
                        continue;
                    }
                    x.WriteAttributeString("n", fieldName);
                    x.WriteString(stringXmlValue);
                    x.WriteEndElement();
                }
            }
            // Full end tag for the same reason as Urns: the Fields reading loop needs an explicit
            // Fields end element.
            x.WriteFullEndElement();
            // Save options and the hit list are kept only for downloads still awaiting approval;
            // in every other state none of them is written.
            if (transfer.State == FileSourceState.DownloadNotApproved)
            {
                if(transfer.DownloadAttributes!=DownloadAttributes.None) x.WriteElementString("DownloadAttributes", transfer.DownloadAttributes.ToString());
                if (transfer.saveLocation != Transfer.SaveLocation.Default) x.WriteElementString("SaveLocation", transfer.saveLocation.ToString());
                if (Stuff.StringHasData(transfer.SaveLocationSpecific)) x.WriteElementString("SaveLocationSpecific", transfer.SaveLocationSpecific);
                if (transfer.Priority != 0) x.WriteElementString("Priority", transfer.Priority.ToString());
                // Hits is always written in this state, closed with a full end tag so the Hits
                // reading loop finds its end even when there are no hits.
                x.WriteStartElement("Hits");
                if (transfer.HitList != null && transfer.HitList.Count > 0)
                {
                    foreach (Hit h in transfer.Hits)
                    {
                        x.WriteStartElement("Hit");
                        x.WriteElementString("State", h.state.ToString());
                        x.WriteElementString("Name", h.Name);
                        x.WriteElementString("Size", h.Size.ToString());
                        x.WriteElementString("U", h.uri_s);
                        x.WriteElementString("DD", XmlConvert.ToString(h.dtDiscovered));
                        x.WriteElementString("A", h.Attempts.ToString());
                        if (h.Error) x.WriteElementString("ERR", h.ErrorMessage);
                        if (h.FileIndex != 0 && h.FileIndex != -1) x.WriteElementString("FI", h.FileIndex.ToString());    //Don't write out MiscMiscBADVALUE or 0
                        if (Stuff.StringHasData(h.VendorCode)) x.WriteElementString("VC", h.VendorCode);
                        if (Stuff.StringHasData(h.Server)) x.WriteElementString("SRV", h.Server);
                        // Push is written only when true; when it is absent, reading leaves the
                        // Hit's own value in place.
                        if (h.Push) x.WriteElementString("Push", XmlConvert.ToString(h.Push));
                        if(Stuff.ArrayHasData(h.ServentID))
                        {
                            // The servent ID bytes are stored as Base16 text and turned back into
                            // bytes by Base16.Decode when read.
                            x.WriteElementString("SID", Base16.Encode(h.ServentID));
                        }
                        // Spans are kept only for hits in the Valid state.
                        if (h.state == Hit.State.Valid)
                        {
                            if (h.SpanList != null && h.SpanList.Count > 0)
                            {
                                Span span;
                                x.WriteStartElement("Spans");
                                for(int c=h.SpanList.Count, i=0; i<c; i++)
                                {
                                    span = (Span)h.SpanList[i];
                                    // A span with no bytes processed is dropped unless it is the
                                    // last, so a written Spans element is never empty. Example:
                                    // three spans with 100, 0 and 0 bytes processed write the
                                    // first (i=0) and the last (i=2), skipping i=1.
                                    if (span.bytesProcessed != 0 || i >= c - 1)
                                    {
                                        x.WriteStartElement("Span");
                                        x.WriteElementString("Start", XmlConvert.ToString(span.dtStart));
                                        x.WriteElementString("Stop", XmlConvert.ToString(span.dtStop));
                                        x.WriteElementString("BStart", span.offsetRemoteStart.ToString());
                                        x.WriteElementString("BProc", span.bytesProcessed.ToString());
                                        x.WriteElementString("BDes", span.bytesDesired.ToString());
                                        // CRC32 and the other optional span values are written
                                        // only when set; for any absent element, reading leaves
                                        // the new Span's own value in place.
                                        if (span.CRC32 != 0) x.WriteElementString("CRC32", span.CRC32.ToString());
                                        x.WriteElementString("sc", span.StatusCode.ToString());
                                        if (Stuff.StringHasData(span.StatusDescription)) x.WriteElementString("sd", span.StatusDescription);
                                        if (span.hashValidationState != Span.HashValidationState.Undone) x.WriteElementString("hvs", span.hashValidationState.ToString());
                                        if (Stuff.StringHasData(span.ProtocolVersion)) x.WriteElementString("pv", span.ProtocolVersion);
                                        // Request and response headers travel as single strings
                                        // through properties kept for serialization only.
                                        string t = span.HeadersIncomingAsString_FORSERIALIZATIONONLY;
                                        if(Stuff.StringHasData(t)) x.WriteElementString("hi", t);
                                        t = span.HeadersOutgoingAsString_FORSERIALIZATIONONLY;
                                        if (Stuff.StringHasData(t)) x.WriteElementString("ho", t);
                                        x.WriteEndElement();
                                    }
                                }
                                x.WriteEndElement();
                            }
                        }
                        x.WriteEndElement();
                    }
                }
                x.WriteFullEndElement();
            }
            x.WriteEndElement();
        }

        /// <summary>
        /// Returns the transfers in a Transfers element at the reader's current content; if that
        /// content is not a Transfers element, an empty array is returned and the reader is not
        /// moved past it.
        /// </summary>
        public static Transfer[] DeserializeTransfers(XmlReader x)
        {
            if (x == null) throw new ArgumentNullException("x");
            ArrayList al = new ArrayList();
            x.MoveToContent();
            if (x.NodeType == XmlNodeType.Element && x.LocalName == "Transfers")
            {
                // A self-closing Transfers has no end tag, so it is skipped whole instead of
                // entered; the ReadEndElement below would fail on it.
                if (x.IsEmptyElement)
                {
                    x.Skip(); //empty
                }
                else
                {
                    x.ReadStartElement();
                    x.MoveToContent();
                    // Runs until the Transfers end tag; children other than Transfer are stepped
                    // over by the Read at the bottom of the loop.
                    while(x.NodeType!=XmlNodeType.EndElement)
                    {
                        if (x.NodeType == XmlNodeType.Element && x.LocalName == "Transfer")
                        {
                            try
                            {
                                // On success the reader stands on this Transfer's end tag, and the
                                // Read below steps past it.
                                Transfer t = DeserializeTransfer(x);
                                al.Add(t);
                            }
                            catch (Exception x_TELLME)
                            {
                                ExceptionManager.Publish(x_TELLME);
                                // After a failure the reader is moved forward to the end tag of
                                // the Transfer being read, so the loop resumes at the next sibling
                                // and one bad transfer does not stop the rest from loading.
                                while (x.LocalName != "Transfer" || x.NodeType != XmlNodeType.EndElement)
                                {
                                    if (!x.Read()) break;
                                }
                            }
                        }
                        if (!x.Read()) break;
                    }
                    // Consumes the closing Transfers tag.
                    x.ReadEndElement();
                }
            }
            return (Transfer[])al.ToArray(typeof(Transfer));
        }

        /// <summary>
        /// Reads one Transfer element, with the reader on its start tag, and leaves the reader on
        /// its end tag. Child elements are handled by name and unknown ones are stepped over; any
        /// exception is published and rethrown.
        /// </summary>
        public static Transfer DeserializeTransfer(XmlReader x)
        {
            if (x == null) throw new ArgumentNullException("x");
            // A ThreadStatic field starts as null on each thread, so every thread creates its own
            // lists on first use here.
            if (UrnList == null) UrnList = new StringCollection();
            if (MeshList == null) MeshList = new ArrayList();
            try
            {
                Transfer t = new Transfer();
                x.ReadStartElement();
                x.MoveToContent();
                // Each case leaves the reader on the end tag of the element it handled (ReadString
                // stops there), and the Read at the bottom moves on; the loop ends at the Transfer
                // end tag or when input runs out.
                while(x.NodeType!=XmlNodeType.EndElement || x.Name!="Transfer")
                {
                    if(x.NodeType == XmlNodeType.Element)
                    {
                        switch (x.Name)
                        {
                            case "Name":
                                t.Name = x.ReadString();
                                break;
                            case "Size":
                                // XmlConvert throws on malformed text here and in the other
                                // XmlConvert cases; the exception fails this whole transfer, which
                                // DeserializeTransfers then publishes and skips.
                                t.Size = XmlConvert.ToInt64(x.ReadString());
                                break;
                            case "State":
                                // State comes first in the written order, so it is already set
                                // when LFID_ID is checked below; FileNotFound is passed to
                                // ParseEnum as the default.
                                t.State = (FileSourceState)Stuff.ParseEnum(typeof(FileSourceState), x.ReadString(),true, FileSourceState.FileNotFound);
                                break;
                            case "ShareAffinity":
                                t.ShareAffinity = (AlwaysNeverAutomatic)Stuff.ParseEnum(typeof(AlwaysNeverAutomatic), x.ReadString(), true, AlwaysNeverAutomatic.Automatic);
                                break;
                            case "Path":
                                t.lfid = new LocalFileID(x.ReadString());
                                // Size is replaced by the length of the local file, overriding a
                                // Size element read earlier, unless that size is unknown (-1): the
                                // partial file then holds only what arrived so far.
                                if (-1 != t.Size) t.Size = t.lfid.Length;
                                break;
                            case "LFID_ID":
                                long lngLfid_ID = Stuff.ParseInt64(x.ReadString(),0);
                                // If the file found again at Path has a different ID from the one
                                // saved, the transfer's link to it is dropped, except for
                                // downloads awaiting approval, which keep it. This needs Path to
                                // have been read first so that t.lfid refers to that file.
                                if (t.lfid.ID != lngLfid_ID)
                                {
                                    if (t.State != FileSourceState.DownloadNotApproved)
                                    {
                                        t.lfid = LocalFileID.Vs.lfidEmpty;
                                    }
                                }
                                break;
                            case "DownloadMesh":
                                x.ReadStartElement();
                                x.MoveToContent();
                                // Reads M entries until the DownloadMesh end tag; each entry's
                                // attributes give the uri and the time, and the mere presence of
                                // b, whatever its value, marks the entry bad.
                                while(x.NodeType!=XmlNodeType.EndElement || x.Name!="DownloadMesh")
                                {
                                    if(x.NodeType==XmlNodeType.Element && x.Name=="M")
                                    {
                                        x.MoveToAttribute("u");
                                        string u = x.Value;
                                        x.MoveToAttribute("d");
                                        DateTime d = XmlConvert.ToDateTime(x.Value);
                                        Mesh m = new Mesh(u, d);
                                        m.Bad = x.MoveToAttribute("b");
                                        // Entries go to the per-thread MeshList and are attached
                                        // to the transfer only after the whole Transfer element
                                        // has been read.
                                        MeshList.Add(m);
                                    }
                                    if (!x.Read()) break;
                                }
                                break;
                            case "Urns":
                                x.ReadStartElement();
                                x.MoveToContent();
                                while(x.NodeType!=XmlNodeType.EndElement || x.Name!="Urns")
                                {
                                    if(x.NodeType==XmlNodeType.Element && x.Name=="U")
                                    {
                                        // Urns are collected here and set on t.Urns once the
                                        // Transfer element ends.
                                        UrnList.Add(x.ReadString());
                                    }
                                    if (!x.Read()) break;
                                }
                                break;
                            case "Tag":
                                t.SimpleTag = x.ReadString();
                                break;
                            case "DownloadAttributes":
                                t.DownloadAttributes = (DownloadAttributes)Stuff.ParseEnum(typeof(DownloadAttributes), x.ReadString(), true, CalleLix.Swapper.P2PStack.Interfaces.DownloadAttributes.None);
                                break;
                            case "SaveLocation":
                                t.saveLocation = (Transfer.SaveLocation)Stuff.ParseEnum(typeof(Transfer.SaveLocation), x.ReadString(), true, Transfer.SaveLocation.Default);
                                break;
                            case "SaveLocationSpecific":
                                t.SaveLocationSpecific = x.ReadString();
                                break;
                            case "Priority":
                                t.Priority = XmlConvert.ToInt32(x.ReadString());
                                break;
                            case "Hits":
                                x.ReadStartElement();
                                x.MoveToContent();
                                while(x.NodeType!=XmlNodeType.EndElement || x.Name!="Hits")
                                {
                                    if(x.NodeType==XmlNodeType.Element && x.Name=="Hit")
                                    {
                                        // HitList is created only when at least one Hit element is
                                        // present, and hits keep their document order.
                                        x.ReadStartElement();
                                        x.MoveToContent();
                                        Hit h = new Hit();
                                        if (t.HitList == null) t.HitList = new ArrayList();
                                        t.HitList.Add(h);
                                        while (x.NodeType != XmlNodeType.EndElement || x.Name != "Hit")
                                        {
                                            if (x.NodeType == XmlNodeType.Element)
                                            {
                                                switch (x.Name)
                                                {
                                                    case "Name":
                                                        h.Name = x.ReadString();
                                                        break;
                                                    case "Size":
                                                        h.Size = XmlConvert.ToInt64(x.ReadString());
                                                        break;
                                                    case "FI":
                                                        h.FileIndex = XmlConvert.ToInt32(x.ReadString());
                                                        break;
                                                    case "VC":
                                                        h.VendorCode = x.ReadString();
                                                        break;
                                                    case "SRV":
                                                        h.Server = x.ReadString();
                                                        break;
                                                    case "State":
                                                        h.state = (Hit.State)Stuff.ParseEnum(typeof(Hit.State), x.ReadString(),true, Hit.State.Valid);
                                                        break;
                                                    case "Push":
                                                        h.Push = XmlConvert.ToBoolean(x.ReadString());
                                                        break;
                                                    case "SID":
                                                        h.ServentID = Base16.Decode(x.ReadString());
                                                        break;
                                                    case "A":
                                                        // Attempts is restored through a setter reserved for
                                                        // serialization, with 0 passed to ParseInt32 as the
                                                        // default.
                                                        h.Attempts_FORSERIALIZATION_ONLY = Stuff.ParseInt32(x.ReadString(), 0);
                                                        break;
                                                    case "ERR":
                                                        h.ErrorMessage = x.ReadString();
                                                        break;
                                                    case "U":
                                                        h.uri_s = x.ReadString();
                                                        break;
                                                    case "DD":
                                                        h.dtDiscovered = XmlConvert.ToDateTime(x.ReadString());
                                                        break;
                                                    case "Spans":
                                                        x.ReadStartElement();
                                                        x.MoveToContent();
                                                        while(x.NodeType!=XmlNodeType.EndElement || x.Name!="Spans")
                                                        {
                                                            if(x.NodeType==XmlNodeType.Element && x.Name=="Span")
                                                            {
                                                                x.ReadStartElement();
                                                                x.MoveToContent();
                                                                Span s = new Span();
                                                                // Spans are appended in document order, the order in
                                                                // which they were written.
                                                                h.SpanList.Add(s);
                                                                while(x.NodeType!=XmlNodeType.EndElement || x.Name!="Span")
                                                                {
                                                                    if (x.NodeType == XmlNodeType.Element)
                                                                    {
                                                                        // The text is read before the switch: ReadString
                                                                        // leaves the reader on this element's end tag, whose
                                                                        // Name is the same as the start tag's, so switching
                                                                        // on x.Name still picks the right case.
                                                                        string v = x.ReadString();
                                                                        switch (x.Name)
                                                                        {
                                                                            case "Start":
                                                                                s.dtStart = XmlConvert.ToDateTime(v);
                                                                                break;
                                                                            case "Stop":
                                                                                s.dtStop = XmlConvert.ToDateTime(v);
                                                                                break;
                                                                            case "BStart":
                                                                                s.offsetRemoteStart = XmlConvert.ToInt64(v);
                                                                                break;
                                                                            case "BProc":
                                                                                s.bytesProcessed = XmlConvert.ToInt64(v);
                                                                                break;
                                                                            case "CRC32":
                                                                                s.CRC32 = XmlConvert.ToInt64(v);
                                                                                break;
                                                                            case "BDes":
                                                                                s.bytesDesired = XmlConvert.ToInt64(v);
                                                                                break;
                                                                            case "sc":
                                                                                s.StatusCode = XmlConvert.ToInt32(v);
                                                                                break;
                                                                            case "sd":
                                                                                s.StatusDescription = v;
                                                                                break;
                                                                            case "hvs":
                                                                                s.hashValidationState = (Span.HashValidationState)Stuff.ParseEnum(typeof(Span.HashValidationState), v, true, Span.HashValidationState.Undone);
                                                                                break;
                                                                            case "pv":
                                                                                s.ProtocolVersion = v;
                                                                                break;
                                                                            case "hi":
                                                                                s.HeadersIncomingAsString_FORSERIALIZATIONONLY = v;
                                                                                break;
                                                                            case "ho":
                                                                                s.HeadersOutgoingAsString_FORSERIALIZATIONONLY = v;
                                                                                break;
                                                                        }
                                                                    }
                                                                    if (!x.Read()) break;
                                                                }
                                                            }
                                                            if (!x.Read()) break;
                                                        }
                                                        break;
                                                }
                                            }
                                            if (!x.Read()) break;
                                        }
                                    }
                                    if (!x.Read()) break;
                                }
                                break;
                            case "Fields":
                                x.ReadStartElement();
                                x.MoveToContent();
                                string xName;
                                string xValue;
                                while(x.NodeType!=XmlNodeType.EndElement || x.Name!="Fields")
                                {
                                    if(x.NodeType==XmlNodeType.Element)
                                    {
                                        // The field name comes from attribute n; MoveToElement
                                        // brings the reader back from the attribute to the element
                                        // so ReadString can read its text.
                                        x.MoveToAttribute("n");
                                        xName = x.Value;
                                        x.MoveToElement();
                                        xValue = x.ReadString();
                                        // After ReadString x.Name is the end tag's name, which
                                        // equals the start tag's, so it still tells which value
                                        // type to parse.
                                        switch (x.Name)
                                        {
                                            case "S":
                                                t.FieldSet(xName, xValue);
                                                break;
                                            case "I":
                                                t.FieldSet(xName, XmlConvert.ToInt32(xValue));
                                                break;
                                            case "D":
                                                t.FieldSet(xName, XmlConvert.ToDateTime(xValue));
                                                break;
                                            case "B":
                                                t.FieldSet(xName, XmlConvert.ToBoolean(xValue));
                                                break;
                                            case "L":
                                                t.FieldSet(xName, XmlConvert.ToInt64(xValue));
                                                break;
                                        }
                                    }
                                    if (!x.Read()) break;
                                }
                                break;
                        }
                    }
                    if (!x.Read()) break;
                }
                // UrnList is cleared in the finally block whether or not reading succeeds, so urns
                // never carry into the next transfer read on this thread.
                t.Urns = Stuff.StringCollectionToStringArray(UrnList);
                if (MeshList.Count > 0)
                {
                    // The list itself is handed to the transfer and the field is nulled, so the
                    // finally block's Clear does not empty it and the next call on this thread
                    // makes a fresh list; with no entries DownloadMeshList is left unset.
                    t.DownloadMeshList = MeshList;
                    MeshList = null;
                }
                return t;
            }
            catch (Exception x_TELLME)
            {
                // The failure is published here and then rethrown to the caller.
                ExceptionManager.Publish(x_TELLME);
                throw;
            }
            finally
            {
                if(MeshList!=null) MeshList.Clear();
                UrnList.Clear();
            }
        }
    }
}
