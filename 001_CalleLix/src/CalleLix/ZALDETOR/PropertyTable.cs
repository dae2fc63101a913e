using System;
using System.Collections;
using System.ComponentModel;

namespace CalleLix.ZALDETOR
{
	/// <summary>
	/// One property a PropertyTable shows: the field it reads, its type, and the category and
	/// name it is listed under.
	/// </summary>
	public class PropertySpec
	{
		public readonly string FieldName;
		public readonly Type Type;
		public readonly string Category;
		public readonly string DisplayName;

		public PropertySpec(string FieldName, Type Type, string Category, string DisplayName)
		{
			this.FieldName = FieldName;
			this.Type = Type;
			this.Category = Category;
			this.DisplayName = DisplayName;
		}
	}

	/// <summary>
	/// The properties a PropertyTable shows, in order. IsReadOnly makes all of them read-only in
	/// the grid.
	/// </summary>
	public class PropertySpecCollection : CollectionBase
	{
		public bool IsReadOnly;

		public void AddRange(PropertySpec[] specs)
		{
			foreach (PropertySpec spec in specs)
			{
				List.Add(spec);
			}
		}
	}

	/// <summary>
	/// Lets a PropertyGrid show the fields of an IFieldApplicator: give it as SelectedObject and
	/// each PropertySpec in Properties becomes a row whose value is read from (and, unless read
	/// only, written to) the field. PropertiesForAllEntries gives a spec per field, listed under
	/// the part of the field name before the first '.' ("FileInfo.Size" is "Size" under
	/// "FileInfo"; a name without '.' goes under "General").
	/// </summary>
	public class PropertyTable : ICustomTypeDescriptor
	{
		private readonly IFieldApplicator fields;
		private readonly PropertySpecCollection Properties_p = new PropertySpecCollection();

		public PropertyTable(IFieldApplicator fields)
		{
			this.fields = fields;
		}

		public PropertySpecCollection Properties
		{
			get { return Properties_p; }
		}

		/// <summary>
		/// A spec per field name, typed by the field's current value (object when null).
		/// </summary>
		public PropertySpec[] PropertiesForAllEntries
		{
			get
			{
				string[] names = fields.FieldNames;
				PropertySpec[] specs = new PropertySpec[names.Length];
				for (int i = 0; i < names.Length; i++)
				{
					object val;
					fields.FieldGet(names[i], out val);
					int dot = names[i].IndexOf('.');
					specs[i] = new PropertySpec(names[i], (null == val) ? typeof(object) : val.GetType(),
						(dot > 0) ? names[i].Substring(0, dot) : "General",
						(dot > 0) ? names[i].Substring(dot + 1) : names[i]);
				}
				return specs;
			}
		}

		private class SpecDescriptor : PropertyDescriptor
		{
			private readonly PropertyTable table;
			private readonly PropertySpec spec;

			public SpecDescriptor(PropertyTable table, PropertySpec spec)
				: base(spec.FieldName, new Attribute[] { new CategoryAttribute(spec.Category) })
			{
				this.table = table;
				this.spec = spec;
			}

			public override string DisplayName
			{
				get { return spec.DisplayName; }
			}

			public override Type ComponentType
			{
				get { return typeof(PropertyTable); }
			}

			public override bool IsReadOnly
			{
				get { return table.Properties_p.IsReadOnly; }
			}

			public override Type PropertyType
			{
				get { return spec.Type; }
			}

			public override bool CanResetValue(object component)
			{
				return false;
			}

			public override object GetValue(object component)
			{
				object val;
				return table.fields.FieldGet(spec.FieldName, out val) ? val : null;
			}

			public override void ResetValue(object component)
			{
			}

			public override void SetValue(object component, object value)
			{
				table.fields.FieldSet(spec.FieldName, value);
				OnValueChanged(component, EventArgs.Empty);
			}

			public override bool ShouldSerializeValue(object component)
			{
				return false;
			}
		}

		#region ICustomTypeDescriptor
		public AttributeCollection GetAttributes()
		{
			return TypeDescriptor.GetAttributes(this, true);
		}

		public string GetClassName()
		{
			return TypeDescriptor.GetClassName(this, true);
		}

		public string GetComponentName()
		{
			return TypeDescriptor.GetComponentName(this, true);
		}

		public TypeConverter GetConverter()
		{
			return TypeDescriptor.GetConverter(this, true);
		}

		public EventDescriptor GetDefaultEvent()
		{
			return TypeDescriptor.GetDefaultEvent(this, true);
		}

		public PropertyDescriptor GetDefaultProperty()
		{
			return null;
		}

		public object GetEditor(Type editorBaseType)
		{
			return TypeDescriptor.GetEditor(this, editorBaseType, true);
		}

		public EventDescriptorCollection GetEvents()
		{
			return TypeDescriptor.GetEvents(this, true);
		}

		public EventDescriptorCollection GetEvents(Attribute[] attributes)
		{
			return TypeDescriptor.GetEvents(this, attributes, true);
		}

		public PropertyDescriptorCollection GetProperties()
		{
			return GetProperties(null);
		}

		public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
		{
			ArrayList descriptors = new ArrayList();
			foreach (PropertySpec spec in Properties_p)
			{
				descriptors.Add(new SpecDescriptor(this, spec));
			}
			return new PropertyDescriptorCollection((PropertyDescriptor[])descriptors.ToArray(typeof(PropertyDescriptor)));
		}

		public object GetPropertyOwner(PropertyDescriptor pd)
		{
			return this;
		}
		#endregion
	}
}
