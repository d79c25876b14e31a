/*
 * Keeps a process-wide map of header templates by key. Set creates the map lazily and adds or
 * overwrites the entry. Get returns null when the map is empty or the key is absent.
 */
using SmartLibrary.Extensions;
using SmartLibrary.Models;

namespace SmartLibrary.Statics
{
    public static class HTMLHeaderContainer
    {
        public static Dictionary<string, HTMLHeader>? Models { get; set; }

        public static void Set(string key, HTMLHeader model)
        {
            if (Models == null) Models = [];
            if (!Models.TryAdd(key, model))
                Models[key] = model;
        }

        public static HTMLHeader? Get(string key)
        {
            if (Models.IsValid() && Models!.ContainsKey(key))
                return Models!.FirstOrDefault(x => x.Key == key).Value;
            return null;
        }
    }
}
