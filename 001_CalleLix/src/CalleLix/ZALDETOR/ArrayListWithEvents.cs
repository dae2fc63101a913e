using System;
using System.Collections;

namespace CalleLix.ZALDETOR
{
	/// <summary>
	/// An ArrayList that raises Added and Removed, each with the items concerned, after every
	/// change that adds or removes items (Add, AddRange, Insert, InsertRange, Remove, RemoveAt,
	/// RemoveRange, Clear, and setting an item, which removes the old one and adds the new one).
	/// Built with an element type, it refuses items of any other type.
	/// </summary>
	public class ArrayListWithEvents : ArrayList
	{
		private readonly Type elementType;

		public event Stuff.CollectionEventHandler Added;
		public event Stuff.CollectionEventHandler Removed;

		public ArrayListWithEvents() : this(null)
		{
		}

		public ArrayListWithEvents(Type elementType)
		{
			this.elementType = elementType;
		}

		private void Check(object value)
		{
			if (elementType != null && value != null && !elementType.IsInstanceOfType(value))
			{
				throw new ArgumentException(string.Format("Item of type {0} where {1} is required", value.GetType(), elementType), "value");
			}
		}

		private object[] CheckAll(ICollection c)
		{
			object[] items = new object[c.Count];
			c.CopyTo(items, 0);
			foreach (object o in items) Check(o);
			return items;
		}

		protected virtual void OnAdded(ICollection items)
		{
			if (Added != null) Added(this, new Stuff.CollectionEventArgs(items));
		}

		protected virtual void OnRemoved(ICollection items)
		{
			if (Removed != null) Removed(this, new Stuff.CollectionEventArgs(items));
		}

		public override int Add(object value)
		{
			Check(value);
			int i = base.Add(value);
			OnAdded(new object[] { value });
			return i;
		}

		public override void AddRange(ICollection c)
		{
			InsertRange(Count, c);
		}

		public override void Insert(int index, object value)
		{
			Check(value);
			base.Insert(index, value);
			OnAdded(new object[] { value });
		}

		public override void InsertRange(int index, ICollection c)
		{
			object[] items = CheckAll(c);
			base.InsertRange(index, items);
			if (items.Length > 0) OnAdded(items);
		}

		public override void Remove(object obj)
		{
			int i = IndexOf(obj);
			if (i >= 0) RemoveAt(i);
		}

		public override void RemoveAt(int index)
		{
			object o = base[index];
			base.RemoveAt(index);
			OnRemoved(new object[] { o });
		}

		public override void RemoveRange(int index, int count)
		{
			object[] items = new object[count];
			base.CopyTo(index, items, 0, count);
			base.RemoveRange(index, count);
			if (items.Length > 0) OnRemoved(items);
		}

		public override void Clear()
		{
			object[] items = base.ToArray();
			base.Clear();
			if (items.Length > 0) OnRemoved(items);
		}

		public override object this[int index]
		{
			get { return base[index]; }
			set
			{
				Check(value);
				object old = base[index];
				base[index] = value;
				OnRemoved(new object[] { old });
				OnAdded(new object[] { value });
			}
		}
	}
}
