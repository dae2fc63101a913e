/*
 * A fixed-capacity stack on a circular array, holding count items from index first and wrapping
 * modulo max. Pushing onto a full stack overwrites the oldest item and returns it.
 */
using System;
using System.Collections;
using System.Diagnostics;

namespace CalleLix.ZALDETOR
{
	public class Stacky 
	{
		public readonly object[] os;
		public readonly int max;
		public int first;

		public Stacky(int max)
		{
			os = new object[max];
			this.max = max;
		}

		private int count;
		public int Count
		{
			get
			{
				return count;
			}
		}

		public object Pop()
		{
			if (count==0) throw new InvalidOperationException("There is nothing to pop!");
			// The top item sits at (first+count-1) mod max, and decrementing count first reads
			// that slot.
			return os[(first+(--count))%max];
		}

		public object Push(object o)
		{
			object ret = null;
			if (count<max)
			{
				os[(first+count++)%max] = o;
			}
			else
			{
				// When the stack is full, the oldest slot is reused and first advances. With max 3
				// holding a, b and c, pushing d returns a, and List then gives b, c, d.
				ret = os[first];
				os[first++] = o;
				if (first==max) first = 0;
			}
			return ret;
		}

		public IList List()
		{
			return List(this.first,this.count);
		}

		private IList List(int F, int C)
		{
			object[] list = new object[C];
			try
			{
				// Copies in at most two pieces: from F to the end of the array, then the wrapped
				// part from index 0.
				int c = Math.Min(max-F,list.Length);
				if (c>0) Array.Copy(os,F,list,0,c);
				if (F+list.Length>max)
					Array.Copy(os,0,list,c,list.Length-c);
			}
			catch (Exception e)
			{
				Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(e);
			}
			return list;
		}

		public IList Peek(int n)
		{
			if (n > Count) throw new ArgumentOutOfRangeException("n cannot be > Count");
			// Peek returns the top n items, ordered from oldest to newest.
			int begin = first + Count - n;
			if (begin >= max) begin -= max;
			return List(begin, n);
		}

		[Conditional("DEBUG")]
		public static void Test()
		{
			Stacky s = new Stacky(53);
			for (int i=0; i<500; ++i)
			{
				if (1==Stuff.random.Next(3) && s.Count>0)
				{
					s.Pop();
				}
				else
				{
					s.Push(i+1);
				}
			}
			foreach (object o in s.List())
			{}
		}
	}
}
