using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;

namespace SelraNia.Common.DataSets
{
	/// <summary>
	/// Shared base of the typed tables of the data sets: rows of type TRow, indexer, Count,
	/// enumeration and the helpers the generated-style Add...Row / Find...By... methods use.
	/// </summary>
	[Serializable]
	public class TypedDataTable<TRow> : DataTable, IEnumerable<TRow> where TRow : DataRow
	{
		public TypedDataTable()
		{
		}

		protected TypedDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		public TypedDataTable(string tableName) : base(tableName)
		{
		}

		public int Count
		{
			get { return Rows.Count; }
		}

		public TRow this[int index]
		{
			get { return (TRow)Rows[index]; }
		}

		protected DataColumn AddColumn(string name, Type type)
		{
			DataColumn column = Columns[name];
			if (column == null)
				column = Columns.Add(name, type);
			return column;
		}

		protected void SetKey(params string[] columns)
		{
			DataColumn[] key = new DataColumn[columns.Length];
			for (int i = 0; i < columns.Length; i++)
				key[i] = Columns[columns[i]];
			PrimaryKey = key;
		}

		/// <summary>Creates a row from the values in column order, adds it and returns it.</summary>
		protected TRow AddTypedRow(params object[] values)
		{
			TRow row = (TRow)NewRow();
			for (int i = 0; i < values.Length && i < Columns.Count; i++)
				row[i] = values[i] ?? DBNull.Value;
			Rows.Add(row);
			return row;
		}

		/// <summary>Creates a row with the given columns set (the others keep their defaults), adds it and returns it.</summary>
		protected TRow AddNamedRow(string[] columns, params object[] values)
		{
			TRow row = (TRow)NewRow();
			for (int i = 0; i < columns.Length; i++)
				row[columns[i]] = values[i] ?? DBNull.Value;
			Rows.Add(row);
			return row;
		}

		protected TRow FindByKey(params object[] key)
		{
			return (TRow)Rows.Find(key);
		}

		// DataTable.NewRowArray (not virtual) makes the arrays of Select and GetErrors of this type,
		// so (TRow[])table.Select(filter) casts work
		protected override Type GetRowType()
		{
			return typeof(TRow);
		}

		protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
		{
			return (TRow)Activator.CreateInstance(typeof(TRow), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { builder }, null);
		}

		public IEnumerator<TRow> GetEnumerator()
		{
			foreach (DataRow row in Rows)
				yield return (TRow)row;
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return Rows.GetEnumerator();
		}
	}

	/// <summary>Base of the typed rows: typed reads with DBNull handling.</summary>
	public class TypedDataRow : DataRow
	{
		protected internal TypedDataRow(DataRowBuilder builder) : base(builder)
		{
		}

		protected T GetValue<T>(string column)
		{
			object value = this[column];
			if (value == DBNull.Value)
				throw new StrongTypingException(string.Format("The value for column '{0}' in table '{1}' is DBNull.", column, Table.TableName));
			return (T)value;
		}

		protected T GetValue<T>(string column, T defaultValue)
		{
			object value = this[column];
			return value == DBNull.Value ? defaultValue : (T)value;
		}

		protected bool IsColumnNull(string column)
		{
			return IsNull(column);
		}

		protected void SetColumnNull(string column)
		{
			this[column] = DBNull.Value;
		}
	}

	/// <summary>Restores what the typed data sets keep beside their tables (the set's extended properties) after deserialization.</summary>
	public static class TypedDataSetSerialization
	{
		public static void RestoreExtendedProperties(DataSet ds, SerializationInfo info)
		{
			foreach (SerializationEntry entry in info)
			{
				PropertyCollection properties = entry.Value as PropertyCollection;
				if (entry.Name == "DataSet.ExtendedProperties" && properties != null)
				{
					Copy(properties, ds);
					return;
				}
				if (entry.Name == "XmlSchema" && entry.Value is string)
				{
					DataSet schema = new DataSet();
					schema.ReadXmlSchema(new StringReader((string)entry.Value));
					Copy(schema.ExtendedProperties, ds);
					return;
				}
			}
		}

		private static void Copy(PropertyCollection properties, DataSet ds)
		{
			foreach (object key in properties.Keys)
				ds.ExtendedProperties[key] = properties[key];
		}
	}
}
