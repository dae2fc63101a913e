using System;
using System.Collections;
using System.Reflection;
using System.Threading;

namespace CalleLix.ZALDETOR
{
    #region TheObject family of interfaces and helper classes
	public interface ITheObject
	{
		object TheObject
		{ get; }
	}

	public sealed class TheObjectBase : ITheObject
	{
		private readonly object theObject;
		public TheObjectBase(object theObject)
		{
			this.theObject=theObject;
		}

		public object TheObject
		{
			get
			{
				return theObject;
			}
		}
	}
    #endregion

    #region Invoke class, reflection helper
    /// <summary>
	/// This class is used to invoke the local machine for NT AND ASP.NET
	/// It is a helper class for doing things like invoke
	/// </summary>
	public sealed class Invoke
	{
		private Invoke()
		{
		}

		private static readonly object[] NoArgs = new object[]{};

		/// <summary>
		/// same a RunWithArgs except takes object array for args
		/// </summary>
		/// <param name="name"></param>
		/// <param name="args"></param>
		/// <returns></returns>
		public static object Constructor(string name, params object[] args)
		{
			object ret=null;
			try
			{
				Type t;
				Assembly ass = Assembly.GetEntryAssembly();
				if (ass==null) ass = Assembly.GetCallingAssembly();
				// Searches the entry assembly (or the calling assembly when there is none) first, then each assembly it references, stopping at
				// the first one that has the type.
				t = ass.GetType(name);
				if (t==null)
				{
					foreach(AssemblyName an in ass.GetReferencedAssemblies())
					{
						ass = Assembly.Load(an.FullName);
						t = ass.GetType(name);
						if (t!=null) break;
					}
				}
				if (t==null)
				{
					throw new TypeLoadException(name);
				}
				ret = Constructor(t,args);
			}
			catch (Exception x)
			{
				// Errors are published and null is returned instead of an exception.
				Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(x);
			}

			return ret;
		}

		/// <summary>
		/// Same as constructor except takes array instead of params
		/// </summary>
		/// <param name="t"></param>
		/// <param name="args"></param>
		/// <returns></returns>
		public static object Constructor(Type t, object[] args)
		{
			object ret=null;
			try
			{
				if (args==null) 
					args=Invoke.NoArgs;

				Type[] ta = new Type[args.Length];
				for (int i=0; i<args.Length; i++)
				{
					// The constructor is matched on the exact runtime types of the arguments, so a
					// null argument throws here and the call returns null.
					ta[i]=args[i].GetType();
				}
				ConstructorInfo cwp = t.GetConstructor(ta);
				ret = cwp.Invoke(args);
			}
			catch (Exception x)
			{
				Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(x);
			}
			return ret;
		}

		/// <summary>
		/// Quick helper to run a method at a given time with dynamic args
		/// </summary>
		/// <param name="baseObj"></param>
		/// <param name="baseType"></param>
		/// <param name="methodName"></param>
		/// <param name="args"></param>
		/// <returns></returns>
		public static object RunWithParams(object baseObj, Type baseType, string methodName, params object[] args)
		{
			return RunWithArgs((TimerThread)null,baseObj,baseType,methodName,args);
		}

		/// <summary>
		/// Same as RunWithParams but allows you to run it into a TimerThread
		/// </summary>
		/// <param name="tt"></param>
		/// <param name="baseObj"></param>
		/// <param name="baseType"></param>
		/// <param name="methodName"></param>
		/// <param name="args"></param>
		/// <returns></returns>
		public static object RunWithParams(TimerThread tt, object baseObj, Type baseType, string methodName, params object[] args)
		{
			return RunWithArgs(tt,baseObj,baseType,methodName,args);
		}

		/// <summary>
		/// Same as constructor except takes array instead of params
		/// </summary>
		/// <param name="baseObj"></param>
		/// <param name="baseType"></param>
		/// <param name="methodName"></param>
		/// <param name="args"></param>
		/// <returns></returns>
		public static object RunWithArgs(object baseObj, Type baseType, string methodName, object[] args)
		{
			return RunWithArgs((TimerThread)null,baseObj,baseType,methodName,args);
		}

		private class RunArgs
		{
			public readonly object baseObj;
			public readonly Type baseType;
			public readonly string methodName;
			public readonly object[] args;
			public readonly ManualResetEvent w;

			public object ret;

			public RunArgs(object baseObj, Type baseType, string methodName, object[] args, bool SignalWhenDone)
			{
				this.baseObj=baseObj;
				this.baseType=baseType;
				this.methodName=methodName;
				this.args=args;
				if (SignalWhenDone)
				{
					w = new ManualResetEvent(false);
				}
				else
				{
					w = null;
				}
			}

			public void Signal()
			{
				if (w!=null) w.Set();
			}
		}

		/// <summary>
		/// Same as constructor except takes array instead of params
		/// </summary>
		/// <param name="tt"></param>
		/// <param name="baseObj"></param>
		/// <param name="baseType"></param>
		/// <param name="methodName"></param>
		/// <param name="args"></param>
		/// <returns></returns>
		public static object RunWithArgs(TimerThread tt, object baseObj, Type baseType, string methodName, object[] args)
		{
			// The wait event is only created when a TimerThread is given, because only that path
			// waits on it.
			RunArgs ra = new RunArgs(baseObj,baseType,methodName,args,tt != null);
			if (tt==null)
			{
				Invoke.RunTT(0,ra);
			}
			else
			{
				tt.Add(new TimerThread.TimerThreadCallback(RunTT),ra);
				// Blocks the caller until RunTT has run on the timer thread and signalled.
				ra.w.WaitOne();
			}
			return ra.ret;
		}

		private static bool RunTT(int tc, object state)
		{
			RunArgs ra=(RunArgs)state;
			try
			{
				// With no instance, only public static methods are searched first; otherwise the
				// default lookup is used.
				BindingFlags bf = (ra.baseObj==null) ? (BindingFlags.Static | BindingFlags.Public) : BindingFlags.Default;
				MethodInfo mi=ra.baseType.GetMethod(ra.methodName,bf);
				if (mi==null) mi=ra.baseType.GetMethod(ra.methodName);	//This is for legacy where previous broken code made these "public"
				ra.ret = mi.Invoke(ra.baseObj, ra.args);
			}
			catch (Exception x)
			{
				Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(x);
				// The exception is returned as the result, so callers get an exception object
				// instead of a throw.
				ra.ret = x;
			}
			ra.Signal();
			// Returning false means this runs only once when queued on the timer thread.
			return false;
		}

		/// <summary>
		/// Runs all permutations of the function
		/// </summary>
		/// <param name="baseObj"></param>
		/// <param name="methodName"></param>
		/// <param name="args"></param>
		public static IList RunChoose(object baseObj, string methodName, params object[] args)
		{
			return RunChoose_p(baseObj,baseObj.GetType(),methodName,0,args);
		}

		/// <summary>
		/// Helper method for RunChoose, do not call
		/// </summary>
		/// <param name="baseObj"></param>
		/// <param name="args"></param>
		private static IList RunChoose_p(object baseObj, Type baseType, string methodName, int x, params object[] args)
		{
			ArrayList alRetVal = new ArrayList();
			bool lastArg = (x == args.Length-1);
			object[] newArgs = (object[])args.Clone();
			object[] arg = (object[])args[x];
			for (int i=0; i<arg.Length; i++)
			{
				newArgs[x]=arg[i];
				if (lastArg)
				{
					DebugMessages.WriteLine("Calling {0}.{1}({2})", baseType.FullName, methodName, Format.List(newArgs, ", "));
					alRetVal.Add(RunWithArgs(baseObj,baseType,methodName, newArgs));
				}
				else
				{
					alRetVal.AddRange(RunChoose_p(baseObj, baseType, methodName, x+1, newArgs));
				}
			}
			return alRetVal;
		}
    }
    #endregion
}
