/*
 * Holds a signed-in user's identity and grants, the shape that is serialized into the credential
 * token. IsValid needs a positive ID and an expiry later than the local clock. The id lists answer
 * single-id checks with Contains and comma-separated checks through HasAny. The Add methods append
 * through AddOnce so they never add a duplicate. Reference ids are grouped in lists keyed by
 * reference type. OtherParams and Root carry arbitrary values that the generic getters convert
 * with the ToValue and ToModel extensions.
 */
using Newtonsoft.Json;
using SmartLibrary.Extensions;

namespace SmartLibrary.Models
{
    /// <summary>
    /// The signed-in identity that travels between requests as a token. It is valid while its ID
    /// is set and its expiry is ahead.
    /// </summary>
    public class Credential
    {
        /// <summary>
        /// Must be above 0 for IsValid; 0 or negative marks an empty credential.
        /// </summary>
        public int ID { get; set; }
        public string Guid { get; set; }
        public string Unicode { get; set; }
        public string UserName { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string AvatarImage { get; set; }
        public List<int> AccountTypeIDs { get; set; } = new();
        public List<int> SystemRoleIDs { get; set; } = new();
        public List<int> UserGroupIDs { get; set; } = new();
        public List<int> ApplicationIDs { get; set; } = new();
        public List<int> ProcessIDs { get; set; } = new();
        /// <summary>
        /// Keys are reference types with the default ordinal comparer, so "Dept" and "dept" are
        /// separate lists.
        /// </summary>
        public Dictionary<string, List<int>> AuthReferenceIDs { get; set; } = new();
        public Dictionary<string, object> OtherParams { get; set; } = new();
        public object Root { get; set; }
        /// <summary>
        /// Compared with local DateTime.Now, so it must be set in local time; the default value is
        /// already past and leaves the credential invalid.
        /// </summary>
        public DateTime ExpiryTime { get; set; }
        public string Host { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }

        /// <summary>
        /// Excluded from JSON because it is computed at read time and would otherwise go stale
        /// inside a stored token.
        /// </summary>
        [JsonIgnore]
        public bool IsValid => ID > 0 && ExpiryTime > DateTime.Now;

        public bool HasAccountTypeID(int id) => AccountTypeIDs.Contains(id);
        public bool HasAccountTypeIDs(string ids) => HasAny(AccountTypeIDs, ids);

        /// <summary>
        /// AccountTypeIDs and ProcessIDs have no Add method; they are filled by assigning or
        /// deserializing the whole list.
        /// </summary>
        public void AddSystemRoleID(int id) => AddOnce(SystemRoleIDs, id);
        public bool HasSystemRoleID(int id) => SystemRoleIDs.Contains(id);
        public bool HasSystemRoleIDs(string ids) => HasAny(SystemRoleIDs, ids);

        public void AddUserGroupID(int id) => AddOnce(UserGroupIDs, id);
        public bool HasUserGroupID(int id) => UserGroupIDs.Contains(id);
        public bool HasUserGroupIDs(string ids) => HasAny(UserGroupIDs, ids);

        public void AddApplicationID(int id) => AddOnce(ApplicationIDs, id);
        public bool HasApplicationID(int id) => ApplicationIDs.Contains(id);
        public bool HasApplicationIDs(string ids) => HasAny(ApplicationIDs, ids);

        /// <summary>
        /// Creates the type's list on first use, then adds the id once, e.g. ("dept", 4) twice
        /// leaves dept: [4].
        /// </summary>
        public void AddAuthReferenceID(string type, int id)
        {
            if (!AuthReferenceIDs.TryGetValue(type, out var list))
                AuthReferenceIDs[type] = list = new List<int>();
            AddOnce(list, id);
        }
        /// <summary>
        /// An unknown type is false rather than an error, because TryGetValue fails before Contains
        /// is reached.
        /// </summary>
        public bool HasAuthReferenceID(string type, int id) => AuthReferenceIDs.TryGetValue(type, out var list) && list.Contains(id);
        public bool HasAuthReferenceIDs(string type, string ids) => AuthReferenceIDs.TryGetValue(type, out var list) && HasAny(list, ids);

        public bool HasProcessID(int id) => ProcessIDs.Contains(id);

        /// <summary>
        /// True when every filter is empty, else when the credential holds any id that a filter
        /// lists. Each filter is a comma-separated id list; references are written "type:1,2;type2:3".
        /// </summary>
        public bool HasAnyFilterAuths(string types, string roles, string groups, string authRefs)
        {
            if (!new[] { types, roles, groups, authRefs }.IsValidAny()) return true;
            if (HasAccountTypeIDs(types) || HasSystemRoleIDs(roles) || HasUserGroupIDs(groups)) return true;
            // Example: "dept:1,2;team:3" splits into "dept:1,2" and "team:3", then at the first
            // colon into type and ids; a credential with team [3] matches. An entry without a
            // colon is skipped, and only the type is trimmed here.
            return authRefs.IsValid() && authRefs.Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Split(':', 2))
                .Any(x => x.Length == 2 && HasAuthReferenceIDs(x[0].Trim(), x[1]));
        }

        public void SetParam(string key, object val) => OtherParams[key] = val;
        public bool HasParam(string key) => OtherParams.ContainsKey(key);
        /// <summary>
        /// A missing key gives null instead of throwing, and GetValue and GetModel pass that null
        /// straight to their converters.
        /// </summary>
        public object GetParam(string key) => OtherParams.TryGetValue(key, out var val) ? val : null;
        public V GetValue<V>(string key) => GetParam(key).ToValue<V>();
        public T GetModel<T>(string key) => GetParam(key).ToModel<T>();
        public void DelParam(string key) => OtherParams.Remove(key);

        public void SetRoot(object val) => Root = val;
        public object GetRoot() => Root;
        public T GetRoot<T>() => Root.ToModel<T>();

        /// <summary>
        /// Linear Contains keeps each list free of repeats when it grows through the Add methods.
        /// </summary>
        private static void AddOnce(List<int> list, int id)
        {
            if (!list.Contains(id)) list.Add(id);
        }

        /// <summary>
        /// Example: "7, x ,8" is trimmed to "7", "x", "8"; "x" fails TryParse and is skipped, so
        /// the result is true if the list holds 7 or 8. Null or empty input gives false.
        /// </summary>
        private static bool HasAny(List<int> list, string ids)
        {
            if (ids.IsNullOrEmpty()) return false;
            return ids.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Any(x => int.TryParse(x, out int id) && list.Contains(id));
        }
    }
}
