/*
 * Reads a DataSet from an XML file and returns it if the named table has every requested column
 * with a matching type. If reading fails or the table does not match, it returns a new DataSet
 * with an empty table of those columns.
 */
using System;
using System.Data;

namespace CalleLix.ZALDETOR
{
	class SimpleDatabase
	{
		public static DataSet CreateOrLoad(string Filename, string Tablename, params DataColumn[] Cols)
		{
			DataSet ds = new DataSet();
			try
			{
				ds.ReadXml(Filename);
			}
			catch (Exception)
			{
			}

			DataTable dt;
			dt = ds.Tables[Tablename];
			if (dt!=null)
			{
				bool matches = true;
				foreach (DataColumn dc in Cols)
				{	
					DataColumn dc2 = dt.Columns[dc.ColumnName];
					if (dc2==null || dc2.DataType!=dc.DataType)
					{
						matches = false;
						break;
					}
				}
				if (matches)
					return ds;
			}

			ds = new DataSet();
			dt = new DataTable(Tablename);
			dt.Columns.AddRange(Cols);
			ds.Tables.Add(dt);
			return ds;
		}
	}
}
