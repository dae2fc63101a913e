/*
 * Marks fields, properties and methods of an object as tasks to show in a task pane. Gather
 * reflects over an object's public instance members and binds each attribute to its member and to
 * that object. It keeps only the applicable attributes and sorts them by group, then text. A field
 * or property gets a VarInfo for reading and writing its value; a method gets a MethodInfo that
 * Invoke calls on the same object.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Reflection;
using CalleLix.ZALDETOR;

namespace CalleLix.Swapper.Swapper
{
	/// <summary>
	/// Summary description for TaskAttribute.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field|AttributeTargets.Method|AttributeTargets.Property)]
	public class TaskAttribute : System.Attribute, IComparable
	{
    #region Common Constants
    public sealed class CommonGroupNames
    {
      public const string PageTasks = "Page Tasks";
      public const string ItemTasks = "Item Tasks";

      private CommonGroupNames() {}
    }
    #endregion

    public readonly string GroupName;
    private string Text_p;
    public readonly int ImageIndex;
    
    public TaskAttribute() : this("") { }
    public TaskAttribute(string groupName) : this(groupName,null,null) { }
    public TaskAttribute(string groupName, string text) : this(groupName,text,null) { }
    public TaskAttribute(string groupName, string text, string conditionVarName) : this(groupName,text,conditionVarName,-1) { }
    public TaskAttribute(string groupName, string text, string conditionVarName, int imageIndex) : this(groupName,text,conditionVarName,imageIndex,null) { }
    public TaskAttribute(string groupName, string text, string conditionVarName, int imageIndex, string applicabilityVarName)
    {
      this.GroupName = groupName;
      this.ConditionVarName = conditionVarName;
      this.ApplicabilityVarName = applicabilityVarName;
      this.Text_p = text;
      this.ImageIndex = imageIndex;
    }
    #region Object Properties Implementation

    /// <summary>
    /// Falls back to the name of the member that Gather bound this attribute to.
    /// </summary>
    public string Text
    {
      get 
      { 
        if (this.Text_p != null) return this.Text_p;
        return MemberInfo.Name;
      }
    }

    private MemberInfo MemberInfo_p;

    public MemberInfo MemberInfo
    {
      get { return MemberInfo_p; }
    }

    #endregion

    #region Field, Property or Method Implementation

    private VarInfo vi_p;

    public VarInfo vi
    {
      get { return this.vi_p; }
    }

    /// <summary>
    /// Expects the bound member to hold a bool and writes back its negation.
    /// </summary>
    public void Toggle()
    {
      vi.Val = !((bool)vi.Val);
    }

    private MethodInfo MethodInfo_p;
    public MethodInfo MethodInfo
    {
      get { return MethodInfo_p; }
    }

    #endregion

    #region Applicability
    private Object Context_p;
    public object Context
    {
      get { return Context_p; }
    }

    /// <summary>
    /// Calls the bound method on Context with an empty argument list, so only parameterless methods
    /// fit.
    /// </summary>
    public void Invoke()
    {
      MethodInfo.Invoke(this.Context,Stuff.Empty.ObjectArray);
    }

    private CalleLix.ZALDETOR.Ternary IsApplicable_p = Ternary.DontKnow;
    private readonly string ConditionVarName;
    public VarInfo ConditionVarInfo = null;
    private readonly string ApplicabilityVarName;
    /// <summary>
    /// Computed once and then cached. With no ApplicabilityVarName the task is applicable;
    /// otherwise the first member of that name on Context is read as a bool. Later changes to that
    /// member are not seen.
    /// </summary>
    public bool IsApplicable
    {
      get
      {
        if (IsApplicable_p == Ternary.DontKnow)
        {
          if (ApplicabilityVarName == null)
          {
            IsApplicable_p = Ternary.True;
          }
          else
          {
            VarInfo vi = new VarInfo(Context,Context.GetType().GetMember(ApplicabilityVarName)[0]);
            IsApplicable_p = ((bool)vi.Val) ? Ternary.True:Ternary.False;
          }
        }
        return IsApplicable_p == Ternary.True;
      }
    }
    #endregion
    #region IComparable Implementation
    /// <summary>
    /// Orders by GroupName, then by Text, using string CompareTo; obj must be a TaskAttribute.
    /// </summary>
    public int CompareTo(object obj)
    {
      TaskAttribute cta = (TaskAttribute)obj; 
      int r = GroupName.CompareTo(cta.GroupName);
      if (r==0)
      {
        r = Text.CompareTo(cta.Text);
      }
      return r;
    }
    #endregion
    #region Core Implementation
    public static TaskAttribute[] Gather(object context)
    {
      if (context == null)
      {
        throw new ArgumentNullException("context");
      }
      ArrayList al = new ArrayList();
      Type t = context.GetType();
      MemberInfo[] mis = t.GetMembers(System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.GetField|System.Reflection.BindingFlags.SetField|System.Reflection.BindingFlags.GetProperty|System.Reflection.BindingFlags.SetProperty);
      foreach (MemberInfo mi in mis)
      {
        Object[] objs = mi.GetCustomAttributes(typeof(TaskAttribute),false);
        if (objs.Length == 0) continue;
        foreach (TaskAttribute ta in objs)
        {
          // Other member kinds get neither a VarInfo nor a MethodInfo. A method is looked up again
          // by name on the type.
          switch (mi.MemberType)
          {
            case MemberTypes.Field:
            case MemberTypes.Property:
              ta.vi_p = new VarInfo(context,mi);
              break;
            case MemberTypes.Method:
              ta.MethodInfo_p = t.GetMethod(mi.Name);
              break;
          }
          ta.MemberInfo_p = mi;
          ta.Context_p = context;
          // ConditionVarInfo lets TaskPaneGuts enable the task only while the named bool member is
          // true.
          if (ta.ConditionVarName!=null)
          {
            MemberInfo[] conditionVars = t.GetMember(ta.ConditionVarName);
            ta.ConditionVarInfo = new VarInfo(context,t.GetMember(ta.ConditionVarName)[0]);
          }
          if (ta.IsApplicable) al.Add(ta);
        }
      }
      // Sorting keeps each group's tasks together, which TaskPaneGuts relies on to emit one
      // heading per group.
      al.Sort();
      return (TaskAttribute[])al.ToArray(typeof(TaskAttribute));
    }
    #endregion
  }
}
