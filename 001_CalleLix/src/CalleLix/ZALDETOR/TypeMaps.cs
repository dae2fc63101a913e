using System;

namespace CalleLix.ZALDETOR
{
  public sealed class TypeMaps
  {
    const string XsdNamespace = "http://www.w3.org/2001/XMLSchema#";
    /// <summary>
    /// Maps each supported CLI type to its XSD type URI, formed as the namespace prefix plus a
    /// local name, e.g. typeof(int) gives the prefix followed by "int".
    /// </summary>
    public static readonly System.Collections.IDictionary XmlTypeByCliType;
    /// <summary>
    /// The inverse of XmlTypeByCliType, looked up by the full URI string.
    /// </summary>
    public static readonly System.Collections.IDictionary CliTypeByXmlType;
    public static readonly System.Collections.IDictionary CliTypeByCliTypeName;

    static TypeMaps()
    {
      XmlTypeByCliType = new System.Collections.Hashtable();
      CliTypeByXmlType = new System.Collections.Hashtable();
      CliTypeByCliTypeName = new System.Collections.Hashtable();
      XmlTypeByCliType[typeof(string)] = XsdNamespace + "string";
      XmlTypeByCliType[typeof(DateTime)] = XsdNamespace + "dateTime";
      XmlTypeByCliType[typeof(int)] = XsdNamespace + "int";
      XmlTypeByCliType[typeof(long)] = XsdNamespace + "long";
      XmlTypeByCliType[typeof(bool)] = XsdNamespace + "boolean";
      // The reverse maps are derived from the forward map, so a type added to XmlTypeByCliType
      // above this loop shows up in all three tables, and one added after it does not.
      foreach (System.Collections.DictionaryEntry de in XmlTypeByCliType)
      {
        CliTypeByXmlType[de.Value] = de.Key;
        // Keyed by the type's full name, e.g. "System.Int32" gives typeof(int).
        CliTypeByCliTypeName[((Type)de.Key).FullName] = de.Key;
      }
    }

    public TypeMaps() { }
  }

}
