using System;
using System.Collections;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Web.Mail;
using System.Windows.Forms;
using Microsoft.ApplicationBlocks.ExceptionManagement;
using Microsoft.Win32;

namespace CalleLix.ZALDETOR
{
	/// <summary>
	/// Grab-bag of small static helpers and the delegate and event types shared across the parts.
	/// The string, collection and file helpers are in the other Stuff.*.cs parts.
	/// </summary>
	public static partial class Stuff
	{
		#region Delegates and event types
		public delegate void DelegateParams0();
		public delegate void DelegateParams1(object o);
		public delegate void DelegateParamsString(string s);
		public delegate void DelegateControlString(Control c, string s);
		public delegate void DelegateControlBool(Control c, bool b);
		public delegate void CollectionEventHandler(object sender, CollectionEventArgs e);
		public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);

		/// <summary>
		/// The items added to or removed from a collection.
		/// </summary>
		public class CollectionEventArgs : EventArgs
		{
			private readonly ICollection items_p;
			public CollectionEventArgs(ICollection items)
			{
				this.items_p = items;
			}
			public ICollection Items { get { return items_p; } }
		}

		public class ObjectEventArgs : EventArgs
		{
			public readonly object Value;
			public ObjectEventArgs(object value)
			{
				this.Value = value;
			}
		}

		/// <summary>
		/// Two values carried as one state object.
		/// </summary>
		public class Pair
		{
			public readonly object a;
			public readonly object b;
			public Pair(object a, object b)
			{
				this.a = a;
				this.b = b;
			}
		}

		/// <summary>
		/// Shared empty values. The lists are read-only, so no caller can fill the shared instance.
		/// </summary>
		public sealed class Empty
		{
			private Empty()
			{
			}
			public static readonly byte[] byteArrayEmpty = new byte[0];
			public static readonly object[] ObjectArray = new object[0];
			public static readonly string[] StringArray = new string[0];
			public static readonly ArrayList alEmpty = ArrayList.ReadOnly(new ArrayList());
			public static readonly IList listEmpty = ArrayList.ReadOnly(new ArrayList());
			public static readonly IDictionary htEmpty = new Hashtable();
			public static readonly IPAddress addrZero = IPAddress.Any;
			public static readonly IPEndPoint ipEndPointZero = new IPEndPoint(IPAddress.Any, 0);
			public static readonly IPEndPoint[] ipepsEmpty = new IPEndPoint[0];
			public static readonly BufferOffset bufferOffsetEmpty = new BufferOffset(byteArrayEmpty);
		}

		/// <summary>
		/// An EventHandler that holds its target only weakly: it calls the named
		/// (object, EventArgs) method on the target while the target is alive, and does nothing
		/// once it has been collected, so subscribing it keeps no object alive.
		/// </summary>
		public class EventHandlerProxy
		{
			private readonly WeakReference target;
			private readonly string methodName;
			private MethodInfo method;
			public readonly EventHandler TheHandler;

			public EventHandlerProxy(WeakReference target, string methodName)
			{
				this.target = target;
				this.methodName = methodName;
				this.TheHandler = new EventHandler(Handle);
			}

			private void Handle(object sender, EventArgs e)
			{
				object o = target.Target;
				if (o == null) return;
				if (method == null)
				{
					method = o.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
						null, new Type[] { typeof(object), typeof(EventArgs) }, null);
				}
				((EventHandler)Delegate.CreateDelegate(typeof(EventHandler), o, method))(sender, e);
			}
		}

		/// <summary>
		/// Same as RegexHelpers.Common.
		/// </summary>
		public class RegexCommon : RegexHelpers.Common
		{
			private RegexCommon()
			{
			}
		}
		#endregion

		public static readonly Random random = new Random();
		public static readonly CultureInfo cultureUS = CultureInfo.GetCultureInfo("en-US");

		/// <summary>
		/// Windows XP (NT 5.1) or later.
		/// </summary>
		public static bool IsXp
		{
			get
			{
				OperatingSystem os = Environment.OSVersion;
				return os.Platform == PlatformID.Win32NT && os.Version >= new Version(5, 1);
			}
		}

		#region Process
		/// <summary>
		/// Each argument after the program becomes one entry. A switch, an argument starting with
		/// "/" or "-", is split at its first ':' or '=' into key and value ("/port:6347" gives
		/// "/port" and "6347"); a switch without one ("/m") and any other argument are the key
		/// with the value "".
		/// </summary>
		public static DictionaryEntry[] GetParsedCommandLineArgs()
		{
			return GetParsedCommandLineArgs(Environment.GetCommandLineArgs());
		}

		/// <summary>
		/// args as Environment.GetCommandLineArgs gives them: the program first.
		/// </summary>
		public static DictionaryEntry[] GetParsedCommandLineArgs(string[] args)
		{
			DictionaryEntry[] ret = new DictionaryEntry[Math.Max(0, args.Length - 1)];
			for (int i = 1; i < args.Length; i++)
			{
				string arg = args[i];
				string key = arg;
				string val = "";
				if (arg.Length > 1 && (arg[0] == '/' || arg[0] == '-'))
				{
					int sep = arg.IndexOfAny(new char[] { ':', '=' });
					if (sep > 0)
					{
						key = arg.Substring(0, sep);
						val = arg.Substring(sep + 1);
					}
				}
				ret[i - 1] = new DictionaryEntry(key, val);
			}
			return ret;
		}

		private static FileStream instanceLock;
		private static bool instanceChecked;

		/// <summary>
		/// True when no other process holds the instance lock of the current directory, which
		/// Starter has set to the user's data folder, so one copy runs per data folder. The first
		/// read takes the lock (a byte-range lock on "instance.lock", which works across processes
		/// on Windows and under Mono) and keeps it for the life of the process.
		/// </summary>
		public static bool IsOnlyInstance
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			get
			{
				if (!instanceChecked)
				{
					instanceChecked = true;
					FileStream fs = new FileStream(Path.Combine(Environment.CurrentDirectory, "instance.lock"),
						FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
					try
					{
						fs.Lock(0, 1);
						instanceLock = fs;
					}
					catch (IOException)
					{
						fs.Close();
					}
				}
				return instanceLock != null;
			}
		}

		public static void AppExit()
		{
			Application.Exit();
		}

		public static Thread ThreadCreate(ThreadStart start, string name, bool isBackground, bool startNow)
		{
			Thread t = new Thread(start);
			t.Name = name;
			t.IsBackground = isBackground;
			if (startNow) t.Start();
			return t;
		}

		public static int ThreadPoolWorkerThreadMin()
		{
			int worker, io;
			ThreadPool.GetMinThreads(out worker, out io);
			return worker;
		}

		/// <summary>
		/// The local time at which Environment.TickCount has (or had) the value tc.
		/// </summary>
		public static DateTime TickCount2DateTime(int tc)
		{
			return DateTime.Now.AddMilliseconds(unchecked(tc - Environment.TickCount));
		}

		/// <summary>
		/// The name is resolved like a default-namespace resource: the calling assembly's
		/// resource named exactly name, else the one whose name ends in "." + name (e.g.
		/// "Net.InternetConnectionManager.txt" finds "CalleLix.ZALDETOR.Net.InternetConnectionManager.txt").
		/// Null when there is none.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static string GetEmbeddedResourceAsString(string name)
		{
			Assembly a = Assembly.GetCallingAssembly();
			string found = null;
			foreach (string n in a.GetManifestResourceNames())
			{
				if (n == name)
				{
					found = n;
					break;
				}
				if (found == null && n.EndsWith("." + name, StringComparison.Ordinal))
				{
					found = n;
				}
			}
			if (found == null) return null;
			using (Stream s = a.GetManifestResourceStream(found))
			{
				return StringFromStream(s);
			}
		}

		public static object RegistryRead(RegistryKey root, string subKey, string valueName)
		{
			using (RegistryKey k = root.OpenSubKey(subKey))
			{
				return k == null ? null : k.GetValue(valueName);
			}
		}

		/// <summary>
		/// Copies addresses, subject and body; each attachment file is read into the message.
		/// </summary>
		public static QUANEVIK.ZALDETOR.com.callelix.www.Message MailMessage2Message(MailMessage mm)
		{
			QUANEVIK.ZALDETOR.com.callelix.www.Message m = new QUANEVIK.ZALDETOR.com.callelix.www.Message();
			m.To = mm.To;
			m.From = mm.From;
			m.Subject = mm.Subject;
			m.Body = mm.Body;
			QUANEVIK.ZALDETOR.com.callelix.www.Attachment[] atts = new QUANEVIK.ZALDETOR.com.callelix.www.Attachment[mm.Attachments.Count];
			for (int i = 0; i < atts.Length; i++)
			{
				string file = ((MailAttachment)mm.Attachments[i]).Filename;
				atts[i] = new QUANEVIK.ZALDETOR.com.callelix.www.Attachment();
				atts[i].Name = Path.GetFileName(file);
				atts[i].Data = File.ReadAllBytes(file);
			}
			m.Attachments = atts;
			return m;
		}
		#endregion

		#region Events
		public static void InvokeEvent(EventHandler handler, object sender)
		{
			InvokeEvent(handler, sender, EventArgs.Empty, false);
		}

		public static void InvokeEvent(EventHandler handler, object sender, EventArgs e)
		{
			InvokeEvent(handler, sender, e, false);
		}

		/// <summary>
		/// Calls each subscriber in turn. With throwExceptions false a subscriber's exception is
		/// published and the remaining subscribers still run; with true it stops the call and is
		/// thrown. A null handler (no subscribers) does nothing.
		/// </summary>
		public static void InvokeEvent(EventHandler handler, object sender, EventArgs e, bool throwExceptions)
		{
			if (handler == null) return;
			foreach (EventHandler h in handler.GetInvocationList())
			{
				try
				{
					h(sender, e);
				}
				catch (Exception ex)
				{
					if (throwExceptions) throw;
					ExceptionManager.Publish(ex);
				}
			}
		}
		#endregion

		#region Numbers, flags and types
		private static ulong FlagBits(Enum e)
		{
			return e.GetTypeCode() == TypeCode.UInt64 ? Convert.ToUInt64(e) : unchecked((ulong)Convert.ToInt64(e));
		}

		/// <summary>
		/// True when value has any of the bits of flags.
		/// </summary>
		public static bool FlagAny(this Enum value, Enum flags)
		{
			return (FlagBits(value) & FlagBits(flags)) != 0;
		}

		/// <summary>
		/// True when value has all of the bits of flags.
		/// </summary>
		public static bool FlagEq(Enum value, Enum flags)
		{
			ulong f = FlagBits(flags);
			return (FlagBits(value) & f) == f;
		}

		/// <summary>
		/// The text as a value of the enum type t; def when it is empty or names no value.
		/// </summary>
		public static object ParseEnum(Type t, string s, bool ignoreCase, object def)
		{
			if (StringHasNoData(s)) return def;
			try
			{
				return Enum.Parse(t, s.Trim(), ignoreCase);
			}
			catch (ArgumentException)
			{
				return def;
			}
		}

		public static object ParseEnum(Type t, string s, object def)
		{
			return ParseEnum(t, s, false, def);
		}

		public static int ParseInt32(string s)
		{
			return ParseInt32(s, 0);
		}

		/// <summary>
		/// def when s is null or not a whole number.
		/// </summary>
		public static int ParseInt32(string s, int def)
		{
			int i;
			return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out i) ? i : def;
		}

		public static long ParseInt64(string s, long def)
		{
			long l;
			return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out l) ? l : def;
		}

		public static bool Between(long x, long low, long high, bool inclusive)
		{
			return inclusive ? (low <= x && x <= high) : (low < x && x < high);
		}

		public static bool Within(long a, long b, int distance)
		{
			return Math.Abs(a - b) <= distance;
		}

		public static int Compare(object o1, object o2)
		{
			return CompareHelpers.CompareTo(o1, o2);
		}

		public static bool IsTypeNumberWhole(Type t)
		{
			switch (Type.GetTypeCode(t))
			{
				case TypeCode.SByte:
				case TypeCode.Byte:
				case TypeCode.Int16:
				case TypeCode.UInt16:
				case TypeCode.Int32:
				case TypeCode.UInt32:
				case TypeCode.Int64:
				case TypeCode.UInt64:
					return !t.IsEnum;
				default:
					return false;
			}
		}

		public static bool IsTypeNumber(Type t)
		{
			switch (Type.GetTypeCode(t))
			{
				case TypeCode.Single:
				case TypeCode.Double:
				case TypeCode.Decimal:
					return true;
				default:
					return IsTypeNumberWhole(t);
			}
		}

		/// <summary>
		/// The range of the numeric type t; the decimal range for types wider than decimal.
		/// </summary>
		public static void NumericMaxMin(Type t, out decimal max, out decimal min)
		{
			switch (Type.GetTypeCode(t))
			{
				case TypeCode.SByte: max = sbyte.MaxValue; min = sbyte.MinValue; break;
				case TypeCode.Byte: max = byte.MaxValue; min = byte.MinValue; break;
				case TypeCode.Int16: max = short.MaxValue; min = short.MinValue; break;
				case TypeCode.UInt16: max = ushort.MaxValue; min = ushort.MinValue; break;
				case TypeCode.Int32: max = int.MaxValue; min = int.MinValue; break;
				case TypeCode.UInt32: max = uint.MaxValue; min = uint.MinValue; break;
				case TypeCode.Int64: max = long.MaxValue; min = long.MinValue; break;
				case TypeCode.UInt64: max = ulong.MaxValue; min = ulong.MinValue; break;
				default: max = decimal.MaxValue; min = decimal.MinValue; break;
			}
		}
		#endregion

		#region Addresses
		/// <summary>
		/// The four bytes of an IPv4 address in network order read as a little-endian int (the
		/// first octet is the low byte).
		/// </summary>
		public static int IPAddress2Int(IPAddress a)
		{
			byte[] b = a.GetAddressBytes();
			return b[0] | (b[1] << 8) | (b[2] << 16) | (b[3] << 24);
		}

		/// <summary>
		/// False for null and for the unset address 0.0.0.0 (or ::).
		/// </summary>
		public static bool IsIpAddressInitialized(IPAddress a)
		{
			return a != null && !a.Equals(IPAddress.Any) && !a.Equals(IPAddress.IPv6Any);
		}
		#endregion
	}
}
