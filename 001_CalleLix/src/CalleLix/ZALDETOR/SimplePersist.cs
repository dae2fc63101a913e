/*
 * Serializes objects to indented XML strings. An ISimplePersist object writes its own attributes,
 * child nodes and body inside an element named after its type. Any other object is written from
 * named fields or properties, read through VarInfo, as XML attributes or child elements. The
 * reflective overload takes those names from members marked with XmlAttribute or XmlElement.
 */
using System;
using System.Reflection;
using System.Xml;

namespace CalleLix.ZALDETOR 
{

	public sealed class SimplePersist
	{
		private SimplePersist() {}

		public static string ToString(ISimplePersist isp)
		{
			return ToString(isp, false);
		}

		public static string ToString(ISimplePersist isp, bool fullTypeName)
		{
			if (isp == null)
			{
				throw new ArgumentNullException("isp");
			}

			XmlTextWriter xtw = Stuff.XmlTWCreate();
			xtw.Formatting = Formatting.Indented;
			string typeName = isp.GetType().ToString();
			// Unless fullTypeName is set, a dotted type name is shortened by Stuff.StringRight
			// before it becomes the element name.
			if (!fullTypeName && typeName.IndexOf(".") > -1)
			{
				typeName = Stuff.StringRight(typeName,".",false);
			}
			xtw.WriteStartElement(typeName);
			// Attributes must be written before child nodes or body text, because XmlTextWriter
			// cannot add attributes once element content has started.
			isp.PersistAttributeValuePairs(xtw);
			isp.PersistChildNodes(xtw);
			isp.PersistBody(xtw);
			xtw.WriteEndElement();
			return Stuff.XmlTWClose(ref xtw);
		}

		public static string ToString(object o, bool asAttributes, params string[] fieldNames)
		{
			// false sends every name to child elements; true sends every name to attributes.
			if (!asAttributes)
			{
				return ToString(o,Stuff.Empty.StringArray,fieldNames);
			}
			else
			{
				return ToString(o,fieldNames,Stuff.Empty.StringArray);
			}
		}

		public static string ToString(object o, string[] attributeFieldNames, string[] valueFieldNames)
		{
			if (o == null)
			{
				throw new ArgumentNullException("o");
			}

			Type t = o.GetType();
			XmlTextWriter xtw = Stuff.XmlTWCreate();
			xtw.Formatting = Formatting.Indented;
			// Unlike the ISimplePersist overload, this always uses the full type name, including
			// the namespace.
			xtw.WriteStartElement(t.ToString());
			if (attributeFieldNames!=null)
			{
				foreach (string fn in attributeFieldNames)
				{
					try
					{
						// A name that cannot be read or written is skipped silently, so the output
						// can lack requested members.
						xtw.WriteAttributeString(fn, VarInfo.Create(fn,o,fn).ValAsString());
					}
					catch (Exception) {}
				}
			}
			if (valueFieldNames!=null)
			{
				foreach (string fn in valueFieldNames)
				{
					try
					{
						xtw.WriteElementString(fn, VarInfo.Create(fn,o,fn).ValAsString());
					}
					catch (Exception) {}
				}
			}
			xtw.WriteEndElement();
			return Stuff.XmlTWClose(ref xtw);
		}

		public static string ToString(object o)
		{
			if (o == null)
			{
				throw new ArgumentNullException("o");
			}

			// An ISimplePersist object takes precedence over the attribute scan below.
			if (o is ISimplePersist) return ToString((ISimplePersist) o);

			System.Collections.Specialized.StringCollection attrsC = new System.Collections.Specialized.StringCollection();
			System.Collections.Specialized.StringCollection eltsC = new System.Collections.Specialized.StringCollection();
			
			Type t = o.GetType();
			MemberInfo[] members = t.GetMembers(BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetField | BindingFlags.SetField | BindingFlags.GetProperty | BindingFlags.SetProperty);
			object[] attrs;
			foreach (MemberInfo mi in members )
			{
				// A member marked with both attributes is written only as an XML attribute,
				// because of the continue.
				attrs = mi.GetCustomAttributes(typeof(System.Xml.Serialization.XmlAttributeAttribute),false);
				if (attrs.Length>0)
				{
					attrsC.Add(mi.Name);
					continue;
				}
				attrs = mi.GetCustomAttributes(typeof(System.Xml.Serialization.XmlElementAttribute),false);
				if (attrs.Length>0)
				{
					eltsC.Add(mi.Name);
					continue;
				}
			}
			return ToString(o,Stuff.StringCollectionToStringArray(attrsC),Stuff.StringCollectionToStringArray(eltsC));
		}
	}
}
