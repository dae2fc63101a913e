using System.Collections;

using CalleLix.ZALDETOR;

namespace CalleLix.Swapper.P2PStack.VendorMessages
{
	/// <summary>
	/// Messages Supported: a 2-byte count, then one 8-byte entry per vendor message the sender
	/// understands (4-byte vendor code, 2-byte selector, 2-byte version).
	/// </summary>
	public class Supported : VendorMessage
	{
		public static readonly VendorMessage.Identification Id = new VendorMessage.Identification("BEAR", 0, 1);

		protected sealed class Offsets2
		{
			public const int Count = 8;
			public const int Entries = 10;
			public const int EntryLength = 8;
			private Offsets2() { }
		}

		public static VendorMessage CreateProc(DescriptorHeader dh, byte[] bRaw)
		{
			return new Supported(bRaw);
		}

		Supported(byte[] bRaw) : base(bRaw)
		{
		}

		/// <summary>
		/// Lists every message registered with AddCreationProc, the ones this node parses. An
		/// identification without a vendor code is left out.
		/// </summary>
		public Supported() : base(Id, -1)
		{
			ArrayList ids = new ArrayList();
			lock (CreationProcs.SyncRoot)
			{
				foreach (VendorMessage.Identification id in CreationProcs.Keys)
				{
					if (Stuff.StringHasData(id.VendorCode))
					{
						ids.Add(id);
					}
				}
			}
			ConstructBuffer(Offsets2.Entries - VendorMessage.SpecLengthMin + Offsets2.EntryLength * ids.Count);
			Raw.WriteUInt16ToBuf(bRaw, Offsets2.Count, (ushort)ids.Count);
			for (int i = 0; i < ids.Count; i++)
			{
				((VendorMessage.Identification)ids[i]).Write(bRaw, Offsets2.Entries + Offsets2.EntryLength * i);
			}
		}

		private int Count
		{
			get { return Raw.ReadUInt16FromBuf(bRaw, Offsets2.Count); }
		}

		private VendorMessage.Identification Entry(int i)
		{
			return VendorMessage.Identification.Create(bRaw, Offsets2.Entries + Offsets2.EntryLength * i);
		}

		/// <summary>
		/// True when the sender lists the same vendor code and selector with a version at least
		/// that of id.
		/// </summary>
		public bool IsSupported(VendorMessage.Identification id)
		{
			for (int i = 0; i < Count; i++)
			{
				VendorMessage.Identification e = Entry(i);
				if (e.VendorCode == id.VendorCode && e.Selector == id.Selector && e.Version >= id.Version)
				{
					return true;
				}
			}
			return false;
		}

		protected override bool Validate2()
		{
			return base.Validate2() && bRaw.Length >= Offsets2.Entries && bRaw.Length >= Offsets2.Entries + Offsets2.EntryLength * Count;
		}

		public override void PersistAttributeValuePairs(System.Xml.XmlTextWriter w)
		{
			base.PersistAttributeValuePairs(w);
			w.WriteAttributeString("Count", Count.ToString());
		}

		public override void PersistChildNodes(System.Xml.XmlTextWriter w)
		{
			for (int i = 0; i < Count; i++)
			{
				VendorMessage.Identification e = Entry(i);
				w.WriteStartElement("Message");
				w.WriteAttributeString("VendorCode", e.VendorCode);
				w.WriteAttributeString("Selector", e.Selector.ToString());
				w.WriteAttributeString("Version", e.Version.ToString());
				w.WriteEndElement();
			}
		}
	}
}
