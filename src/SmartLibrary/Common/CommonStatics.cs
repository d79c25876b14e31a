using System.Collections.Concurrent;
using System.Reflection;
using SmartLibrary.Logger;

namespace SmartLibrary.Common.Helpers
{
    public static class HelperExtensions
    {
        /// <summary>
        /// Version of the assembly that holds the type, e.g. "1.0.0".
        /// </summary>
        public static string GetDllVersion(Type type)
            => type.Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? type.Assembly.GetName().Version?.ToString();
    }
}

namespace SmartLibrary.Common.Statics
{
    public static class CaptchaStatics
    {
        public static int CodeLenght { get; set; } = 5;

        /// <summary>
        /// 1: upper-case letters and digits, 2: digits, 3: upper-case letters.
        /// </summary>
        public static int CodeType { get; set; } = 1;
    }

    /// <summary>
    /// Tokens that SmartHttp requests name through RequestModel.TokenKey.
    /// </summary>
    public static class HttpStatics
    {
        private static readonly ConcurrentDictionary<string, string> tokens = new();

        public static void AddToken(string key, string token) => tokens[key] = token;

        public static string GetToken(string key) => key is not null && tokens.TryGetValue(key, out var token) ? token : null;
    }

    /// <summary>
    /// Where each log definition writes.
    /// </summary>
    public static class LogStatics
    {
        private static readonly ConcurrentDictionary<string, LogConfig> configs = new(StringComparer.OrdinalIgnoreCase);

        public static void AddLogConfig(LogConfig config) => configs[config.Definition] = config;

        public static LogConfig GetLogConfig(string definition) => definition is not null && configs.TryGetValue(definition, out var config) ? config : null;
    }

    /// <summary>
    /// Plain connection strings: the default one and each one under its definition.
    /// </summary>
    public static class SQLStatics
    {
        private static readonly ConcurrentDictionary<string, string> connectionStrings = new();

        public static string ConnectionString { get; set; }

        public static void AddConnectionString(string definition, string connectionString) => connectionStrings[definition ?? string.Empty] = connectionString;

        public static string GetConnectionString(string definition) => connectionStrings.TryGetValue(definition ?? string.Empty, out var value) ? value : null;
    }
}
