namespace SmartLibrary.Extensions
{
    public static class StringExtensions
    {
        private static readonly Dictionary<char, char> trChars = new()
        {
            ['ç'] = 'c', ['Ç'] = 'C', ['ğ'] = 'g', ['Ğ'] = 'G', ['ı'] = 'i', ['İ'] = 'I',
            ['ö'] = 'o', ['Ö'] = 'O', ['ş'] = 's', ['Ş'] = 'S', ['ü'] = 'u', ['Ü'] = 'U'
        };

        /// <summary>
        /// Turkish letters become their ASCII twins, e.g. "Şİİr" gives "SIIr".
        /// </summary>
        public static string NoneTRChar(this string value) => value is null ? null : string.Concat(value.Select(c => trChars.TryGetValue(c, out var r) ? r : c));

        /// <summary>
        /// Gives the path itself when no file stands there, else the first free "name (n).ext" beside it.
        /// </summary>
        public static string CheckFileName(this string filePath)
        {
            string folder = Path.GetDirectoryName(filePath) ?? string.Empty;
            string name = Path.GetFileNameWithoutExtension(filePath);
            string ext = Path.GetExtension(filePath);
            string path = filePath;
            for (int i = 1; File.Exists(path); i++)
                path = Path.Combine(folder, $"{name} ({i}){ext}");
            return path;
        }

        /// <summary>
        /// "key value", as an Authorization header carries a schema and its token.
        /// </summary>
        public static string PairToString(this KeyValuePair<string, string> pair) => $"{pair.Key} {pair.Value}";
    }
}
