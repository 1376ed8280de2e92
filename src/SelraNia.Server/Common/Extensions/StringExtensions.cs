/*
 * Extension methods on object that turn a raw value into a string, int, long, bool, DateTime, enum
 * or object, and fall back to a caller-supplied default. The number, bool and DateTime overloads
 * parse obj.ToString() and swallow any exception, so a null obj or unparsable text yields the
 * default instead of throwing. The generic overload sends enums to Enum.Parse and everything else
 * to the object overload followed by a cast.
 */
using System;
using System.Globalization;

namespace SelraNia.Server.Common.Extensions
{
    public static class StringExtensions
    {
       

        public static string GetValue(this object obj, string defaultValue)
        {
            if (obj == null) return defaultValue;
            return obj as string ?? obj.ToString();
        }

        /// <summary>
        /// A null obj makes ToString throw, and the catch turns that into defaultValue; text such
        /// as "12a" that TryParse rejects gives defaultValue the same way.
        /// </summary>
        public static int GetValue(this object obj, int defaultValue)
        {
            try
            {
                int iOut = 0;
                if (int.TryParse(obj.ToString(), out iOut)) return iOut;

                return defaultValue;
            }
            catch { return defaultValue; }
        }


        public static long GetValue(this object obj, long defaultValue)
        {
            try
            {
                long iOut = 0;
                if (long.TryParse(obj.ToString(), out iOut)) return iOut;

                return defaultValue;
            }
            catch { return defaultValue; }
        }


        public static bool GetValue(this object obj, bool defaultValue)
        {
            try
            {
                var ret = defaultValue;
                // TryParse overwrites ret even when it fails, so the explicit return of
                // defaultValue is what keeps the default; "true" and "false" parse in any casing.
                if (bool.TryParse(obj.ToString(), out ret)) return ret;

                return defaultValue;
            }
            catch { return defaultValue; }
        }

        public static DateTime GetValue(this object obj, DateTime defaultValue)
        {
            try
            {
                if (!String.IsNullOrEmpty(obj.ToString()))
                {
                    var ret = defaultValue;
                    // Tries the date-only shape first, then date plus 24-hour time; with a null
                    // provider the current culture supplies the separator, and in both shapes the
                    // day comes before the month.
                    if (!DateTime.TryParseExact(obj.ToString(), "dd/MM/yyyy", null, DateTimeStyles.None, out ret))
                    {
                        if (!DateTime.TryParseExact(obj.ToString(), "dd/MM/yyyy HH:mm:ss", null, DateTimeStyles.None, out ret))
                            return defaultValue;
                    }
                    return ret;
                }
            }
            catch { return defaultValue; }
            return defaultValue;
        }

        public static object GetValue(this object obj, object defaultValue)
        {
            if (obj == null) return defaultValue;
            return obj;
        }

        public static T GetValue<T>(this object obj, T defaultValue = default(T))
        {
            var type = typeof(T);
            try
            {
                if (String.IsNullOrEmpty(obj.ToString()))
                    return defaultValue;
                if (defaultValue is Enum)
                {
                    // Enum.Parse is case-sensitive and also accepts a numeric string; an unknown
                    // name throws, and the catch returns defaultValue.
                    return (T) Enum.Parse(type, obj.ToString());
                }
                // The object overload hands back obj itself, so this cast succeeds only when obj
                // already is a T; a string "5" with T int throws InvalidCastException and yields
                // defaultValue.
                return (T) GetValue(obj, (object) defaultValue);
            }
            catch { return defaultValue; }
        }
    }
}
