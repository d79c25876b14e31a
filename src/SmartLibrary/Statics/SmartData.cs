using SmartLibrary.Access;
using SmartLibrary.DataBase;

using SmartLibrary.Extensions;
using SmartLibrary.Logger;
using SmartLibrary.Models;
using SmartLibrary.Stream;
using Microsoft.Extensions.Caching.Memory;
using System.Collections.Concurrent;

namespace SmartLibrary.Statics
{
    /// <summary>
    /// <para>Akıllı veri havuzu üretiyor.</para>
    /// <para>Üretilen veriler Memory Cache sistemindedir.</para>
    /// <para>SmartData.Set ile eklenen yada silinen veriler havuzu refresh ederler.</para>
    /// <para>SmartData.Get, sadece key değerini yolladığınızda MemoryCache'den okuma yapar.</para>
    /// <para>Eğer key değeri ile veri bulamaz ise isteğin gönderilmiş olduğu bilgilerden yeniden veriyi otomatik olarak çeker.</para>
    /// </summary>
    public static class SmartData
    {
        #region Veriyi Önbelleğe Yazma

        /// <summary>
        /// Standart olarak verinin yenilenmeyeceğini, belirtilen süre sonunda havuzdan kaldırılacağını gösterir.
        /// Yenilenme ile ilgili bilgiler bu method ile birleştirilemez.
        /// </summary>
        /// <param name="key">Verinin havuzda saklanması için belirtilen anahtar isim</param>
        /// <param name="val">Belleğe saklanacak veri</param>
        /// <param name="expiryTime">Sürenin geçeceği saat ve dakika</param>
        public static void Set(string key, object val, DateTime expiryTime)
        {
            // The absolute moment is turned into a span from now, because CacheOptions holds a
            // duration. With AutoRenewal off, the entry simply disappears at expiry and Get
            // returns null.
            DateTimeSpan span = new(expiryTime, DateTime.Now);
            Set(key, val, new CacheOptions()
            {
                AutoRenewal = false,
                ExpiryTime = new TimeSpan(span.TotalTicks),
            });
        }

        /// <summary>
        /// Belirtilen anahtar için önbellek seçeneklerini kaydeder, veri bir sonraki okumada bu seçeneklere göre yüklenir.
        /// </summary>
        /// <param name="key">Verinin havuzda saklanması için belirtilen anahtar isim</param>
        /// <param name="options">Önbellek oluşturma, kaldırma ve yenilenme seçeneklerini içeer</param>
        /// <exception cref="ArgumentNullException"></exception>
        public static void Set(string key, CacheOptions options)
        {
            // Only the options are recorded. Since val is null, nothing is cached, so the first
            // Get misses and loads from the configured renewal source.
            Set(key, null, options);
        }

        /// <summary>
        /// Belirtilen kayıt bilgilerini MemoryCacheden siler ve belirtilen önbellek seçeneklerine göre yeniden değer yükler.
        /// </summary>
        /// <param name="key">Verinin havuzda saklanması için belirtilen anahtar isim</param>
        /// <param name="val">Belleğe saklanacak veri</param>
        /// <param name="options">Önbellek oluşturma, kaldırma ve yenilenme seçeneklerini içeer</param>
        /// <exception cref="ArgumentNullException"></exception>
        public static void Set(string key, object val, CacheOptions options)
        {
            if (options is null)
                throw new ArgumentNullException(nameof(options));

            // Options are stored even when val is null. They replace any earlier options for the
            // key.
            SetCacheOptions(key, options);

            if (val is not null)
            {
                // Expiry is measured from the local time of writing. When both limits are set,
                // whichever comes first removes the entry. For example, with 10 minutes absolute
                // and 2 minutes sliding, an entry idle for 2 minutes is dropped, and a busy one
                // goes at 10 minutes.
                Cache.Set(key, val, new MemoryCacheEntryOptions
                {
                    // Önbellek tutulacak süreyi ve süre sona erme sonrasında yapılacakları belirttik
                    AbsoluteExpiration = new DateTimeOffset(DateTime.Now.Add(options.ExpiryTime)),
                    SlidingExpiration = options.SlidingExpiration
                });
                // The backup copy is written after caching. Get falls back to it when a later
                // renewal throws.
                if (options.BackupToLocal)
                {
                    string recordPath = GetBackupFilePath(key);
                    KnStreamSer.WriteTextDoc(recordPath, val, true);
                }
            }
        }
        #endregion

        #region Veriyi Okuma
        /// <summary>
        /// GetValue and GetModel both read through Get, so a miss triggers the same renewal and
        /// fallback.
        /// </summary>
        public static V GetValue<V>(string key) where V : System.IConvertible
        {
            return Get(key).ToValue<V>();
        }
        public static T GetModel<T>(string key) where T : class
        {
            return Get(key).ToModel<T>();
        }

        /// <summary>
        /// Belirtilen key bilgisine göre önbellekten değer dendürür, bulamadığında ise son yenilenme isteği ayalrlarına göre veriyi veritabanı yada istek olarak yeniden getirir.
        /// </summary>
        /// <param name="key">Getirilmek istenen verinin anahtar bilgisi</param>
        /// <returns>Akıllı veri havuzunda bulunan 'object' değer. Eğer yoksa önbellek oluştuurucu seçeneklerine göre null gelebilir.</returns>
        public static object Get(string key)
        {
            // A cache hit returns at once, without consulting the stored options.
            object value = Cache.Get(key);
            if (value is null)
            {
                var options = GetCacheOptions(key);
                // AutoRenewal has a side effect. When it returns false it deletes the key's
                // options, so later misses return null without another lookup.
                if (options != null && AutoRenewal(options, key))
                {
                    try
                    {
                        // Sources are tried in a fixed order: request, then SQL, then file. Only
                        // the first configured source is used.
                        if (options.RenewalRequestInfo != null)
                            value = RenewalWithRequestInfo(options.RenewalRequestInfo);
                        else if (options.RenewalSQLInfo != null)
                            value = RenewalWithSQLInfo(options.RenewalSQLInfo);
                        else if (options.RenewalFilePath.IsValid())
                            value = RenewalWithFilePath(options.RenewalFilePath);
                        // A reload goes back through Set, which restarts expiry and rewrites the
                        // backup. A null result is not cached, so the next Get tries again.
                        if (value != null)
                            Set(key, value, options);
                    }
                    catch (Exception exc)
                    {
                        log.TryCatch("Akıllı veri havuzundan veri getirme", null, 0, new { key, options }, exc: exc);
                        // The backup is used only when BackupToLocal is set and the file exists.
                        // Otherwise the original exception is rethrown.
                        if (options.BackupToLocal)
                        {
                            string recordPath = GetBackupFilePath(key);
                            if (File.Exists(recordPath))
                            {
                                log.Info("Yerel yedekleme dosyasından veri okundu", null, 0, key: key);
                                // The backup is returned as raw text and is not put back into the
                                // cache, so every later Get retries the source first.
                                value = RenewalWithFilePath(recordPath);
                            }
                            else throw;
                        }
                        else
                            throw;
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// Önbellekten ilgili veri kalktığında eğer örek {CacheOptions} seçeneklerinde 
        /// isteğin gönderilmiş olduğu bilgiler varsa bunlardan yeniden bilgileri çeker.
        /// </summary>
        /// <param name="requestInfo"></param>
        /// <returns></returns>
        private static object RenewalWithRequestInfo(RequestModel requestInfo)
        {
            try
            {
                // Only the listed fields carry over into the new request, which is then sent.
                var request = new RequestModel
                {
                    Url = requestInfo.Url,
                    Type = requestInfo.Type,
                    Body = requestInfo.Body,

                    TokenKey = requestInfo.TokenKey,
                    AuthToken = requestInfo.AuthToken,
                    Headers = requestInfo.Headers,
                    Cookies = requestInfo.Cookies,

                    GetResponseCookies = requestInfo.GetResponseCookies,
                    GetResponseHeaders = requestInfo.GetResponseHeaders,
                    PassSSLPolicyErrors = requestInfo.PassSSLPolicyErrors
                };
                var response = request.ReturnResponseModel();
                if (response.IsSuccessful)
                {
                    return response.Result;
                }
                else
                {
                    // The response message becomes the exception message. The full response JSON
                    // is kept in the inner exception.
                    throw new Exception(response.Message, new Exception(response.ToJson()));
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Önbellekten ilgili veri kalktığında eğer örek {CacheOptions} seçeneklerinde 
        /// veritabanından veri çekmek için gereken bilgiler varsa bunlardan yeniden bilgileri çeker.
        /// </summary>
        /// <param name="sqlInfo"></param>
        /// <returns></returns>
        private static object RenewalWithSQLInfo(SQLRequest sqlInfo)
        {
            try
            {
                using SmartSQL db = new(sqlInfo.ConnectionString);
                // A connection is opened for each renewal and disposed by the using declaration.
                return db.SelectJson(sqlInfo.Query);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Önbellekten ilgili veri kalktığında eğer örek {CacheOptions} seçeneklerinde 
        /// dosyadan veri çekmek için gereken bilgiler varsa bunlardan yeniden bilgileri çeker.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private static object RenewalWithFilePath(string filePath)
        {
            try
            {
                return File.ReadAllText(filePath);
            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion

        #region Veriyi Siler yada Yeniler

        /// <summary>
        /// Belirtilen anahtar bilgisi ile kalıcı sözdüzeden ve cach de nsilmeye çalışır.
        /// Data tabanından silme gibi işlemlerin ardından önbellekte kalan versiyonları temzieler.
        /// </summary>
        /// <param name="key">Verinin havuzda saklanması için belirtilen anahtar isim</param>
        public static void Del(string key)
        {
            // Options are removed first, so a Get running between the two steps either hits the
            // still-cached value or finds no options to reload from. The backup file stays on
            // disk.
            DelCacheOptions(key);
            Cache.Remove(key);
        }

        /// <summary>
        /// Belirtilen anahtar bilgisi ile önbellekten siliyor ardındanda yeniden getiriyor.
        /// Eski versiyon ile yeni versiyonu aynı ana getirerek yenilemek için kullanılması beklenen methoddur.
        /// </summary>
        /// <param name="key">Anahtar değeri ile ilişkili, belleğe saklanmış veri</param>
        public static void Refresh(string key)
        {
            // Get reloads through the stored options. Without auto-renewal, Get deletes those
            // options and the value stays gone.
            Cache.Remove(key);
            Get(key);
        }
        #endregion

        #region Önbelleği Tutan Ana Değişkenler
        /// <summary>
        /// This cache belongs to the process and is separate from any injected cache. Only backup
        /// files survive a restart.
        /// </summary>
        private static MemoryCache Cache { get; } = new(new MemoryCacheOptions());

        private static ConcurrentDictionary<string, CacheOptions>? Options { get; set; } = new();
        #endregion

        #region Önbellek Seçenekleri Metotları
        /// <summary>
        /// Übellek seçeneklerini merkezi bir havuz üzerinden yönetmeyi sağlar.
        /// Böylece sistem üzerinde sürekli options göndermeye gerek kalmaz.
        /// Ama en son options bilgisi ile cach değeri yenilenir.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="options"></param>
        private static void SetCacheOptions(string key, CacheOptions options)
        {
            if (Options is null) Options = [];
            // TryAdd followed by the indexer means the latest options for a key always win.
            if (!Options.TryAdd(key, options))
                Options![key] = options;
        }

        /// <summary>
        /// Belirtilen anahtara ait buellek seçenklerini verir.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        private static CacheOptions? GetCacheOptions(string key)
        {
            if (Options is null) Options = [];
            if (Options.TryGetValue(key, out CacheOptions? options))
                return options;
            return null;
        }

        /// <summary>
        /// Removing a key that is absent, or doing so while Options is null, does nothing.
        /// </summary>
        private static void DelCacheOptions(string key)
        {
            Options?.TryRemove(key, out _);
        }

        /// <summary>
        /// Otomatik yenilemenin ayarlı olması ve isteklerin belirtilmiş olması durumunu kontrol eder.
        /// </summary>
        /// <param name="options"></param>
        /// <returns></returns>
        private static bool AutoRenewal(this CacheOptions options, string key)
        {
            if (options.AutoRenewal &&
                (options.RenewalRequestInfo != null ||
                 options.RenewalSQLInfo != null ||
                 options.RenewalFilePath.IsValid()))
                return true;
            else
            {
                DelCacheOptions(key);
                return false;
            }
        }
        #endregion

        #region Çeşitli Araç Fonksiyonlar
        /// <summary>
        /// Belirli bir anahtar bilgisi ile belirlenen önbellek seçeneklerindeki dosya yolu planlamasının tam hali.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        private static string GetBackupFilePath(string key)
        {
            // The backup is a file named key + ".json" in the folder returned by SelectFolder. The
            // key "rates" maps to "rates.json".
            var folderPath = KnStreamSer.SelectFolder(Folders.JSON, "SmartData");
            string recordPath = Path.Combine(folderPath, key + ".json");
            return recordPath;
        }
        #endregion

        #region Diğer Referanslar

        private static readonly KnStream KnStreamSer = new();

        private static readonly SLogger log = new("smartData");
        #endregion

    }

}
