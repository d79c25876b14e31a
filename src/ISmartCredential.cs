using SmartLibrary.Models;
using System;
using System.Collections.Generic;

namespace SmartLibrary.NetCore
{
    /// <summary>
    /// İstemcinin Context üzerinden erişebildiği bir nesnedir, istemcinin erişim bilgileri ve istek yaptığı servis üzerindeki geçici verileri barındırır[Session benzeri]
    /// </summary>
    public interface ISmartCredential : IDisposable
    {
        /// <summary>
        /// Credential modeldir, daha detaylı bilgi javascript tarafından ulaşılan json modele bakılabilinir
        /// </summary>
        Credential Model { get; set; }

        /// <summary>
        /// Credential tokeni
        /// </summary>
        /// <param name="token">Credential token</param>
        void SetFromTokenString(string token);

        /// <summary>
        /// Credential tokenin keyvalue olarak tutulabilen key ve encrypt edilmiş value bilgisi
        /// </summary>
        /// <param name="token">Credential token</param>
        void SetFromTokenPair(KeyValuePair<string, string> token);

        /// <summary>
        /// İstemcinin client-server erişimleri arasında işlem yapması için gönderilmesi gereken Credential nesnesi
        /// Authorization Header değeride denir
        /// </summary>
        string GetTokenAsString();

        /// <summary>
        /// İstemcinin client-server erişimleri arasında işlem yapması için gönderilmesi gereken Credential nesnesi
        /// Authorization Header keyvalue pair değeri olarak denir
        /// </summary>
        KeyValuePair<string, string> GetTokenAsPair();

        /// <summary>
        /// Kullanıcının sisteme erişimlerini engeller
        /// </summary>
        void Remove();

        /// <summary>
        /// Mevcut istemcinin erişim süresini uzatır
        /// </summary>
        void SlidingExpiration();

        /// <summary>
        /// İstek yapan ip
        /// </summary>
        string IPAddress { get; }

        /// <summary>
        /// Credential ID
        /// </summary>
        int ID { get; }

        /// <summary>
        /// Credential Guid
        /// </summary>
        string Guid { get; }

        /// <summary>
        /// Credential Unicode
        /// </summary>
        string Unicode { get; }

        /// <summary>
        /// Credential kullanıcı adı
        /// </summary>
        string UserName { get; }

        /// <summary>
        /// Credential kimliğin gösterim adı
        /// </summary>
        string DisplayName { get; }

        /// <summary>
        /// Credential mail adresi
        /// </summary>
        string Email { get; }

        /// <summary>
        /// Credential Gsm telefon no
        /// </summary>
        string Phone { get; }

        /// <summary>
        /// Credential Profil foto url/base64
        /// </summary>
        string AvatarImage { get; }

        /// <summary>
        /// Credential'e bağlı hesap tipleri seçilmiştir
        /// </summary>
        List<int> AccountTypeIDs { get; }

        /// <summary>
        /// Credential'e bağlı sistem rolles
        /// </summary>
        List<int> SystemRoleIDs { get; }

        /// <summary>
        /// Credential'e bağlı kullanıcı grupları
        /// </summary>
        List<int> UserGroupIDs { get; }

        /// <summary>
        /// Credential'e bağlı uygulamalar
        /// </summary>
        List<int> ApplicationIDs { get; }

        /// <summary>
        /// Credential'e bağlı referanslar
        /// </summary>
        Dictionary<string, List<int>> AuthReferenceIDs { get; }

        /// <summary>
        /// Credential'i oluştururken set edilen parametreler
        /// </summary>
        Dictionary<string, object> OtherParams { get; }

        /// <summary>
        /// Credential'in geçerlilik tarih ve saati
        /// </summary>
        DateTime ExpiryTime { get; }

        /// <summary>
        /// Credential geçerli ise true döner
        /// </summary>
        bool IsValid { get; }

        /// <summary>
        /// Credential'in üzerinde çalıştığı host
        /// </summary>
        string Host { get; }

        /// <summary>
        /// Credential'in erişim tokeni
        /// </summary>
        string AccessToken { get; }

        /// <summary>
        /// Credential'in yenileme tokeni
        /// </summary>
        string RefreshToken { get; }

        /// <summary>
        /// Credential hesap tipi bilgisi ekler
        /// </summary>
        void AddAccountTypeID(int id, bool updateChanges = true);

        /// <summary>
        /// Credential hesap tipi bilgisi döner
        /// </summary>
        bool HasAccountTypeID(int id);
        /// <summary>
        /// Checks several account type IDs passed together in one string.
        /// </summary>
        bool HasAccountTypeIDs(string ids);

        /// <summary>
        /// Credential sistem rolü bilgisi ekler
        /// </summary>
        void AddSystemRoleID(int id, bool updateChanges = true);
        /// <summary>
        /// Checks one system role ID on the credential.
        /// </summary>
        bool HasSystemRoleID(int id);
        /// <summary>
        /// Checks several system role IDs passed together in one string.
        /// </summary>
        bool HasSystemRoleIDs(string ids);

        /// <summary>
        /// Credential kullanıcı grubu ekler
        /// </summary>
        void AddUserGroupID(int id, bool updateChanges = true);
        /// <summary>
        /// Checks one user group ID on the credential.
        /// </summary>
        bool HasUserGroupID(int id);
        /// <summary>
        /// Checks several user group IDs passed together in one string.
        /// </summary>
        bool HasUserGroupIDs(string ids);

        /// <summary>
        /// Credential uygulama ekler
        /// </summary>
        void AddApplicationID(int id, bool updateChanges = true);
        /// <summary>
        /// Checks one application ID on the credential.
        /// </summary>
        bool HasApplicationID(int id);
        /// <summary>
        /// Checks several application IDs passed together in one string.
        /// </summary>
        bool HasApplicationIDs(string ids);

        /// <summary>
        /// Credential referans ekler
        /// </summary>
        void AddAuthReferenceID(string type, int id, bool updateChanges = true);
        /// <summary>
        /// Checks one reference ID under the given reference type.
        /// </summary>
        bool HasAuthReferenceID(string type, int id);
        /// <summary>
        /// Checks several reference IDs, passed together in one string, under the given reference
        /// type.
        /// </summary>
        bool HasAuthReferenceIDs(string type, string ids);
        /// <summary>
        /// Checks a process ID; unlike the others it has no matching Add method.
        /// </summary>
        bool HasProcessID(int id);

        /// <summary>
        /// Credential ile birlikte parametre oluşturur
        /// </summary>
        /// <param name="updateChanges">Credential tokeni tekrar üretip clientın istek yaptığı son vendor provider'a set edecektir - varsayılan true</param>
        void SetParam(string key, object val, bool updateChanges = true);

        /// <summary>
        /// İstenilen parametre bulunuyorsa true döner
        /// </summary>
        bool HasParam(string key);

        /// <summary>
        /// İstenilen parametreyi döner, yoksa null döner!
        /// </summary>
        object GetParam(string key);

        /// <summary>
        /// İstenilen parametreye göre value alımı gerçekleştirir, ulaşılan parametre string tipinde ise tipine göre conversion yapar
        /// </summary>
        V GetValue<V>(string key) where V : IConvertible; //Convert tipleri string, int16, int32, double vb tipleri kapsar

        /// <summary>
        /// İstenilen parametreye göre model alımı gerçekleştirir, ulaşılan parametre string tipinde ise tipine göre conversion yapar
        /// </summary>
        T GetModel<T>(string key) where T : class;

        /// <summary>
        /// İstenilen paranetreyi yok eder
        /// </summary>
        void DelParam(string key);

        /// <summary>
        /// Credential'in rewrite edilemez olan data nesnesidir, değiştiremez ve eriştiğiniz obje üzerindeki değer güncellemeleri provider tarafına dönmeyeceğinden listeye ekleme yapamaz ve işlem yapamazsınız!
        /// </summary>
        void SetRoot(object val, bool updateChanges = true);

        /// <summary>
        /// Varsayılan Root nesnesini getirir
        /// </summary>
        object GetRoot();

        /// <summary>
        /// İstenilen formattaki Root nesnesini getirir
        /// </summary>
        T GetRoot<T>() where T : class;
    }
}
