using System.ComponentModel;
using System.Reflection;
using SmartLibrary.Models;

namespace SmartLibrary.Extensions
{
    /// <summary>
    /// Reads the [Category] and [Description] texts of enum members; a member without one gives its name.
    /// </summary>
    public static class EnumExtensions
    {
        public static string GetEnumCategory(this Enum value) => GetField(value)?.GetCustomAttribute<CategoryAttribute>()?.Category ?? value.ToString();

        public static string GetEnumDescription(this Enum value) => GetField(value)?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();

        /// <summary>
        /// Length of the given number of time units in seconds, e.g. Minute and 5 give 300.
        /// </summary>
        public static long GetSeconds(this TimeUnit unit, int multiple) => (long)unit * multiple;

        private static FieldInfo GetField(Enum value) => value.GetType().GetField(value.ToString());
    }
}
