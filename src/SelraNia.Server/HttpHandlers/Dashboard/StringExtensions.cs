/*
 * Converts loosely typed values such as request parameters into strings, numbers, booleans, dates,
 * enums or any convertible type, with a caller-supplied default as the fallback. The numeric,
 * boolean and date overloads parse the value's ToString text and return the default on a failed
 * parse or on any exception, including a null receiver. The generic overload chooses enum parsing
 * or Convert.ChangeType from the default's runtime type. HttpContextExtensions routes its typed
 * reads through these overloads.
 */
namespace SelraNia.Server.HttpHandlers.Dashboard
{
    using System;
    using System.Globalization;

    public static class StringExtensions
    {
        public static string GetValue(this Object obj, string defaultValue)
        {
            if (obj == null)
                return defaultValue;

            string res = obj as string;
            // DBNull counts as missing, so database nulls yield the default, and other objects use
            // ToString.
            return res ?? (obj is DBNull ? defaultValue : obj.ToString());
        }

        public static int GetValue(this Object obj, int defaultValue)
        {
            try
            {
                int res = 0;
                // A null obj throws here, and the catch turns that into the default.
                string str = obj.ToString();
                if (int.TryParse(str, out res))
                    return res;
                return defaultValue;
            }
            catch
            {
                return defaultValue;
            }
        }

        public static long GetValue(this Object obj, long defaultValue)
        {
            try
            {
                long res = 0;
                string str = obj.ToString();
                if (long.TryParse(str, out res))
                    return res;
                return defaultValue;
            }
            catch
            {
                return defaultValue;
            }
        }

        public static bool GetValue(this Object obj, bool defaultValue)
        {
            try
            {
                // bool.TryParse accepts True or False in any casing, so "yes" returns the default.
                bool res = defaultValue;
                string str = obj.ToString();
                if (bool.TryParse(str, out res))
                    return res;
                return defaultValue;
            }
            catch
            {
                return defaultValue;
            }
        }

        public static DateTime GetValue(this Object obj, DateTime defaultValue)
        {
            try
            {
                if (!string.IsNullOrEmpty(obj.ToString()))
                {                    
                    DateTime res = defaultValue;
                    // Formats are tried in order: a sortable date-time with a T separator, then
                    // day/month/year, then day/month/year with time. The slash stands for the
                    // current culture's date separator, and the first match wins.
                    if (
                        DateTime.TryParseExact(obj.ToString(), "yyyy-MM-ddTHH:mm:ss", null, System.Globalization.DateTimeStyles.None, out res) ||
                        DateTime.TryParseExact(obj.ToString(), "dd/MM/yyyy", null, System.Globalization.DateTimeStyles.None, out res) ||
                        DateTime.TryParseExact(obj.ToString(), "dd/MM/yyyy HH:mm:ss", null, System.Globalization.DateTimeStyles.None, out res))
                    return res;
                }
                return defaultValue;
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Returns obj itself unless it is null, with no conversion.
        /// </summary>
        public static object GetValue(this Object obj, object defaultValue)
        {
            if (obj == null)
                return defaultValue;

            return obj;

        }

        public static T GetValue<T>(this Object obj, T defaultValue=default(T))
        {
            Type targetType = typeof(T);
            try
            {
                // Empty text returns the default, and a null obj throws into the catch.
                if (string.IsNullOrEmpty(obj.ToString())) return defaultValue;
                // Enum detection uses the default's runtime value, so an enum name or its number
                // both parse. Matching is case-sensitive, and an unknown name throws into the
                // catch.
                if (defaultValue is Enum) return (T)Enum.Parse(targetType, obj.ToString());
               
                // Casting the default to object selects the object overload, which returns obj
                // itself, so ChangeType converts the raw value. For example, "42" with T int
                // yields 42, while "x" throws and returns the default.
                return (T)Convert.ChangeType(obj.GetValue((object)defaultValue), targetType);
            }
            catch 
            {
                return defaultValue;
            }
        }
    }
}
