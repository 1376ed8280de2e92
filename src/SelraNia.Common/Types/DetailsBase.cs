using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace SelraNia.Common.Types
{
	/// <summary>
	/// Base of the *Details change sets: a flags mask (TMask) says which fields are set. Set(field, value) stores the value
	/// in the property of the same name as the field (or, lacking one, by field name) and marks the field;
	/// SetIfDirty does so only when the new value differs from the current one.
	/// </summary>
	[Serializable]
	public abstract class DetailsBase<TMask>
		where TMask : struct
	{
		private readonly Dictionary<string, object> otherValues = new Dictionary<string, object>();
		private long mask;

		protected TMask Mask
		{
			get { return (TMask)Enum.ToObject(typeof(TMask), mask); }
			set { mask = Convert.ToInt64(value); }
		}

		public bool IsSet(TMask field)
		{
			long bits = Convert.ToInt64(field);
			return bits != 0 && (mask & bits) == bits;
		}

		public bool IsEmpty
		{
			get { return mask == 0; }
		}

		public void Set(TMask field, object value)
		{
			string name = field.ToString();
			MemberInfo member = FindMember(field);
			PropertyInfo property = member as PropertyInfo;
			FieldInfo fieldInfo = member as FieldInfo;
			if (property != null)
			{
				property.SetValue(this, ConvertValue(value, property.PropertyType), null);
			}
			else if (fieldInfo != null)
			{
				fieldInfo.SetValue(this, ConvertValue(value, fieldInfo.FieldType));
			}
			else
			{
				otherValues[name] = value;
			}
			mask |= Convert.ToInt64(field);
		}

		/// <summary>Sets field to newValue when it differs from currentValue; true when it did.</summary>
		public bool SetIfDirty<T>(TMask field, T currentValue, T newValue)
		{
			if (AreEqual(currentValue, newValue))
			{
				return false;
			}
			Set(field, newValue);
			return true;
		}

		/// <summary>SetIfDirty for values of two types (an enum and its number, say): they are compared as numbers where both are.</summary>
		public bool SetIfDirty(TMask field, object currentValue, object newValue)
		{
			if (AreEqual(currentValue, newValue))
			{
				return false;
			}
			Set(field, newValue);
			return true;
		}

		// The property (or public field) named as the field (or as another name of the same field value).
		private MemberInfo FindMember(TMask field)
		{
			long bits = Convert.ToInt64(field);
			foreach (string candidate in Enum.GetNames(typeof(TMask)))
			{
				if (Convert.ToInt64(Enum.Parse(typeof(TMask), candidate)) != bits)
				{
					continue;
				}
				PropertyInfo property = GetType().GetProperty(candidate, BindingFlags.Public | BindingFlags.Instance);
				if (property != null && property.CanWrite && property.GetIndexParameters().Length == 0)
				{
					return property;
				}
				FieldInfo fieldInfo = GetType().GetField(candidate, BindingFlags.Public | BindingFlags.Instance);
				if (fieldInfo != null && !fieldInfo.IsInitOnly)
				{
					return fieldInfo;
				}
			}
			return null;
		}

		/// <summary>The value set for a field that has no property of its name.</summary>
		public object GetValue(TMask field)
		{
			object value;
			return otherValues.TryGetValue(field.ToString(), out value) ? value : null;
		}

		/// <summary>Throws when nothing is set.</summary>
		public virtual void Validate()
		{
			if (mask == 0)
			{
				throw new ArgumentException(GetType().Name + ": no field is set.");
			}
		}

		private static bool AreEqual(object a, object b)
		{
			if (a == null || b == null)
			{
				return a == null && b == null;
			}
			IEnumerable ea = a as IEnumerable;
			IEnumerable eb = b as IEnumerable;
			if (ea != null && eb != null && !(a is string))
			{
				IEnumerator ia = ea.GetEnumerator();
				IEnumerator ib = eb.GetEnumerator();
				while (true)
				{
					bool hasA = ia.MoveNext();
					bool hasB = ib.MoveNext();
					if (hasA != hasB)
					{
						return false;
					}
					if (!hasA)
					{
						return true;
					}
					if (!Equals(ia.Current, ib.Current))
					{
						return false;
					}
				}
			}
			if (a.GetType() != b.GetType() && IsNumber(a) && IsNumber(b))
			{
				return Convert.ToDecimal(a) == Convert.ToDecimal(b);
			}
			return a.Equals(b);
		}

		private static bool IsNumber(object value)
		{
			if (value is Enum)
			{
				return true;
			}
			switch (Type.GetTypeCode(value.GetType()))
			{
				case TypeCode.Byte:
				case TypeCode.SByte:
				case TypeCode.Int16:
				case TypeCode.UInt16:
				case TypeCode.Int32:
				case TypeCode.UInt32:
				case TypeCode.Int64:
				case TypeCode.UInt64:
				case TypeCode.Single:
				case TypeCode.Double:
				case TypeCode.Decimal:
					return true;
				default:
					return false;
			}
		}

		private static object ConvertValue(object value, Type target)
		{
			if (value == null || target.IsInstanceOfType(value))
			{
				return value;
			}
			Type underlying = Nullable.GetUnderlyingType(target) ?? target;
			if (underlying.IsEnum)
			{
				return Enum.ToObject(underlying, value);
			}
			if (underlying == typeof(string))
			{
				return value.ToString();
			}
			if (typeof(IConvertible).IsAssignableFrom(underlying) && value is IConvertible)
			{
				return Convert.ChangeType(value, underlying, System.Globalization.CultureInfo.InvariantCulture);
			}
			return value;
		}
	}
}
