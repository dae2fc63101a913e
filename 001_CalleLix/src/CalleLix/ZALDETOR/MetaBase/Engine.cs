using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using Microsoft.ApplicationBlocks.ExceptionManagement;

namespace CalleLix.ZALDETOR.MetaBase
{
	public class Engine
	{

		public Stats stats = new Stats();

		/// <summary>
		/// Guards b: Add takes it for writing; Select, GetKeys, Fields and ToString take it for
		/// reading.
		/// </summary>
		protected readonly ReaderWriterLock rwl = new ReaderWriterLock();

		public readonly CalleLix.ZALDETOR.MetaBase.Backend b = new CalleLix.ZALDETOR.MetaBase.Backend();

		/// <summary>
		/// Strings go to the string overload; other values pass through ToString and
		/// Convert.ToInt64, so the int 42 becomes 42L. A value such as 1.5 or null throws inside
		/// the try and is only counted, and nothing is stored.
		/// </summary>
		public void Add(string Fullname, object Value, object Store)
		{
			if (Value is string)
			{
				Add(Fullname, (string)Value, Store);
				return;
			}
			try
			{
				long v = Convert.ToInt64(Value.ToString()); // Might throw
				Add(Fullname, v, Store);
			}
			catch (Exception) { stats.Increment("Add(object) Exceptions", 1); }
		}

		public void Add(string Fullname, string Value, object Store) { Add(Fullname, new string[] { Value }, Store); }

		public void Add(string Fullname, string[] Values, object Store)
		{
			// The whole batch is written under one writer lock, so readers see either none of it
			// or, unless an exception stops it partway, all of it.
			rwl.AcquireWriterLock(Timeout.Infinite);
			int startTicks = System.Environment.TickCount;
			try
			{
				// Values reach the Backend last first.
				for (int i = Values.Length - 1; i >= 0; i--) b.Add(Fullname, Values[i], Store);
			}
			catch (Exception exc) { ExceptionManager.Publish(exc); stats.Increment("Add(string) Exceptions", 1); }
			// Timing starts after the lock is acquired, so lock waits are excluded. Because the
			// catch swallows every exception, the release below is always reached; a narrower
			// catch would leave the writer lock held.
			startTicks = System.Environment.TickCount - startTicks;
			rwl.ReleaseWriterLock();
			stats.Increment("Add(string) Ticks", startTicks, startTicks);
			stats.Increment("Add(string) Calls", 1, startTicks);
			stats.Increment("Add(string) Units", Values.Length, startTicks);
		}

		public void Add(string Fullname, long Value, object Store)
		{
			rwl.AcquireWriterLock(Timeout.Infinite);
			int startTicks = System.Environment.TickCount;
			try { b.Add(Fullname, Value, Store); }
			catch (Exception exc) { ExceptionManager.Publish(exc); stats.Increment("Add(num) Exceptions", 1); }
			startTicks = System.Environment.TickCount - startTicks;
			rwl.ReleaseWriterLock();
			stats.Increment("Add(num) Ticks", startTicks, startTicks);
			stats.Increment("Add(num) Calls", 1, startTicks);
		}

		/// <summary>
		/// Returns local file IDs that match the given query
		/// </summary>
		public ICollection Select(XmlNode q) { return Select(q, Vs.MaxCost); }

		/// <summary>
		/// Malformed XML makes LoadXml throw to the caller, since that call sits outside any catch.
		/// </summary>
		public ICollection Select(string xml)
		{
			XmlDocument xd = new XmlDocument();
			xd.LoadXml(xml);
			return Select(xd.DocumentElement);
		}

		/// <summary>
		/// A failed query is logged and counted, and returns the same empty list as a query with no
		/// matches.
		/// </summary>
		public ICollection Select(XmlNode q, int MaxCost)
		{
			ICollection ret = Stuff.Empty.listEmpty;
			rwl.AcquireReaderLock(Timeout.Infinite);
			int startTicks = System.Environment.TickCount;
			try { ret = Select2(q, MaxCost); }
			catch (Exception exc)
			{
				DebugMessages.WriteException(exc, q.OuterXml);
				stats.Increment("Select Exceptions", 1);
				stats.Increment(string.Format("Select Exception: {0}", exc.Message), 1);
			}
			startTicks = System.Environment.TickCount - startTicks;
			rwl.ReleaseReaderLock();
			stats.Increment("Select Ticks", startTicks, startTicks);
			stats.Increment("Select Calls", 1, startTicks);
			stats.Increment("Select Results", ret.Count, startTicks);
			return ret;
		}

		/// <summary>
		/// Goes straight to the Backend with no cost limit, and the cost it reports is discarded.
		/// </summary>
		public ICollection Select(string name, string[] Vals, Op op)
		{
			int cost;
			ICollection ret = Stuff.Empty.listEmpty;
			rwl.AcquireReaderLock(Timeout.Infinite);
			int startTicks = System.Environment.TickCount;
			try { ret = b.Get(name, Vals, op, out cost); }
			catch (Exception exc)
			{
				ExceptionManager.Publish(exc);
				stats.Increment("SelectSimple Exceptions", 1);
				stats.Increment(string.Format("SelectSimple Exception: {0}", exc.Message), 1);
			}
			startTicks = System.Environment.TickCount - startTicks;
			rwl.ReleaseReaderLock();
			stats.Increment("SelectSimple Ticks", startTicks, startTicks);
			stats.Increment("SelectSimple Calls", 1, startTicks);
			stats.Increment("SelectSimple Results", ret.Count, startTicks);
			return ret;
		}

		protected ICollection Select2(XmlNode q, int MaxCost)
		{
			// The parse is case-sensitive, so an unknown element name throws ArgumentException,
			// which the calling Select catches.
			Node qt = (Node)Enum.Parse(typeof(Node), q.Name, false);
			if (Node.XQ != qt) throw new EngineException("XQ Node expected");
			int CostSoFar = 0;
			ICollection ret = Stuff.Empty.listEmpty;
			if (1 == q.ChildNodes.Count) ret = Select2(q.ChildNodes[0], MaxCost, ref CostSoFar, 0);
			else throw new EngineException("XQ does not have exactly 1 child node");
			return ret;
		}

		/// <summary>
		/// Enforces select semantics.
		/// </summary>
		protected ICollection Select2(XmlNode q, int MaxCost, ref int CostSoFar, int Level)
		{
			// Simple check for excessive cost code
			++CostSoFar;
			if (CostSoFar >= MaxCost) throw new EngineException("Cost>MaxCost");
			Node qt = (Node)Enum.Parse(typeof(Node), q.Name, false);
			ICollection ret = Stuff.Empty.listEmpty;
			if (Node.I == qt || Node.U == qt) // One for union and other for intersection
			{
				XmlNodeList children = q.ChildNodes;
				for (int i = 0; i < children.Count; i++)
				{
					XmlNode cur = children[i];
					if (0 == i) ret = Select2(cur, MaxCost, ref CostSoFar, Level + 1);
					else
					{
						ICollection theNext = Select2(cur, MaxCost, ref CostSoFar, Level + 1);
						switch (qt)
						{
							case Node.I:
								ret = Stuff.Intersect(ret, theNext);
								break;
							case Node.U:
								ret = Stuff.Union(ret, theNext);
								break;
						}
					}
				}
			}
			else if (Node.S == qt) // for select
			{
				// Attribute names come from the SelectParams member names, so renaming a member
				// changes the XML expected. Example: <S n="m.g.size" v="100" v2="200" o="b"/>
				// gives Vals {"100","200"} and Op.b.
				string n = GetAttr(q, Enum.GetName(typeof(SelectParams), SelectParams.n));
				string v = GetAttr(q, Enum.GetName(typeof(SelectParams), SelectParams.v));
				string v2 = GetAttr(q, Enum.GetName(typeof(SelectParams), SelectParams.v2));
				string o = GetAttr(q, Enum.GetName(typeof(SelectParams), SelectParams.o));
				if ((null == n) | (null == v) | (null == o)) throw new EngineException("Either the name, value, or op was missing");
				string[] Vals = (null == v2) ? new string[] { v } : new string[] { v, v2 };
				// An op outside the Op names throws ArgumentException.
				Op op = (Op)Enum.Parse(typeof(Op), o);
				int tmpCost;
				ret = b.Get(n, Vals, op, out tmpCost);
				CostSoFar += tmpCost;
			}
			else throw new EngineException(string.Format("Node type {0} was seen but not expected", qt));
			return ret;
		}

		#region StandardHelperStuffs
		private static string GetAttr(XmlNode n, string Attr)
		{
			XmlAttribute xa = n.Attributes[Attr];
			// Returns null when the attribute is absent, which the S branch reports as missing.
			return (null == xa) ? null : xa.Value;
		}
		#endregion

		public ICollection GetKeys(string Fullname)
		{
			rwl.AcquireReaderLock(Timeout.Infinite);
			// The keys are copied under the reader lock, so the caller can enumerate them after it
			// is released; Fields does the same.
			ArrayList ret = new ArrayList(b.GetKeys(Fullname));
			rwl.ReleaseReaderLock();
			return ret;
		}

		public ICollection Fields
		{
			get
			{
				rwl.AcquireReaderLock(Timeout.Infinite);
				ICollection ret = new ArrayList(b.Fields);
				rwl.ReleaseReaderLock();
				return ret;
			}
		}

		private class Vs
		{
			/// <summary>
			/// One shared, mutable default limit for every Engine that calls Select without an
			/// explicit MaxCost.
			/// </summary>
			public static int MaxCost = 100;
		}

		public class EngineException : ZaldetorException
		{
			public EngineException(string Message) : base(Message) { }
		}

		public enum Node
		{
			XQ,
			U,
			I,
			S
		}

		public enum Op : int { gte, gt, lte, lt, eq, b }

		public enum SelectParams { n, v, v2, o }

		#region Test
		/// <summary>
		/// Under Conditional("DEBUG"), calls are dropped from builds without that symbol. The
		/// helper records extension, size and MIME type, then sends all lowercased name tokens plus
		/// Stuff.SubStrings(s, 4) of each as a single batch.
		/// </summary>
		[Conditional("DEBUG")]
		static void AddFile(Engine e, string filename, object store)
		{
			FileInfo fi = new FileInfo(filename);
			e.Add("m.g.extension", Path.GetExtension(filename), store);
			e.Add("m.g.size", fi.Length, store);
			e.Add("m.g.mime", ContentTypeStuff.ContentTypeFromFileName(filename), store);
			ArrayList al = new ArrayList();
			foreach (string s in Stuff.TokenizeString(Path.GetFileNameWithoutExtension(filename.ToLower())))
			{
				al.Add(s);
				al.AddRange(Stuff.SubStrings(s, 4));
			}
			e.Add("m.g.name", (string[])al.ToArray(typeof(string)), store);
		}

		[Conditional("DEBUG")]
		static void TestSelect(Engine e, string xml)
		{
			DebugMessages.WriteLine("Test Select vvvvvvvvvvvvvvvvvvvvvvvvvv");
			DebugMessages.WriteLine(xml);
			DebugMessages.WriteLine("=======================");
			try
			{
				int startTicks = System.Environment.TickCount;
				ICollection c = e.Select(xml);
				startTicks = System.Environment.TickCount - startTicks;
				DebugMessages.WriteLine("Query returned {0} results in {1} ms", c.Count, startTicks);
				// Results are cast to string, so each must be one.
				foreach (string s in c) DebugMessages.WriteLine(new LocalFileID(s));
			}
			catch (Exception exc) { ExceptionManager.Publish(exc); }
			DebugMessages.WriteLine("Test Select ^^^^^^^^^^^^^^^^^^^^^^^^^^");
		}
		#endregion

		public override string ToString()
		{
			StringBuilder ret = new StringBuilder();
			ret.Append("<MBE");
			ret.Append(">\n");
			rwl.AcquireReaderLock(Timeout.Infinite);
			try
			{
				// Each Backend type table is indented into the dump; exceptions are published, so
				// the reader lock is still released.
				foreach (Backend.TypeTable tt in b.htNameTypeTable.Values)
				{
					ret.Append(Format.Indent(tt));
					ret.Append("\n");
				}
			}
			catch (Exception exc) { ExceptionManager.Publish(exc); }
			rwl.ReleaseReaderLock();
			ret.Append("</MBE>");
			return ret.ToString();
		}

		/// <summary>
		/// Like the other DEBUG-only helpers, calls to Test disappear from builds without DEBUG.
		/// </summary>
		[Conditional("DEBUG")]
		public static void Test()
		{
			Engine e = new Engine();
			foreach (string fn in Directory.GetFiles(@"C:\Documents and Settings\devuser\Local Settings\Application Data\Morpheus\Shared", "*.*"))
			{
			}
			DebugMessages.WriteBlock("XQ Engine Stats", e.stats);
			DebugMessages.WriteBlock("XQ Engine Stats", e.stats);
		}

	}
}
