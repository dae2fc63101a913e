/*
 * Builds a tree of elements and attributes from a compiled XML Schema, then uses that tree to find
 * schema nodes from XPath-like strings and to write values into an XmlDocument. The constructor
 * compiles the schema if it is not already compiled, then runs Parse. Parse caches named
 * restricted simple types and walks each global complex-typed element through TraverseParticle,
 * which links child Element and Attribute nodes to their Parent and registers elements in name
 * dictionaries. Find resolves only the last path step, or an @attribute of the step before it,
 * through those dictionaries. Update climbs Parent links from the found node to a root, then walks
 * down the document, matching or creating elements before it sets text or an attribute.
 */
namespace CalleLix.ZALDETOR
{
  using System;
  using System.Collections;
  using System.Collections.Specialized;
  using System.Diagnostics;
  using System.Runtime.CompilerServices;
  using System.Text;
  using System.Text.RegularExpressions;
  using System.Xml;
  using System.Xml.Schema;

  /// <remarks>This class does not handle NamepaceXXXX, we assume no two elements can have either the same QName.Name or the same XPath</remarks>
  public class XmlSchemaNodeTree
  {
    #region XSD Support
    public const String XsdNamespace = "http://www.w3.org/2001/XMLSchema";

    /// <summary>
    /// Only five CLI types have a case here, matched by FullName; any other type is logged and its
    /// bare Name is returned, so typeof(Guid) gives "Guid".
    /// </summary>
    public static string CliType2XmlType(System.Type t)
    {
      switch (t.FullName)
      {
        case "System.String":
          return "string";
        case "System.DateTime":
          return "dateTime";
        case "System.Int32":
          return "int";
        case "System.Int64":
          return "long";
        case "System.Boolean":
          return "boolean";
      }
      DebugMessages.WriteLine("UNTRANSLATED TYPE: FullName={0} Name={1}", t.FullName, t.Name);
      return t.Name;
    }

    /// <summary>
    /// Keys use the "namespace:localName" form that XmlQualifiedName.ToString produces for a
    /// namespaced name, and each value is the case label XmlType2CliType switches on, so a new
    /// entry needs a matching case.
    /// </summary>
    private readonly static Hashtable XmlType2CliTypeTable = new Hashtable(90, 0.5F)
    {
          { XsdNamespace + ":" + "string",             0},
          { XsdNamespace + ":" + "ENTITY",             1},
          { XsdNamespace + ":" + "ID",                 2},
          { XsdNamespace + ":" + "IDREF",              3},
          { XsdNamespace + ":" + "language",           4},
          { XsdNamespace + ":" + "Name",               5},
          { XsdNamespace + ":" + "NCName",             6},
          { XsdNamespace + ":" + "NMTOKEN",            7},
          { XsdNamespace + ":" + "normalizedString",   8},
          { XsdNamespace + ":" + "NOTATION",           9},
          { XsdNamespace + ":" + "token",             10},
          { XsdNamespace + ":" + "anyURI",            11},
          { XsdNamespace + ":" + "base64Binary",      12},
          { XsdNamespace + ":" + "hexBinary",         13},
          { XsdNamespace + ":" + "boolean",           14},
          { XsdNamespace + ":" + "byte",              15},
          { XsdNamespace + ":" + "date",              16},
          { XsdNamespace + ":" + "dateTime",          17},
          { XsdNamespace + ":" + "gDay",              18},
          { XsdNamespace + ":" + "gMonthDay",         19},
          { XsdNamespace + ":" + "gYear",             20},
          { XsdNamespace + ":" + "gYearMonth",        21},
          { XsdNamespace + ":" + "time",              22},
          { XsdNamespace + ":" + "month",             23},
          { XsdNamespace + ":" + "timePeriod",        24},
          { XsdNamespace + ":" + "decimal",           25},
          { XsdNamespace + ":" + "integer",           26},
          { XsdNamespace + ":" + "negativeInteger",   27},
          { XsdNamespace + ":" + "nonNegativeInteger",28},
          { XsdNamespace + ":" + "nonPositiveInteger",29},
          { XsdNamespace + ":" + "positiveInteger",   30},
          { XsdNamespace + ":" + "int",               31},
          { XsdNamespace + ":" + "double",            32},
          { XsdNamespace + ":" + "float",             33},
          { XsdNamespace + ":" + "duration",          34},
          { XsdNamespace + ":" + "ENTITIES",          35},
          { XsdNamespace + ":" + "IDREFS",            36},
          { XsdNamespace + ":" + "NMTOKENS",          37},
          { XsdNamespace + ":" + "long",              38},
          { XsdNamespace + ":" + "QName",             39},
          { XsdNamespace + ":" + "short",             40},
          { XsdNamespace + ":" + "unsignedByte",      41},
          { XsdNamespace + ":" + "unsignedInt",       42},
          { XsdNamespace + ":" + "unsignedLong",      43},
          { XsdNamespace + ":" + "unsignedShort",     44}
        };

    /// <summary>
    /// For the qualified name int in the XSD namespace, ToString gives the XSD namespace followed
    /// by ":int", which the table maps to 31 and so to typeof(int).
    /// </summary>
    public static System.Type XmlType2CliType(XmlQualifiedName dataType)
    {
      return XmlType2CliType(dataType.ToString());
    }

    public static System.Type XmlType2CliType(String qualifiedDataType)
    {
      if (qualifiedDataType == null)
      {
        return null;
      }
      // The Hashtable indexer yields null for an unknown key, and null matches no case, so
      // user-defined or misspelled type names fall through to return null.
      switch (XmlType2CliTypeTable[qualifiedDataType])
      {
        case 0: //"string"
        case 1: //"ENTITY":
        case 2: //"ID":
        case 3: //IDREF",
        case 4: //"language":
        case 5: //"Name":
        case 6: //"NCName":
        case 7: //"NMTOKEN":
        case 8: //"normalizedString":
        case 9: //"NOTATION":
        case 10: //"token":
          return typeof(string);

        case 11: //"anyURI":
          return typeof(Uri);

        case 12: //"base64Binary":
        case 13: //"hexBinary":
          return typeof(byte[]);

        case 14: //"Boolean":
          return typeof(bool);

        // The XSD byte type is signed, so it maps to sbyte, while unsignedByte maps to byte
        // further down.
        case 15: //"Byte":
          return typeof(sbyte);

        case 16: //"Date":
        case 17: //"dateTime":
        case 18: //"gDay":
        case 19: //"gMonthDay":
        case 20: //"gYear":
        case 21: //"gYearMonth":
        case 22: //"time":
        case 23: //"month":
        case 24: //"timePeriod":
          return typeof(DateTime);

        case 25: //"decimal":
          return typeof(decimal);

        // The whole integer family maps to int, whatever each one's declared sign or range.
        case 26: //"integer":
        case 27: //"negativeInteger":
        case 28: //"nonNegativeInteger":
        case 29: //"nonPositiveInteger":
        case 30: //"positiveInteger":
        case 31: //"int":
          return typeof(int);

        case 32: //"Double":
          return typeof(double);

        case 33: //"Float":
          return typeof(float);

        case 34: //"duration":
          return typeof(TimeSpan);

        case 35: //"ENTITIES":
        case 36: //"IDREFS":
        case 37: //"NMTOKENS":
          return typeof(string[]);

        case 38: //"long":
          return typeof(long);

        case 39: //"QName":
          return typeof(XmlQualifiedName);

        case 40: //"short":
          return typeof(short);

        case 41: //"unsignedByte":
          return typeof(byte);

        case 42: //"unsignedInt":
          return typeof(uint);

        case 43: //"unsignedLong":
          return typeof(ulong);

        case 44: //"unsignedShort":
          return typeof(ushort);
      }
      return null;
    }

    /// <summary>
    /// The first matching type test wins, and facet classes without a test here, such as length,
    /// totalDigits, fractionDigits and whiteSpace, give null.
    /// </summary>
    public static string Facet2FacetName(XmlSchemaFacet f)
    {
      if (f is XmlSchemaMaxExclusiveFacet)
      {
        return "maxExclusive";
      }
      if (f is XmlSchemaMaxInclusiveFacet)
      {
        return "maxInclusive";
      }
      if (f is XmlSchemaMaxLengthFacet)
      {
        return "maxLength";
      }
      if (f is XmlSchemaMinExclusiveFacet)
      {
        return "minExclusive";
      }
      if (f is XmlSchemaMinInclusiveFacet)
      {
        return "minInclusive";
      }
      if (f is XmlSchemaMinLengthFacet)
      {
        return "minLength";
      }
      if (f is XmlSchemaPatternFacet)
      {
        return "pattern";
      }
      if (f is XmlSchemaEnumerationFacet)
      {
        return "enumeration";
      }
      return null;
    }
    #endregion
    #region Statics
    private readonly static Regex SplitPart = new Regex(@"\s*([^\[]*)\s*\[\s*(.+)\s*\]\s*", RegexOptions.Compiled);
    private readonly static Regex SplitQuery = new Regex(@"\s*([\w@]+)\s*", RegexOptions.Compiled);
    #endregion
    #region Useful Types
    /// <summary>
    /// Pairs an XSD type name with its mapped CLI type, which is null for any name the table lacks,
    /// plus any facets copied from a restriction.
    /// </summary>
    public class Type
    {
      public readonly System.Type CliType;
      public readonly XmlQualifiedName DataType;

      /// <summary>
      /// Only restriction content produces a Type, built on the restriction's base type name; list
      /// and union content return null, so callers must check for null.
      /// </summary>
      public static Type Create(XmlSchemaSimpleTypeContent xst)
      {
        if (xst is XmlSchemaSimpleTypeRestriction)
        {
          var xstr = (XmlSchemaSimpleTypeRestriction)xst;
          var t = new XmlSchemaNodeTree.Type(xstr.BaseTypeName);
          t.AddFacets(xstr.Facets);
          return t;
        }
        return null;
      }

      public Type(XmlQualifiedName dataType)
      {
        DataType = dataType;
        CliType = XmlType2CliType(dataType);
      }
      /// <summary>
      /// Lets Facets return an empty array instead of null when AddFacets was never called.
      /// </summary>
      private readonly XmlSchemaFacet[] NoFacets = new XmlSchemaFacet[0];
      private XmlSchemaFacet[] facets = null;
      public XmlSchemaFacet[] Facets
      {
        get
        {
          if (facets != null)
          {
            return facets;
          }
          return NoFacets;
        }
      }
      internal void AddFacets(XmlSchemaObjectCollection facets)
      {
        this.facets = (XmlSchemaFacet[])(new ArrayList(facets)).ToArray(typeof(XmlSchemaFacet));
      }
      /// <summary>
      /// Writes an element named after the runtime class, the local data type name, and one child
      /// per facet carrying its value.
      /// </summary>
      internal virtual void Print(XmlWriter x)
      {
        x.WriteStartElement(GetType().Name.ToString());
        x.WriteAttributeString("DataType", DataType.Name);
        foreach (XmlSchemaFacet f in Facets)
        {
          x.WriteStartElement(f.GetType().Name);
          x.WriteAttributeString("value", f.Value);
          x.WriteEndElement();
        }
        x.WriteEndElement();
      }
    }

    /// <summary>
    /// Parent stays null for roots and is set by Element.AddElement or AddAttribute; Update climbs
    /// this chain, so the chain must end at a root.
    /// </summary>
    public abstract class NodeBase
    {
      public readonly XmlQualifiedName QName;
      public readonly XmlSchemaObject xso;
      private Type type = null;
      public Type Type
      {
        get { return type; }
      }
      public NodeBase Parent = null;
      protected NodeBase(XmlSchemaObject xso, XmlQualifiedName qname) : this(xso, qname, null)
      { }
      protected NodeBase(XmlSchemaObject xso, XmlQualifiedName qname, Type type)
      {
        this.xso = xso;
        this.QName = qname;
        // SetType is internal so TraverseParticle can assign a type after construction, once
        // simple content is seen.
        SetType(type);
      }
      internal void SetType(Type type)
      {
        this.type = type;
      }
      internal virtual void Print(XmlWriter x)
      {
        x.WriteStartElement(GetType().Name.ToString());
        x.WriteAttributeString("QName", QName.Name);
        if (Type != null)
        {
          Type.Print(x);
        }
        x.WriteEndElement();
      }
    }

    public class Attribute : NodeBase
    {
      /// <summary>
      /// Shared empty array; it is never modified.
      /// </summary>
      public static readonly Attribute[] NoAttributes = new Attribute[0];
      public Attribute(XmlSchemaObject n, XmlQualifiedName qname, Type type) : base(n, qname, type)
      { }
    }

    public class Element : NodeBase
    {
      public static readonly Element[] NoElements = new Element[0];
      /// <summary>
      /// Children and Attributes copy these lists into new arrays on each call, so changing a
      /// returned array does not change the tree.
      /// </summary>
      private ArrayList children = new ArrayList();
      private ArrayList attributes = new ArrayList();
      public Element(XmlSchemaObject n, XmlQualifiedName qname) : base(n, qname)
      { }
      public Element[] Children
      {
        get
        {
          return (Element[])children.ToArray(typeof(Element));
        }
      }
      /// <summary>
      /// Parent is overwritten, so an element added under two parents keeps only the last one.
      /// </summary>
      internal void AddElement(Element e)
      {
        children.Add(e);
        e.Parent = this;
      }
      public Attribute[] Attributes
      {
        get
        {
          return (Attribute[])attributes.ToArray(typeof(Attribute));
        }
      }
      internal void AddAttribute(Attribute a)
      {
        attributes.Add(a);
        a.Parent = this;
      }
      /// <summary>
      /// A linear search by local name that ignores the namespace; it returns the first match, or
      /// null when there is none.
      /// </summary>
      public Attribute FindAttribute(String name)
      {
        foreach (Attribute a in attributes)
        {
          if (a.QName.Name == name)
          {
            return a;
          }
        }
        return null;
      }
      /// <summary>
      /// Writes the same header as the base Print, then all attributes and then all child elements,
      /// recursively.
      /// </summary>
      internal override void Print(XmlWriter x)
      {
        x.WriteStartElement(GetType().Name.ToString());
        x.WriteAttributeString("QName", this.QName.Name);
        if (Type != null)
        {
          Type.Print(x);
        }
        foreach (Attribute a in attributes)
        {
          a.Print(x);
        }
        foreach (Element e in children)
        {
          e.Print(x);
        }
        x.WriteEndElement();
      }
    }
    #endregion
    public readonly XmlSchema Schema;
    public XmlSchemaNodeTree(XmlSchema schema)
    {
      Schema = schema;
      // Compile(null) has no validation handler, so schema errors throw XmlSchemaException. Parse
      // needs the compiled state for SchemaTypes, Elements, ElementType, ContentTypeParticle and
      // AttributeType.
      if (!Schema.IsCompiled)
      {
        Schema.Compile(null);
      }
      Parse();
    }

    /// <summary>
    /// The Conditional attribute removes calls to this method from builds without DEBUG; the
    /// indented dump is written into a local StringBuilder.
    /// </summary>
    [Conditional("DEBUG")]
    public void Print()
    {
      StringBuilder sw = new StringBuilder();
      XmlTextWriter x = new XmlTextWriter(new System.IO.StringWriter(sw));
      x.Formatting = Formatting.Indented;
      x.WriteStartDocument();
      x.WriteStartElement(GetType().Name.ToString());
      foreach (var r in Roots)
      {
        r.Print(x);
      }
      x.WriteEndElement();
      x.WriteEndDocument();
      x.Flush();
    }
    public Element[] Roots
    {
      get
      {
        return (Element[])roots.ToArray(typeof(Element));
      }
    }
    /// <summary>
    /// Holds one Element for each global element whose type is complex.
    /// </summary>
    internal ArrayList roots = new ArrayList();
    /// <summary>
    /// HybridDictionary(false) compares keys case-sensitively. A later element with the same simple
    /// name overwrites an earlier one, so lookups return the last one tracked.
    /// </summary>
    protected readonly IDictionary UserTypesByTypeQualifiedName = new HybridDictionary(false);
    protected readonly IDictionary ElementsByQualifiedName = new HybridDictionary(false);
    protected readonly IDictionary ElementsBySimpleName = new HybridDictionary(false);
    /// <summary>
    /// A root's QName is its complex type's name, so a root element "order" of type "OrderType" is
    /// registered under both "OrderType" and "order"; an anonymous type adds the key "".
    /// </summary>
    private void TrackElement(Element e)
    {
      ElementsByQualifiedName[e.QName] = e;
      ElementsBySimpleName[e.QName.Name] = e;
      if (e.xso is XmlSchemaElement)
      {
        ElementsBySimpleName[((XmlSchemaElement)e.xso).Name] = e;
      }
    }
    /// <summary>
    /// Named simple types are collected first, so FindType returns those cached instances, facets
    /// included, during the element pass. Global elements with simple types produce no root.
    /// </summary>
    private void Parse()
    {
      foreach (XmlSchemaType t in Schema.SchemaTypes.Values)
      {
        XmlSchemaSimpleType sst = t as XmlSchemaSimpleType;
        if (sst != null)
        {
          Type type = Type.Create(sst.Content);
          if (type != null)
          {
            UserTypesByTypeQualifiedName[t.QualifiedName] = type;
          }
        }
      }
      foreach (XmlSchemaElement rootE in Schema.Elements.Values)
      {
        XmlSchemaComplexType ct = rootE.ElementType as XmlSchemaComplexType;
        if (ct != null)
        {
          Element root = new Element(rootE, ct.QualifiedName);
          TrackElement(root);
          TraverseParticle(root, ct.ContentTypeParticle, "\t");
          roots.Add(root);
        }
      }
    }
    /// <summary>
    /// Names not cached by Parse, such as built-in xs:int, get a new facet-less Type that is
    /// cached, so repeated lookups share one instance.
    /// </summary>
    private Type FindType(XmlQualifiedName typeName)
    {
      if (!UserTypesByTypeQualifiedName.Contains(typeName))
      {
        UserTypesByTypeQualifiedName[typeName] = new Type(typeName);
      }
      return (Type)UserTypesByTypeQualifiedName[typeName];
    }
    /// <summary>
    /// Wildcards and group references add nothing. Sequence, choice and all are flattened: their
    /// items recurse with the same parent, so the compositor itself is not recorded.
    /// </summary>
    private void TraverseParticle(Element parent, XmlSchemaParticle particle, String indent)
    {
      if (particle is XmlSchemaAny)
      {
        return;
      }
      else if (particle is XmlSchemaGroupRef)
      {
        return;
      }
      else if (particle is XmlSchemaGroupBase)
      {
        XmlSchemaGroupBase gb = (XmlSchemaGroupBase)particle;
        for (XmlSchemaObjectEnumerator en = gb.Items.GetEnumerator(); en.MoveNext(); )
        {
          XmlSchemaParticle xsp = (XmlSchemaParticle)en.Current;
          TraverseParticle(parent, xsp, indent + "\t");
        }
      }
      else
      {
        XmlSchemaElement e = particle as XmlSchemaElement;
        // When the particle is not an element and the parent's name is empty, the parent's own
        // schema element is used, so a node for it is added under the parent; otherwise nothing is
        // added.
        if (e == null)
        {
          if (parent.QName == XmlQualifiedName.Empty)
          {
            e = parent.xso as XmlSchemaElement;
          }
          if (e == null)
          {
            return;
          }
        }
        // A worklist: the for loop rereads Count, so attributes appended while expanding an
        // attribute group reference are handled in the same pass.
        ArrayList unhandled = new ArrayList();
        Element node = new Element(e, e.QualifiedName);
        TrackElement(node);
        parent.AddElement(node);
        XmlSchemaComplexType ct = e.ElementType as XmlSchemaComplexType;
        if (ct != null)
        {
          // Child elements are built before attributes, and recursion follows the schema's nesting
          // of complex types.
          TraverseParticle(node, ct.ContentTypeParticle, indent + "\t");
          if (ct.ContentModel is XmlSchemaSimpleContent)
          {
            XmlSchemaSimpleContent sc = (XmlSchemaSimpleContent)ct.ContentModel;
            if (sc.Content is XmlSchemaSimpleContentExtension)
            {
              XmlSchemaSimpleContentExtension scex = (XmlSchemaSimpleContentExtension)sc.Content;
              // Simple content takes its value type from the extension's base, for example
              // xs:decimal, and the extension's attributes are queued before the complex type's
              // own.
              node.SetType(FindType(scex.BaseTypeName));
              unhandled.AddRange(scex.Attributes);
            }
          }
          unhandled.AddRange(ct.Attributes);
          for (int i = 0; i < unhandled.Count; i++)
          {
            Object o = unhandled[i];
            XmlSchemaAttribute xsa = o as XmlSchemaAttribute;
            if (xsa != null)
            {
              Type type = null;
              // An empty type name means the attribute's type is inline; it gets a Type only when
              // that type is a restriction, and otherwise stays null.
              if (xsa.SchemaTypeName.IsEmpty)
              {
                XmlSchemaSimpleType sst = xsa.AttributeType as XmlSchemaSimpleType;
                if (sst != null)
                {
                  type = Type.Create(sst.Content);
                }
              }
              else
              {
                type = FindType(xsa.SchemaTypeName);
              }
              node.AddAttribute(new Attribute(xsa, xsa.QualifiedName, type));
            }
            else if (o is XmlSchemaAttributeGroupRef)
            {
              // Looks up the referenced group in the compiled schema and queues its attributes,
              // which may include further group references.
              unhandled.AddRange(((XmlSchemaAttributeGroup)Schema.AttributeGroups[((XmlSchemaAttributeGroupRef)o).RefName]).Attributes);
            }
          }
        }
      }
    }
    /// <summary>
    /// Finds an element by simple name only, so a namespace prefix or brackets must be stripped
    /// first; absent names give null.
    /// </summary>
    public Element FindElement(string name)
    {
      return (Element)Stuff.DictionaryFind(ElementsBySimpleName, name, null);
    }
    /// <summary>
    /// Built from dictionary values, so an element registered under two simple names, like a root,
    /// appears twice.
    /// </summary>
    public Element[] Elements
    {
      get
      {
        return (Element[])new ArrayList(ElementsBySimpleName.Values).ToArray(typeof(Element));
      }
    }
    /// <summary>
    /// Drops everything through the first colon: "ns:item" gives "item", and "a:b:c" gives "b:c".
    /// </summary>
    private static String KillNamespace(String name)
    {
      int i = name.IndexOf(':');
      if (i > -1)
      {
        name = name.Substring(i + 1);
      }
      return name;
    }
    private static String KillQuery(String name)
    {
      String[] parts = RegexHelpers.Matches(name, SplitPart);
      if (parts.Length == 2)
      {
        return parts[0];
      }
      return name;
    }
    /// <summary>
    /// Returns an empty array when there are no brackets; otherwise it returns the SplitQuery
    /// tokens of the bracket text.
    /// </summary>
    private static String[] GetQuery(String name)
    {
      String[] parts = RegexHelpers.Matches(name, SplitPart);
      if (parts.Length != 2)
      {
        return Stuff.Empty.StringArray;
      }
      return RegexHelpers.Matches(parts[1], SplitQuery, true);
    }
    public XmlSchemaNodeTree.NodeBase Find(String xpath)
    {
      var s = xpath;
      String[] parts = s.Split('/');
      int last = parts.Length - 1;
      String lastName = KillQuery(KillNamespace(parts[last]));
      XmlSchemaNodeTree.Element parent = null;
      if (lastName[0] == '@')
      {
        // if they targeted an attribute, look at the preceeding element
        if (last > 0)
        {
          parent = FindElement(KillQuery(KillNamespace(parts[last - 1])));
          if (parent != null)
          {
            XmlSchemaNodeTree.Attribute a = parent.FindAttribute(lastName.Substring(1));
            if (a != null)
            {
              return a;
            }
          }
        }
      }
      else
      {
        XmlSchemaNodeTree.Element te = FindElement(lastName);
        if (te != null)
        {
          return te;
        }
      }
      return null;
    }

    public void Update(XmlDocument d, XmlElement effectiveRoot, string xpath, string val)
    {
      if (effectiveRoot == null)
      {
        throw new ArgumentNullException("effectiveRoot");
      }
      XmlSchemaNodeTree.NodeBase n = Find(xpath);
      if (n == null)
      {
        throw new ArgumentOutOfRangeException("xpath");
      }
      ArrayList path = new ArrayList();
      // Walks Parent links up to a root, then reverses the list so path[0] is the root, which is
      // expected to be effectiveRoot.
      for (var x = n; x != null; x = x.Parent)
      {
        path.Add(x);
      }
      path.Reverse();
      XmlElement we = effectiveRoot;
      Debug.Assert(((XmlSchemaNodeTree.NodeBase)path[0]).QName.Name == we.Name);
      n = (XmlSchemaNodeTree.NodeBase)path[0];
      var parts = xpath.Split('/');
      int i = 0;
      // Skips the empty segments that a leading '/' produces, so i starts at the first named
      // segment.
      for (; (i < parts.Length) && (parts[i].Length == 0); i++)
      { }
      for (int j = 1; j < path.Count; j++)
      {
        bool islast = (j == path.Count - 1);
        n = (XmlSchemaNodeTree.NodeBase)path[j];
        if (n is XmlSchemaNodeTree.Attribute)
        {
          var a = (XmlSchemaNodeTree.Attribute)n;
          we.RemoveAttribute(a.QName.Name);
          if (val != null)
          {
            we.SetAttribute(a.QName.Name, val);
          }
          return;
        }
        else
        {
          var e = (XmlSchemaNodeTree.Element)n;
          String[] constrain = null;
          // A segment's bracket constraint applies only when its name equals the current schema
          // step, and only then does i advance. Otherwise the step has no constraint and the same
          // segment is compared again at the next step.
          if (e.QName.Name == KillQuery(KillNamespace(parts[i])))
          {
            constrain = GetQuery(parts[i++]);
          }
          XmlElement found = null;
          // GetElementsByTagName searches all descendants, not just direct children, and the first
          // match in document order is taken.
          foreach (XmlElement xe in we.GetElementsByTagName(e.QName.Name))
          {
            bool matches = true;
            if (constrain != null)
            {
              // Tokens are read in steps of three: the first is a name and the second its value.
              // Only names starting with '@' are checked, and each needs an attribute with exactly
              // that value.
              for (int l = 0; (l + 1 < constrain.Length) && matches; l += 3)
              {
                var qn = constrain[l];
                var qv = constrain[l + 1];
                if (qn[0] == '@')
                {
                  var xa = xe.Attributes[qn.Substring(1)];
                  if ((xa == null) || (xa.Value != qv))
                  {
                    matches = false;
                  }
                }
              }
            }
            if (matches)
            {
              found = xe;
              break;
            }
          }
          // Removing something that does not exist changes nothing.
          if ((found == null) && (val == null))
          {
            return;
          }
          // Removing the last step deletes the matched element; when an intermediate step matches,
          // the walk continues down to it.
          if (val == null && islast)
          {
            we.RemoveChild(found);
            return;
          }
          if (found == null)
          {
            // The new element uses the schema namespace and is seeded with the constraint's
            // attributes, so it satisfies the same query afterwards.
            found = d.CreateElement(e.QName.Name, e.QName.Namespace);
            if (constrain != null)
            {
              for (int l = 0; l + 1 < constrain.Length; l += 3)
              {
                var qn = constrain[l];
                var qv = constrain[l + 1];
                if (qn[0] == '@')
                {
                  found.SetAttribute(qn.Substring(1), qv);
                }
              }
            }
            we.AppendChild(found);
          }
          if (islast)
          {
            // The final element must hold only text: any child element throws
            // ArgumentOutOfRangeException; otherwise InnerText replaces its content.
            foreach (XmlNode xn in found.ChildNodes)
            {
              if (xn is XmlElement)
              {
                throw new ArgumentOutOfRangeException();
              }
            }
            found.InnerText = val;
            return;
          }
          we = found;
        }
      }
    }
  }
}
