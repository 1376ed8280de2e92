/*
 * Extension methods that forward each call unchanged to the matching JSONHelper method, so all
 * serialisation behaviour lives in JSONHelper.
 */
namespace SelraNia.Shared.Web.Common.Helpers
{
    /// <summary>
    /// JSONHelper as extension methods: obj.ToJSON(), obj.ToJSONReadOnly(), obj.ToJSONEnumInt(), json.ToObject&lt;T&gt;().
    /// </summary>
    public static class JSONExtensions
    {
        /// <summary>
        /// An extension method can be called through a null reference, and the null is passed to
        /// JSONHelper as it is.
        /// </summary>
        public static string ToJSON(this object obj)
        {
            return JSONHelper.ToJSON(obj);
        }

        public static string ToJSONReadOnly(this object obj)
        {
            return JSONHelper.ToJSONReadOnly(obj);
        }

        public static string ToJSONReadOnly(this object obj, bool ignoreNulls)
        {
            return JSONHelper.ToJSONReadOnly(obj, ignoreNulls);
        }

        public static string ToJSONReadOnlyNoNulls(this object obj)
        {
            return JSONHelper.ToJSONReadOnlyNoNulls(obj);
        }

        public static string ToJSONEnumInt(this object obj)
        {
            return JSONHelper.ToJSONEnumInt(obj);
        }

        /// <summary>
        /// This applies to any string; what null or malformed JSON yields depends only on
        /// JSONHelper.ToObject.
        /// </summary>
        public static T ToObject<T>(this string json)
        {
            return JSONHelper.ToObject<T>(json);
        }
    }
}
