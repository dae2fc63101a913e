/*
 * Builds a Windows Forms input form from an XML schema by walking its top-level elements
 * recursively. A complex type becomes a heading followed by one control for each attribute and
 * each element of a sequence, indented 20 pixels further. A leaf type maps to a string, boolean,
 * date-time or integer control, or to a group box when the field has no type. The vertical
 * position is passed by reference through every call, so each control created moves later ones
 * down. Each control's Tag holds the Field for its schema node, and errors are published through
 * the exception manager instead of reaching the caller.
 */
using System;
using Microsoft.Win32;
using System.Xml;
using System.Xml.Schema;
using Microsoft.ApplicationBlocks.ExceptionManagement;

using System.Windows.Forms;


namespace CalleLix.ZALDETOR.Forms
{
public class XmlSchemaForm
{
  /// <summary>
  /// The schema whose top-level Items are walked by the public CreateForm overloads.
  /// </summary>
  protected XmlSchema xs;


    /// <summary>
    /// Thrown by the collection walk when a top-level schema item is not an element; the public
    /// CreateForm catches and publishes it, and no later items are processed.
    /// </summary>
    [Serializable]

  public class XmlSchemaFormException : ZaldetorException
  {
    public XmlSchemaFormException(string message) : base(message) { }
  }

  public XmlSchemaForm(XmlSchema xs)
  {
    this.xs = xs;
  }


 
  /// <summary>
  /// Describes the schema node behind one control. It is stored in the control's Tag, so code
  /// reading the form can map each control back to its qualified name, dotted ID and kind.
  /// </summary>
  public class Field
  {
    public readonly XmlQualifiedName qn;
    public readonly string Title;
    public readonly string ID;
    public string Type;
    public readonly bool IsAttribute;

    public Field(XmlQualifiedName qn, string ID, string Title, string Type, bool IsAttribute)
    {
      this.ID = ID;
      this.qn = qn;
      this.Title = Title;
      this.Type = Type;
      this.IsAttribute = IsAttribute;
    }
  }


  /// <summary>
  /// When set, replaces FormStuff.CreateWhatever for the typed leaf controls only; headings and
  /// group boxes always come from FormStuff.
  /// </summary>
  public FormStuff.DCreateWhatever dCreateWhatever=null;
  
  Control CreateWhatever( Control cParent, string ID, string name, Type t, object options, object val, bool Enabled, int x, ref int y)
  {
	  return dCreateWhatever == null ? FormStuff.CreateWhatever(cParent, ID, name, t, options, val, Enabled, x, ref y) : dCreateWhatever( cParent, ID, name, t, options, val, Enabled, x, ref y);
  }



  /// <summary>
  /// Nesting example: a top-level element's heading sits at x, its attributes and sequence children
  /// at x+20, and a complex child's own fields at x+40. Because x is a by-value copy, the indent
  /// does not leak back to siblings.
  /// </summary>
  protected virtual void CreateForm(XmlSchemaElement el, XmlSchemaComplexType t, Control cParent, int x, ref int y)
  {
    if (cParent != null)
    {
      FormStuff.CreateHeading(cParent, el.Name, x, ref y);
    }

    Field f = new Field(el.QualifiedName, el.Name, el.Name, null, false);
    x+=20;


    foreach(XmlSchemaObject ao in t.Attributes)
    {
      XmlSchemaAttribute at = ao as XmlSchemaAttribute;
      if (at == null) continue;
      string ty = at.SchemaTypeName.Name;
      // An msdata:DataType annotation overrides the schema type name. It is matched on the literal
      // prefixed name, so a different prefix for the same namespace is not recognised.
      if (at.UnhandledAttributes != null) 
      {
        foreach( XmlAttribute xmlAt in at.UnhandledAttributes)
        {
          if (xmlAt.Name == "msdata:DataType")
          {
            ty = xmlAt.Value;
            break;
          }
        }
      }

      f = new Field(at.QualifiedName, el.Name + "." + at.Name, at.Name, ty, true);
      // An attribute with no named type carries an inline simple type, which is resolved through
      // its restriction.
      if (at.SchemaTypeName.IsEmpty)
      {
        CreateControl(at.SchemaType, f, cParent, null, x, ref y);
      }
      else
      {
        CreateControl(f, cParent, null, x, ref y);
      }

    }





    // Only sequence content produces child controls. Group references, choices and all-groups
    // return without adding anything.
    XmlSchemaParticle p = t.Particle;

    if( (p != null) &&  p is XmlSchemaGroupRef)
    { 
      return;
    }
    else if( (p != null) && (p is XmlSchemaChoice) )
    {
      return;
    }
    else if( (p != null) && (p is XmlSchemaAll) )
    {
      return;
    }
    else if( (p != null) && (p is XmlSchemaSequence) )
    {
      XmlSchemaSequence seq = (XmlSchemaSequence)p;
      foreach(XmlSchemaObject so in seq.Items)
      {
        XmlSchemaElement o = so as XmlSchemaElement;
        if (o == null) continue;
        CreateForm(o, cParent, x, ref y);
      }
    }
  }




  /// <summary>
  /// Only restriction content is handled; list and union types create no control. Example: a
  /// restriction on xs:string with enumerations "red" and "blue" sets Type to "string" and passes
  /// ["red","blue"] as the options.
  /// </summary>
  protected virtual void CreateControl(XmlSchemaSimpleType t, Field f, Control cParent, object options, int x, ref int y)
  {

    XmlSchemaSimpleTypeContent c = t.Content;
    if ((c != null) && (c is XmlSchemaSimpleTypeRestriction))
    {
      XmlSchemaSimpleTypeRestriction r = (XmlSchemaSimpleTypeRestriction)c;
      f.Type = r.BaseTypeName.Name;

      System.Collections.ArrayList al = new System.Collections.ArrayList();   // string of possible values
      foreach(XmlSchemaFacet facet in r.Facets)
      {
        if (facet is XmlSchemaEnumerationFacet)
        {
          XmlSchemaEnumerationFacet ef = (XmlSchemaEnumerationFacet)facet;
          al.Add(ef.Value);
        }
      }
      CreateControl(f, cParent, al, x, ref y);
    }
  }


    
  protected virtual Control CreateControl(Field f, Control cParent, object options, int x, ref int y)
  {
    Control c = null;
    string ID = f.ID;

    // Matching is on the bare local type name. Every name not listed, such as "int", "decimal" or
    // an msdata value, falls into the integer branch.
    switch (f.Type)
    {
        case "string":
          c = CreateWhatever(cParent, ID, f.Title, typeof(string), options,"", true, x, ref y);
          break;
        case "boolean":
          c = CreateWhatever(cParent, ID, f.Title, typeof(bool), options, "", true, x, ref y);
          break;
        case "dateTime":
          c = CreateWhatever(cParent, ID, f.Title, typeof(DateTime), options, "", true, x, ref y);
          break;
        case null:
          c = FormStuff.CreateGroupBox(cParent, ID, f.Title, x, ref y);
          break;
        default:
          c = CreateWhatever(cParent, ID, f.Title, typeof(int), options, "", true, x, ref y);
          break;
    }

    if (c != null)
    {
      // Attaching the Field lets later code recover the schema node from any created control.
      c.Tag = f;
    }

    return c;
  }




  protected void CreateForm(XmlSchemaElement el, Control cParent, int x, ref int y)
  {
    DebugMessages.WriteLine("Found {0} type {1}", el.Name, el.SchemaType);

    // A complex type, inline, or named or reached through an element ref as the schema compiled
    // it, gives nested fields; anyType (an untyped element's) does not. Named simple types land in
    // the final branch and use the type name; inline simple types are skipped.
    XmlSchemaComplexType ct = (el.SchemaType ?? el.ElementSchemaType) as XmlSchemaComplexType;
    if (ct != null && XmlTypeCode.Item != ct.TypeCode)
    {
      CreateForm(el, ct, cParent, x, ref y);
    }
    else if (el.SchemaType is XmlSchemaSimpleType)
    {
    }
    else
    {
      Field f = new Field(el.QualifiedName, el.Name, el.Name, el.SchemaTypeName.Name, false);
      CreateControl(f, cParent, null, x, ref y);
    }
  }




  protected void CreateForm(XmlSchemaObjectCollection col, Control cParent, int x, ref int y)
  {
    foreach(Object o in col)
    {
      if (o is XmlSchemaElement)
      {
        CreateForm((XmlSchemaElement)o, cParent, x, ref y);
      }
      else
      {
        // A top-level item that is not an element, such as a named type, aborts the remaining
        // walk.
        throw new XmlSchemaFormException(string.Format("Don't know how to handle type={0}", o.GetType()));
      }
    }
  }


  public void CreateForm(Control cParent, int x, ref int y)
  {
    try
    {

      if (cParent != null)
      {
	  		// Suspending layout while many controls are added lets a single layout pass run at
	  		// ResumeLayout(true).
	  		cParent.SuspendLayout();
      }

      CreateForm(xs.Items, cParent, x, ref y);


      if (cParent != null)
      {
	  		cParent.ResumeLayout(true);
      }
    }
    catch(Exception ex)
    {
        ExceptionManager.Publish(ex);
    }
  }

  public Control CreateForm()
  {
    Panel p = null;

    try
    {
      p = new Panel();

      int x=FormStuff.xStart;
      int y=FormStuff.yStart;
      // AutoScroll lets the panel scroll when the generated fields run past its visible height.
      p.AutoScroll = true;

		  CreateForm(p, x, ref y);
    }
    catch(Exception ex)
    {
        ExceptionManager.Publish(ex);
    }

    return p;
  }


}}
