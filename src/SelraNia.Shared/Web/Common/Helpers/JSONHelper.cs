using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace SelraNia.Shared.Web.Common.Helpers
{
    /// <summary>
    /// JSON as the web client and the server exchange it (Newtonsoft.Json). Enums travel by name (the EnumInt
    /// variants by number), dates as JSONDate. ToJSON and ToObject keep the type names of polymorphic members
    /// ($type); the ReadOnly variants, meant only for display, leave them out.
    /// </summary>
    public static class JSONHelper
    {
        public const string JSONDate = "yyyy-MM-ddTHH:mm:ss";
        public const string JSONDateNoT = "yyyy-MM-dd HH:mm:ss";

        private static readonly SelraNiaTypesBinder _binder = new SelraNiaTypesBinder();

        private static readonly Regex _versionRegex = new Regex(@",\s*Version=[^,""\]]*,\s*Culture=[^,""\]]*,\s*PublicKeyToken=[0-9a-fA-Fnul]*", RegexOptions.Compiled);

        private static JsonSerializerSettings CreateSettings(bool enumAsInt, bool withTypes, bool ignoreNulls)
        {
            var settings = new JsonSerializerSettings
            {
                DateFormatString = JSONDate,
                DateTimeZoneHandling = DateTimeZoneHandling.Local,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                NullValueHandling = ignoreNulls ? NullValueHandling.Ignore : NullValueHandling.Include,
                TypeNameHandling = withTypes ? TypeNameHandling.Auto : TypeNameHandling.None,
                TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple,
                MissingMemberHandling = MissingMemberHandling.Ignore,
                Converters = new List<JsonConverter>()
            };

            if (!enumAsInt)
            {
                settings.Converters.Add(new StringEnumConverter());
            }

            return settings;
        }

        private static JsonSerializerSettings CreateReadSettings()
        {
            var settings = CreateSettings(false, true, false);
            settings.DateFormatString = null;
            settings.DateParseHandling = DateParseHandling.DateTime;
            settings.SerializationBinder = _binder;
            return settings;
        }

        public static string ToJSON(object obj)
        {
            return JsonConvert.SerializeObject(obj, CreateSettings(false, true, false));
        }

        /// <summary>
        /// As ToJSON, for callers that pass the serializer options of the old fastJSON serializer: repeated
        /// objects are written in full (inline) and reference loops are cut, which is what those options asked.
        /// </summary>
        public static string ToJSON<TParameters>(object obj, TParameters parameters)
        {
            return ToJSON(obj);
        }

        public static string ToJSONReadOnly(object obj)
        {
            return ToJSONReadOnly(obj, false);
        }

        public static string ToJSONReadOnly(object obj, bool ignoreNulls)
        {
            return JsonConvert.SerializeObject(obj, CreateSettings(false, false, ignoreNulls));
        }

        public static string ToJSONReadOnlyNoNulls(object obj)
        {
            return ToJSONReadOnly(obj, true);
        }

        public static string ToJSONEnumInt(object obj)
        {
            return ToJSONEnumInt(obj, false);
        }

        public static string ToJSONEnumInt(object obj, bool readOnly)
        {
            return JsonConvert.SerializeObject(obj, CreateSettings(true, !readOnly, false));
        }

        public static T ToObject<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return default(T);
            }

            return JsonConvert.DeserializeObject<T>(json, CreateReadSettings());
        }

        public static object ToObject(string json, Type type)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            return JsonConvert.DeserializeObject(json, type, CreateReadSettings());
        }

        /// <summary>
        /// As ToObject, but null instead of an exception when the text is not JSON of that type.
        /// </summary>
        public static T ToObjectOrNull<T>(string json) where T : class
        {
            try
            {
                return ToObject<T>(json);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        public static T ToObjectEnumInt<T>(string json)
        {
            return ToObject<T>(json);
        }

        public static T FromJSON<T>(string json)
        {
            return ToObject<T>(json);
        }

        /// <summary>
        /// Removes the assembly version, culture and key from the type names in the text ($type values).
        /// </summary>
        public static string RemoveVersion(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return json;
            }

            return _versionRegex.Replace(json, string.Empty);
        }

        /// <summary>
        /// Lets $type name only the project's own types and the generic collections, never any other type.
        /// </summary>
        private class SelraNiaTypesBinder : Newtonsoft.Json.Serialization.DefaultSerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (typeName == null || !(typeName.StartsWith("SelraNia.", StringComparison.Ordinal)
                    || typeName.StartsWith("System.Collections.Generic.", StringComparison.Ordinal)))
                {
                    throw new JsonSerializationException("Type not allowed in JSON: " + typeName);
                }

                Type type = base.BindToType(assemblyName, typeName);
                if (!IsAllowed(type))
                {
                    throw new JsonSerializationException("Type not allowed in JSON: " + typeName);
                }

                return type;
            }

            // a collection's items too: the project's types, plain values, and collections of them
            private static bool IsAllowed(Type type)
            {
                if (type.IsArray)
                {
                    return IsAllowed(type.GetElementType());
                }
                if (type.IsGenericType)
                {
                    return (type.Namespace == "System.Collections.Generic" || type.GetGenericTypeDefinition() == typeof(Nullable<>))
                        && type.GetGenericArguments().All(IsAllowed);
                }
                return (type.Namespace != null && type.Namespace.StartsWith("SelraNia.", StringComparison.Ordinal)) || type.IsPrimitive
                    || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(DateTimeOffset)
                    || type == typeof(TimeSpan) || type == typeof(Guid);
            }
        }
    }
}
