/*
 * Identifies a file by its path, creation and last-write times, and length, so a stored snapshot
 * can be checked against the disk again. Setting any field clears the cached ID hash, and Equals
 * compares on the same terms the hash uses.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Text;
using System.Windows.Forms;

namespace CalleLix.ZALDETOR
{
	public class LocalFileID
	{
		#region Statics
		public sealed class Vs
		{
			private Vs() { }
			public static readonly LocalFileID lfidEmpty = new LocalFileID();
		}
		#endregion

		private string Name_p=null;
		private string FullName_p;
		private DateTime CreationTime_p;
		private DateTime LastModified_p;
		private long Length_p;
		private long ID_p;

		/// <summary>
		/// Derived from FullName, so it is not serialized. It is cached until FullName is set
		/// again.
		/// </summary>
		[XmlIgnore]
		public string Name
		{
			get
			{
				if (Name_p == null)
				{
					Name_p = System.IO.Path.GetFileName(FullName);
				}
				return Name_p;
			}
		}

		public string FullName
		{
			[System.Diagnostics.DebuggerStepThrough()]
			get { return FullName_p; }
			set 
            { 
                FullName_p = value;
                Name_p = null;
                ID_p=0;
            }
		}

		public DateTime CreationTime
		{
			[System.Diagnostics.DebuggerStepThrough()]
			get { return CreationTime_p; }
			set { CreationTime_p = value; ID_p=0; }
		}

		public DateTime LastModified
		{
			[System.Diagnostics.DebuggerStepThrough()]
			get { return LastModified_p; }
			set { LastModified_p = value; ID_p=0; }
		}

		public long Length
		{
			[System.Diagnostics.DebuggerStepThrough()]
			get { return Length_p; }
			set { Length_p = value; ID_p=0; }
		}


		public LocalFileID()
		{
		}

		/// <summary>
		/// FileInfo.Length throws FileNotFoundException for a missing path.
		/// </summary>
		public LocalFileID(string path)
		{
			System.IO.FileInfo info= new System.IO.FileInfo(path);
			this.FullName=path;
			this.CreationTime = info.CreationTime;
			this.LastModified = info.LastWriteTime;
			this.Length = info.Length;
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("<LocalFileID");
			sb.AppendFormat(" FullName=\"{0}\"", FullName);
			sb.AppendFormat(" CreationTime=\"{0}\"", CreationTime);
			sb.AppendFormat(" LastModified=\"{0}\"", LastModified);
			sb.AppendFormat(" Length=\"{0}\"", Length);
			sb.AppendFormat(" GetHashCode=\"{0}\"", GetHashCode());
			sb.Append("/>");
			return sb.ToString();
		}

		#region Hashcode/Equals support
		public long ID
		{
			get
			{
				// Zero means not yet computed. Times count in whole seconds and the name is
				// lowercased, as in Equals. Overflow wraps in the default unchecked context.
				if (0 == ID_p)
				{
					long id = 0;
					id = id*131 + LastModified.Ticks/TimeSpan.TicksPerSecond;
					if (FullName != null)
					{
						string f = FullName.ToLower();

						for (int i = f.Length-1; i >=0; i--)
						{
							id = id*131 + f[i];
						}
					}
					id = id*131 + CreationTime.Ticks/TimeSpan.TicksPerSecond;
					id = id*131 + Length;
					// A computed 0 is stored as 1. For example, an empty name, both times at tick
					// 0 and Length 0 give 0, which would otherwise be recomputed on every call.
					ID_p = (0 == id) ? 1 : id;
				}
				return ID_p;
			}
		}

		public override int GetHashCode()
		{
			return ID.GetHashCode();
		}

		public override bool Equals(object o)
		{
			if ((o != null) && (o is LocalFileID))
			{
				LocalFileID lfid = (LocalFileID)o;
				return
					((lfid.ID == this.ID) && 
					(lfid.Length == this.Length) && 
					(0 == string.Compare(lfid.FullName, this.FullName, true)) && 
					(lfid.CreationTime.Ticks/TimeSpan.TicksPerSecond == this.CreationTime.Ticks/TimeSpan.TicksPerSecond) && 
					(lfid.LastModified.Ticks/TimeSpan.TicksPerSecond == this.LastModified.Ticks/TimeSpan.TicksPerSecond));
			}
			return false;
		}
		/// <summary>
		/// Reads the file again and compares. A null argument uses the stored FullName.
		/// </summary>
		public bool Validate(string FullName)
		{
			if (FullName == null) FullName = this.FullName;

			LocalFileID now = new LocalFileID(FullName);
			return this.Equals(now);
		}

		#endregion

	}
}
