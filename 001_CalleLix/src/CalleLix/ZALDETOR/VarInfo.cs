using System;
using System.Net;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Xml;

namespace CalleLix.ZALDETOR
{
	/// <summary>
	/// Binds a settings variable, named by FullName, to a public field or property reached by
	/// reflection: an instance member of an object, or a static member of a type in an assembly.
	/// Val reads and writes it; strings written to it are converted to its type.
	/// </summary>
	public class VarInfo
	{
		public readonly string FullName;
		private readonly object Context;
		private readonly MemberInfo mi;
		public bool Crypto;
		public bool AlwaysSave;

		/// <summary>
		/// The value as text when bound; null if it could not be read then.
		/// </summary>
		private readonly string ValAsStringAtBinding;

		private VarInfo(string fullName, object context, MemberInfo mi)
		{
			this.FullName = fullName;
			this.Context = context;
			this.mi = mi;
			try
			{
				ValAsStringAtBinding = ValAsString();
			}
			catch (Exception)
			{
				ValAsStringAtBinding = null;
			}
		}

		/// <summary>
		/// Binds memberName on context. memberName may be a dotted path, e.g. "fs.MinSubstring"
		/// binds MinSubstring on the object held by context.fs. Returns null when context is null
		/// or a member on the path is missing.
		/// </summary>
		public static VarInfo Create(string fullName, object context, string memberName)
		{
			if (null == context || null == memberName) return null;
			string[] parts = memberName.Split('.');
			object o = context;
			for (int i = 0; i < parts.Length - 1; i++)
			{
				MemberInfo step = FindMember(o.GetType(), parts[i], BindingFlags.Instance | BindingFlags.Static);
				if (null == step) return null;
				o = MIGetValue(step, o);
				if (null == o) return null;
			}
			MemberInfo m = FindMember(o.GetType(), parts[parts.Length - 1], BindingFlags.Instance | BindingFlags.Static);
			return (null == m) ? null : new VarInfo(fullName, o, m);
		}

		/// <summary>
		/// Binds a static member named in full, e.g. "A.B.Core.Vs.Port": the longest prefix that
		/// names a type in the assembly, then nested types ("Vs"), then the static member; any
		/// segments after it are a path into the member's value. Returns null when nothing fits.
		/// </summary>
		public static VarInfo Create(string fullName, Assembly a)
		{
			if (null == a || null == fullName) return null;
			string[] parts = fullName.Split('.');
			for (int n = parts.Length - 1; n > 0; n--)
			{
				Type t = a.GetType(string.Join(".", parts, 0, n));
				if (null == t) continue;
				int i = n;
				while (i < parts.Length - 1)
				{
					Type nested = t.GetNestedType(parts[i], BindingFlags.Public);
					if (null == nested) break;
					t = nested;
					i++;
				}
				MemberInfo m = FindMember(t, parts[i], BindingFlags.Static | BindingFlags.FlattenHierarchy);
				if (null == m) continue;
				if (i == parts.Length - 1) return new VarInfo(fullName, null, m);
				return Create(fullName, MIGetValue(m, null), string.Join(".", parts, i + 1, parts.Length - i - 1));
			}
			return null;
		}

		private static MemberInfo FindMember(Type t, string name, BindingFlags flags)
		{
			foreach (MemberInfo m in t.GetMember(name, MemberTypes.Field | MemberTypes.Property, flags | BindingFlags.Public))
			{
				PropertyInfo pi = m as PropertyInfo;
				if (null != pi && pi.GetIndexParameters().Length > 0) continue;
				return m;
			}
			return null;
		}

		public Type VarType()
		{
			FieldInfo fi = mi as FieldInfo;
			return (null != fi) ? fi.FieldType : ((PropertyInfo) mi).PropertyType;
		}

		public bool CanWrite
		{
			get { return MICanWrite(mi); }
		}

		/// <summary>
		/// AlwaysSave variables are always saved; other writable ones only once their value
		/// differs from the value they had when bound.
		/// </summary>
		public bool ShouldSave
		{
			get
			{
				if (AlwaysSave) return true;
				if (!CanWrite) return false;
				return null == ValAsStringAtBinding || ValAsString() != ValAsStringAtBinding;
			}
		}

		/// <summary>
		/// Setting a string converts it to the variable's type (invariant culture, enum names
		/// without regard to case); a value already of that type is stored as it is.
		/// </summary>
		public object Val
		{
			get { return MIGetValue(mi, Context); }
			set { MISetValue(mi, Context, ConvertTo(value, VarType())); }
		}

		private static object ConvertTo(object value, Type t)
		{
			if (null == value || t.IsInstanceOfType(value)) return value;
			string s = value as string;
			if (null != s)
			{
				if (t.IsEnum) return Enum.Parse(t, s, true);
				// Endpoints are written "host:port", a list of them comma-separated.
				if (typeof(IPEndPoint[]) == t) return Array.ConvertAll(s.Split(','), delegate(string h) { IPEndPoint ep; WebHelpers.Host(h.Trim(), out ep); return ep; });
				return TypeDescriptor.GetConverter(t).ConvertFromInvariantString(s);
			}
			return System.Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The value as text: "" for null, Base16 for byte[], outer XML for an XmlElement,
		/// otherwise the invariant text of its type converter (the form Val accepts back).
		/// </summary>
		public string ValAsString()
		{
			object o = Val;
			if (null == o) return "";
			if (o is string) return (string) o;
			if (o is byte[]) return Base16.Encode((byte[]) o);
			if (o is XmlElement) return ((XmlElement) o).OuterXml;
			if (o is IPEndPoint[]) return string.Join(",", Array.ConvertAll((IPEndPoint[]) o, delegate(IPEndPoint ep) { return Format.Host(ep); }));
			return TypeDescriptor.GetConverter(o.GetType()).ConvertToInvariantString(o);
		}

		public override string ToString()
		{
			return FullName;
		}

		public static object MIGetValue(MemberInfo mi, object o)
		{
			FieldInfo fi = mi as FieldInfo;
			if (null != fi) return fi.GetValue(o);
			PropertyInfo pi = mi as PropertyInfo;
			if (null != pi) return pi.GetValue(o, null);
			throw new ArgumentException(string.Format("{0} is neither a field nor a property", mi.Name), "mi");
		}

		public static void MISetValue(MemberInfo mi, object o, object val)
		{
			FieldInfo fi = mi as FieldInfo;
			if (null != fi)
			{
				fi.SetValue(o, val);
				return;
			}
			PropertyInfo pi = mi as PropertyInfo;
			if (null != pi)
			{
				pi.SetValue(o, val, null);
				return;
			}
			throw new ArgumentException(string.Format("{0} is neither a field nor a property", mi.Name), "mi");
		}

		/// <summary>
		/// A field that is not readonly or const, or a property with a public setter.
		/// </summary>
		public static bool MICanWrite(MemberInfo mi)
		{
			FieldInfo fi = mi as FieldInfo;
			if (null != fi) return !fi.IsInitOnly && !fi.IsLiteral;
			PropertyInfo pi = mi as PropertyInfo;
			return null != pi && null != pi.GetSetMethod();
		}
	}
}
