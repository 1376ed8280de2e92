/*
 * Wraps a loaded DataSet as an entity whose own record is the first row of the first table, and
 * reads and writes named values through Get and Set. A name the record has no column for, or any
 * name when there is no record, goes to a case-insensitive side dictionary instead, so derived
 * entities can expose values the data set does not carry. Get converts stored values to the
 * caller's type, falling back to the caller's default.
 */
using System;
using System.Collections.Generic;
using System.Data;
using SelraNia.Common.DataSets;

namespace SelraNia.Common.Entities
{
	/// <summary>
	/// Base of the cached entities. An entity wraps the data set the entity reader loaded for it
	/// (first table, first row = the entity's own record); values the record lacks are kept aside.
	/// </summary>
	public abstract class Entity
	{
		/// <summary>
		/// Getters use this as the default for missing dates; IsNullDate treats it as no date
		/// because it lies before 1753-01-01.
		/// </summary>
		public static readonly DateTime NULL_DATE = DateTime.MinValue;
		public const double NULL_FLOAT = double.MinValue;
		private static readonly DateTime MinSqlDate = new DateTime(1753, 1, 1);

		private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		protected Entity()
		{
		}

		protected Entity(DataSet data)
		{
			Data = data;
		}

		public DataSet Data { get; set; }

		protected DataRow Row
		{
			get
			{
				// Null when there is no data set, no table or an empty first table; Get and Set
				// then fall back to the side dictionary.
				if (Data == null || Data.Tables.Count == 0 || Data.Tables[0].Rows.Count == 0)
					return null;
				return Data.Tables[0].Rows[0];
			}
		}

		public static TimeSpan CurrentUtcOffset
		{
			get { return TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now); }
		}

		public static bool IsNullDate(DateTime date)
		{
			// Any date on or before 1753-01-01, the earliest value a SQL Server datetime holds,
			// counts as no date.
			return date <= MinSqlDate;
		}

		public static bool IsNullDate(DateTime? date)
		{
			return !date.HasValue || IsNullDate(date.Value);
		}

		public static long[] GetEntityIDs(EntityIDDataSet ids)
		{
			if (ids == null)
				return new long[0];
			long[] result = new long[ids.IDS.Count];
			for (int i = 0; i < result.Length; i++)
				result[i] = ids.IDS[i].EntityID;
			return result;
		}

		public static List<T> CreateList<T>(T entity) where T : Entity
		{
			List<T> list = new List<T>();
			if (entity != null)
				list.Add(entity);
			return list;
		}

		public virtual long EntityID
		{
			get
			{
				DataRow row = Row;
				// The ID is the record's first column, whatever its name; without a record or that
				// column, an ID assigned earlier is read back from the side dictionary.
				if (row != null && row.Table.Columns.Count > 0 && !row.IsNull(0))
					return Convert.ToInt64(row[0]);
				return Get("EntityID", 0L);
			}
			set
			{
				DataRow row = Row;
				if (row != null && row.Table.Columns.Count > 0)
					row[0] = value;
				else
					values["EntityID"] = value;
			}
		}

		public int Timestamp
		{
			get { return Get("TStamp", 0); }
			set { Set("TStamp", value); }
		}

		public long CreatedBy
		{
			get { return Get("CreatedBy", 0L); }
			set { Set("CreatedBy", value); }
		}

		public DateTime CreatedOn
		{
			get { return Get("CreatedOn", NULL_DATE); }
			set { Set("CreatedOn", value); }
		}

		/// <summary>The record that holds the named value: the entity's own.</summary>
		protected virtual DataRow RowOf(string name)
		{
			return Row;
		}

		/// <summary>Reads a value from the entity's record (by column name), else from the values kept aside.</summary>
		protected T Get<T>(string name, T defaultValue)
		{
			object value;
			DataRow row = RowOf(name);
			if (row != null && row.Table.Columns.Contains(name))
				value = row[name];
			else if (!values.TryGetValue(name, out value))
				return defaultValue;
			if (value == null || value == DBNull.Value)
				return defaultValue;
			if (value is T)
				return (T)value;
			// Conversion order is exact type, then enum by number, then "1" or "true" in any case
			// for bool, else ChangeType; an Int32 value 5 read as long yields 5L.
			Type target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
			if (target.IsEnum)
				return (T)Enum.ToObject(target, value);
			if (typeof(T) == typeof(bool) && value is string)
				return (T)(object)(value.ToString() == "1" || string.Equals(value.ToString(), "true", StringComparison.OrdinalIgnoreCase));
			return (T)Convert.ChangeType(value, target);
		}

		protected void Set(string name, object value)
		{
			DataRow row = RowOf(name);
			if (row != null && row.Table.Columns.Contains(name))
			{
				Type colType = row.Table.Columns[name].DataType;
				if (value == null)
					row[name] = DBNull.Value;
				else if (value.GetType().IsEnum)
					row[name] = Convert.ChangeType(value, colType);
				else
					row[name] = value;
			}
			else
			{
				values[name] = value;
			}
		}
	}
}
