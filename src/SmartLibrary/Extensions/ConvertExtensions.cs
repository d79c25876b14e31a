using System.Globalization;
using System.Text;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;

namespace SmartLibrary.Extensions
{
    /// <summary>
    /// Conversions between values, JSON text and models. A string is its own JSON form here, so
    /// a string written through ToJson reads back unchanged, without quotes.
    /// </summary>
    public static class ConvertExtensions
    {
        private static readonly JsonSerializerSettings settings = new() { ReferenceLoopHandling = ReferenceLoopHandling.Ignore };

        public static string ToJson(this object value) => value is string text ? text : JsonConvert.SerializeObject(value, settings);

        public static T ToModel<T>(this object value, JsonSerializerSettings settings = null)
        {
            if (value is StringValues values) value = values.ToString();
            if (value is null || value is string { Length: 0 }) return default;
            if (value is T model) return model;
            return JsonConvert.DeserializeObject<T>(value as string ?? JsonConvert.SerializeObject(value, ConvertExtensions.settings), settings);
        }

        /// <summary>
        /// A missing or empty value gives the type's default; a value that cannot be converted throws.
        /// </summary>
        public static V ToValue<V>(this object value)
        {
            if (value is StringValues values) value = values.ToString();
            if (value is null || value is string { Length: 0 }) return default;
            if (value is V result) return result;
            var type = Nullable.GetUnderlyingType(typeof(V)) ?? typeof(V);
            if (type.IsEnum) return (V)Enum.Parse(type, value.ToString(), true);
            return (V)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        public static T GetTryValue<T>(this object value, T defaultValue)
        {
            try
            {
                T result = value.ToValue<T>();
                return result is null ? defaultValue : result;
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Text that is not Base64 comes back unchanged.
        /// </summary>
        public static string Base64Decode(this string value)
        {
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(value));
            }
            catch (FormatException)
            {
                return value;
            }
        }

        /// <summary>
        /// Four-digit label of a number, e.g. 1 gives "0001".
        /// </summary>
        public static string SetToLabel(this int value) => value.ToString("D4");
    }

    /// <summary>
    /// Shared date values.
    /// </summary>
    public static class mDT
    {
        /// <summary>
        /// The date that stands for "no date"; it is never a valid expiry.
        /// </summary>
        public static DateTime Default { get; set; } = DateTime.MinValue;
    }
}
