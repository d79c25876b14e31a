/*
 * Wraps the credential of the current HTTP request: the constructor loads it from the request
 * context, or starts with an empty Credential, and credential reads go to that in-memory model.
 * Changes made through the Add, SetParam, DelParam and SetRoot methods or the Model setter are
 * written back to the context through the private Update. Callers can defer that write by passing
 * updateChanges as false. Token methods convert between the model and a token string or key/value
 * pair. Clearing the model also removes the stored credential from the context.
 */
using Microsoft.AspNetCore.Http;
using SmartLibrary.Extensions;
using SmartLibrary.Models;
using SmartLibrary.NetCore.Helpers;
using System;
using System.Collections.Generic;

namespace SmartLibrary.NetCore
{
    /// <summary>
    /// 验证类
    /// </summary>
    public class SmartCredential : ISmartCredential, IDisposable
    {
        /// <summary>
        /// The request context is captured once in the constructor; Update, Remove,
        /// SlidingExpiration and IPAddress all use this same instance.
        /// </summary>
        private readonly HttpContext httpContext = null;
        /// <summary>
        /// The constructor, the Model setter and Remove never leave this null, so the pass-through
        /// properties below can dereference it; SlidingExpiration instead assigns it from an
        /// extension method's result.
        /// </summary>
        private Credential model = null;

        public SmartCredential(IHttpContextAccessor http)
        {
            httpContext = http.HttpContext;
            // GetCredential reads whatever credential is already stored on the request; when none
            // is found the instance starts with an empty Credential, which the constructor does
            // not write back.
            model = http.HttpContext.GetCredential();
            if (model == null) model = new Credential();
        }
        /// <summary>
        /// 释放相关资源
        /// </summary>
        public void Dispose()
        {
            try
            {
                // The class holds no unmanaged resources of its own, so Dispose only tells the
                // runtime to skip finalization, and the try/catch swallows any exception from that
                // call.
                GC.SuppressFinalize(this);
            }
            catch { }
        }

        /// <summary>
        /// 模型
        /// </summary>
        public Credential Model
        {
            get
            {
                return model;
            }
            set
            {
                // A non-null value replaces the model and is persisted at once with Update,
                // together with any changes deferred earlier. Null resets to an empty Credential
                // and removes the stored credential from the request instead of storing the empty
                // one.
                if (value != null)
                {
                    model = value;
                    this.Update();
                }
                else
                {
                    //初始化
                    model = new Credential();
                    httpContext.RemoveCredential();
                }
            }
        }

        public void SetFromTokenString(string token)
        {
            // Passing a null pair makes TokenValueToCredentialModel use the string exactly as
            // given.
            TokenValueToCredentialModel(null, token);
        }
        public void SetFromTokenPair(KeyValuePair<string, string> token)
        {
            TokenValueToCredentialModel(token);
        }
        public string GetTokenAsString()
        {
            // Only a valid model is rendered to a token; otherwise the result is an empty string.
            return model != null && model.IsValid ? TokenRender.ToTokenString(model) : string.Empty;
        }
        public KeyValuePair<string, string> GetTokenAsPair()
        {
            // For an invalid model the default pair, with null key and value, is returned;
            // TokenValueToCredentialModel treats exactly that pair as carrying no token.
            return model != null && model.IsValid ? TokenRender.ToTokenPair(model) : new KeyValuePair<string, string>();
        }
        /// <summary>
        /// 清空Credential为空
        /// </summary>
        public void Remove()
        {
            // Goes through the Model setter, so the in-memory model becomes an empty Credential
            // and the credential is removed from the request context.
            this.Model = null;
        }
        /// <summary>
        /// 滑动过期
        /// </summary>
        public void SlidingExpiration()
        {
            // Replaces the model with the returned Credential by assigning the field directly, so
            // neither the Model setter's null handling nor Update runs here.
            model = httpContext.SlidingCredentialExpiration(this.model);
        }
        /// <summary>
        /// IP地址
        /// </summary>
        public string IPAddress
        {
            get
            {
                // Computed from the request on each read; it is not part of the stored credential.
                return ContextHelper.GetIP(httpContext);
            }
        }
        /// <summary>
        /// 用户唯一数字标识
        /// </summary>
        public int ID
        {
            get
            {
                // This and the following read-only properties pass straight through to the current
                // model, so they reflect Add and Set changes even before Update persists them.
                return this.model.ID;
            }
        }
        /// <summary>
        /// 用户唯一GUID标识
        /// </summary>
        public string Guid
        {
            get
            {
                return this.model.Guid;
            }
        }
        /// <summary>
        /// 用户唯一工作工号
        /// </summary>
        public string Unicode
        {
            get
            {
                return this.model.Unicode;
            }
        }
        /// <summary>
        /// 用户登陆名
        /// </summary>
        public string UserName
        {
            get
            {
                return this.model.UserName;
            }
        }
        /// <summary>
        /// 用户显示名称
        /// </summary>
        public string DisplayName
        {
            get
            {
                return this.model.DisplayName;
            }
        }
        /// <summary>
        /// 用户电邮
        /// </summary>
        public string Email
        {
            get
            {
                return this.model.Email;
            }
        }
        /// <summary>
        /// 用户电话
        /// </summary>
        public string Phone
        {
            get
            {
                return this.model.Phone;
            }
        }
        /// <summary>
        /// 头像
        /// </summary>
        public string AvatarImage
        {
            get
            {
                return this.model.AvatarImage;
            }
        }

        /// <summary>
        /// 账户类型集合
        /// </summary>
        public List<int> AccountTypeIDs
        {
            get
            {
                return this.model.AccountTypeIDs;
            }
        }
        /// <summary>
        /// 系统角色集合
        /// </summary>
        public List<int> SystemRoleIDs
        {
            get
            {
                return this.model.SystemRoleIDs;
            }
        }
        /// <summary>
        /// 系统组集合
        /// </summary>
        public List<int> UserGroupIDs
        {
            get
            {
                return this.model.UserGroupIDs;
            }
        }
        /// <summary>
        /// 应用集合
        /// </summary>
        public List<int> ApplicationIDs
        {
            get
            {
                return this.model.ApplicationIDs;
            }
        }
        /// <summary>
        /// 自定义标识集合
        /// </summary>
        public Dictionary<string, List<int>> AuthReferenceIDs
        {
            get
            {
                return this.model.AuthReferenceIDs;
            }
        }
        /// <summary>
        /// 其他参数
        /// </summary>
        public Dictionary<string, object> OtherParams
        {
            get
            {
                return this.model.OtherParams;
            }
        }
        /// <summary>
        /// Cookie过期时间
        /// </summary>
        public DateTime ExpiryTime
        {
            get
            {
                return model.ExpiryTime;
            }
        }

        /// <summary>
        /// 是否合法记录
        /// </summary>
        public bool IsValid
        {
            get
            {
                return model.IsValid;
            }
        }
        /// <summary>
        /// 当前登陆用户的来源域名
        /// </summary>
        public string Host
        {
            get
            {
                return model.Host;
            }
        }
        /// <summary>
        /// 授权登陆后的用户AccessToken
        /// </summary>
        public string AccessToken
        {
            get
            {
                return model.AccessToken;
            }
        }
        /// <summary>
        /// 授权登陆后的用户RefreshToken
        /// </summary>
        public string RefreshToken
        {
            get
            {
                return model.RefreshToken;
            }
        }
        /// <summary>
        /// 账户类型标识
        /// </summary>
        /// <param name="id">子项标识</param>
        /// <param name="updateChanges"></param>
        public void AddAccountTypeID(int id, bool updateChanges = true)
        {
            // Like the other Add methods, an ID that is already present is not appended again.
            if (!model.HasAccountTypeID(id)) model.AccountTypeIDs.Add(id);
            // With updateChanges false the ID stays only in the in-memory model; a later call with
            // the default true, or any Model assignment, writes it to the request.
            Update(updateChanges);
        }
        public bool HasAccountTypeID(int id)
        {
            return model.HasAccountTypeID(id);
        }
        public bool HasAccountTypeIDs(string ids)
        {
            // Parsing of the ids string is left entirely to the model's HasAccountTypeIDs; this
            // wrapper adds no checks of its own.
            return model.HasAccountTypeIDs(ids);
        }

        /// <summary>
        /// 系统角色标识
        /// </summary>
        /// <param name="id">系统角色标识</param>
        /// <param name="updateChanges"></param>
        public void AddSystemRoleID(int id, bool updateChanges = true)
        {
            model.AddSystemRoleID(id);
            // For example, AddSystemRoleID(3, false) followed by AddSystemRoleID(5) leaves both
            // IDs in the model and calls SetCredential only once, on the second call.
            Update(updateChanges);
        }
        public bool HasSystemRoleID(int id)
        {
            return model.HasSystemRoleID(id);
        }
        public bool HasSystemRoleIDs(string ids)
        {
            return model.HasSystemRoleIDs(ids);
        }

        /// <summary>
        /// 系统组标识
        /// </summary>
        /// <param name="id">系统组标识</param>
        /// <param name="updateChanges"></param>
        public void AddUserGroupID(int id, bool updateChanges = true)
        {
            model.AddUserGroupID(id);
            Update(updateChanges);
        }
        public bool HasUserGroupID(int id)
        {
            return model.HasUserGroupID(id);
        }
        public bool HasUserGroupIDs(string ids)
        {
            return model.HasUserGroupIDs(ids);
        }

        /// <summary>
        /// 系统标识
        /// </summary>
        /// <param name="id">系统标识</param>
        /// <param name="updateChanges"></param>
        public void AddApplicationID(int id, bool updateChanges = true)
        {
            model.AddApplicationID(id);
            Update(updateChanges);
        }
        public bool HasApplicationID(int id)
        {
            return model.HasApplicationID(id);
        }
        public bool HasApplicationIDs(string ids)
        {
            return model.HasApplicationIDs(ids);
        }

        /// <summary>
        /// 用户自定义标识
        /// </summary>
        /// <param name="type">自定义引用类型</param>
        /// <param name="id">引用标识</param>
        /// <param name="updateChanges"></param>
        public void AddAuthReferenceID(string type, int id, bool updateChanges = true)
        {
            // The type and id are handed to the model unchanged; AuthReferenceIDs exposes them
            // grouped as lists of IDs under string keys.
            model.AddAuthReferenceID(type, id);
            Update(updateChanges);
        }
        public bool HasAuthReferenceID(string type, int id)
        {
            return model.HasAuthReferenceID(type, id);
        }
        public bool HasAuthReferenceIDs(string type, string ids)
        {
            return model.HasAuthReferenceIDs(type, ids);
        }
        public bool HasProcessID(int id)
        {
            // Unlike the other Has methods, this one has no matching Add method in this class.
            return model.HasProcessID(id);
        }


        /// <summary>
        /// 用户自定义键值对
        /// </summary>
        /// <param name="key">键值</param>
        /// <param name="val">对象</param>
        /// <param name="updateChanges"></param>
        public void SetParam(string key, object val, bool updateChanges = true)
        {
            // The value goes into the model, and unless updateChanges is false the whole model is
            // then written to the request.
            model.SetParam(key, val);
            Update(updateChanges);
        }
        /// <summary>
        /// 是否存在用户自定义键值
        /// </summary>
        /// <param name="key">键值</param>
        /// <returns></returns>
        public bool HasParam(string key)
        {
            return model.HasParam(key);
        }
        /// <summary>
        /// 读取用户自定义键值
        /// </summary>
        /// <param name="key">键值</param>
        /// <returns></returns>
        public object GetParam(string key)
        {
            return model.GetParam(key);
        }
        /// <summary>
        /// 读取参数值
        /// </summary>
        /// <typeparam name="V"></typeparam>
        /// <param name="key"></param>
        /// <returns></returns>
        public V GetValue<V>(string key) where V : IConvertible
        {
            // V is limited to IConvertible types, while GetModel below takes reference types; both
            // leave the lookup and conversion of the key to the model.
            return model.GetValue<V>(key);
        }
        /// <summary>
        /// 读取参数值
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key"></param>
        /// <returns></returns>
        public T GetModel<T>(string key) where T : class
        {
            return model.GetModel<T>(key);
        }
        /// <summary>
        /// 删除用户自定义键值
        /// </summary>
        /// <param name="key">键值</param>
        public void DelParam(string key)
        {
            // Like SetParam, the removal is written back to the request.
            model.DelParam(key);
            Update();
        }
        /// <summary>
        /// 设置Root值
        /// </summary>
        /// /// <param name="val">对象</param>
        /// <param name="updateChanges"></param>
        public void SetRoot(object val, bool updateChanges = true)
        {
            // Stores a single value with no key and persists it the same way SetParam does.
            model.SetRoot(val);
            Update(updateChanges);
        }
        /// <summary>
        /// 读取Root初始值
        /// </summary>
        /// <returns></returns>
        public object GetRoot()
        {
            return model.GetRoot();
        }
        /// <summary>
        /// 读取Root初始值
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public T GetRoot<T>() where T : class
        {
            return model.GetRoot<T>();
        }

        /// <summary>
        /// 更新状态
        /// </summary>
        private void Update(bool updateChanges = true)
        {
            // Every persisting method ends here; SetCredential stores the entire current model, so
            // one call also persists any earlier changes made with updateChanges false.
            if (updateChanges)
            {
                httpContext.SetCredential(model);
            }
        }
        private void TokenValueToCredentialModel(KeyValuePair<string, string>? pair, string value = null)
        {
            // A non-null pair overrides the value argument; SetFromTokenString passes null so its
            // string is used directly.
            if (pair.HasValue)
            {
                // The default pair, as returned by GetTokenAsPair for an invalid model, leaves
                // value null. Otherwise key and value are joined by a single space, so ("k",
                // "abc") becomes "k abc".
                if (!pair.Equals(new KeyValuePair<string, string>()))
                    value = pair?.Key + " " + pair?.Value;
            }
            // The rendered result goes through the Model setter, so a non-null Credential is
            // stored on the request, and a null one clears the model and removes the stored
            // credential.
            this.Model = CredentialRender.RenderFromToken(value);
        }
    }
}
