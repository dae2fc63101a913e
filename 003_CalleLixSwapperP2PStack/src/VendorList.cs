using System;
using System.Collections;
using System.IO;
using System.Text;

namespace CalleLix.Swapper.P2PStack
{
	/// <summary>
	/// One Gnutella vendor: the four-letter code of query hit trailers and vendor messages, and the
	/// name its User-Agent starts with.
	/// </summary>
	public class Vendor
	{
		public readonly string Code;
		public readonly string Name;
		/// <summary>
		/// Query hits carrying this code are thrown away.
		/// </summary>
		public readonly bool DropQueryHits;
		/// <summary>
		/// Connections and uploads to agents whose User-Agent starts with Name are refused.
		/// </summary>
		public readonly bool Banned;

		public Vendor(string code, string name, bool dropQueryHits, bool banned)
		{
			this.Code = code;
			this.Name = name;
			this.DropQueryHits = dropQueryHits;
			this.Banned = banned;
		}
	}

	/// <summary>
	/// The known vendors, read from the embedded VendorList.txt. Each line is
	/// CODE TAB NAME [TAB FLAGS], FLAGS being "drophits" and/or "banned" separated by commas;
	/// blank lines and lines starting with '#' are skipped. Codes are looked up ignoring case.
	/// </summary>
	public class VendorList
	{
		private const string ResourceName = Core.DefaultNamespace + ".VendorList.txt";

		private readonly Hashtable vendorsByCode = new Hashtable(StringComparer.OrdinalIgnoreCase);

		public VendorList()
		{
		}

		/// <summary>
		/// Replaces the list with the embedded one. Without the resource the list stays empty.
		/// </summary>
		public void Load()
		{
			Hashtable ht = new Hashtable(StringComparer.OrdinalIgnoreCase);
			using (Stream s = typeof(VendorList).Assembly.GetManifestResourceStream(ResourceName))
			{
				if (s != null)
				{
					using (StreamReader sr = new StreamReader(s, Encoding.UTF8))
					{
						string line;
						while ((line = sr.ReadLine()) != null)
						{
							line = line.Trim();
							if (line.Length == 0 || line[0] == '#') continue;
							string[] parts = line.Split('\t');
							if (parts.Length < 2 || parts[0].Trim().Length == 0) continue;
							string flags = parts.Length > 2 ? "," + parts[2].Replace(" ", "").ToLowerInvariant() + "," : "";
							Vendor v = new Vendor(parts[0].Trim(), parts[1].Trim(), flags.IndexOf(",drophits,") >= 0, flags.IndexOf(",banned,") >= 0);
							ht[v.Code] = v;
						}
					}
				}
			}
			lock (vendorsByCode)
			{
				vendorsByCode.Clear();
				foreach (DictionaryEntry de in ht)
				{
					vendorsByCode[de.Key] = de.Value;
				}
			}
		}

		/// <summary>
		/// Never null: an unknown code gives a vendor of that code with no name and no flags.
		/// </summary>
		public Vendor FindByCode(string code)
		{
			Vendor v = null;
			if (code != null)
			{
				lock (vendorsByCode)
				{
					v = (Vendor)vendorsByCode[code];
				}
			}
			return v != null ? v : new Vendor(code, null, false, false);
		}

		/// <summary>
		/// The vendor's name, or null for an unknown code.
		/// </summary>
		public string UserAgentFromVendorCode(string code)
		{
			return FindByCode(code).Name;
		}

		/// <summary>
		/// True when the agent starts with the name of a vendor flagged banned.
		/// </summary>
		public bool IsBanned(string userAgent)
		{
			if (userAgent == null || userAgent.Length == 0) return false;
			lock (vendorsByCode)
			{
				foreach (Vendor v in vendorsByCode.Values)
				{
					if (v.Banned && v.Name != null && v.Name.Length > 0 && userAgent.StartsWith(v.Name, StringComparison.OrdinalIgnoreCase))
					{
						return true;
					}
				}
			}
			return false;
		}
	}

	/// <summary>
	/// Vendor codes are four ASCII bytes in packets.
	/// </summary>
	public sealed class VendorCodeStuff
	{
		public const int Length = 4;

		private VendorCodeStuff()
		{
		}

		public static string Read(byte[] buffer, int offset)
		{
			return Encoding.ASCII.GetString(buffer, offset, Length);
		}

		/// <summary>
		/// A code shorter than four characters is padded with spaces; a longer one is cut.
		/// </summary>
		public static void Write(string code, byte[] buffer, int offset)
		{
			if (code == null) code = "";
			for (int i = 0; i < Length; i++)
			{
				buffer[offset + i] = i < code.Length ? (byte)code[i] : (byte)' ';
			}
		}
	}
}
