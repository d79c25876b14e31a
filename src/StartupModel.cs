/*
 * Gathers the application's startup settings in one configuration object, most of them with
 * defaults, plus small option types for cryptography keys, a SignalR hub and service URLs. The
 * constructor fills a default route list and an empty SQL connection list. The three Add*Service
 * methods record key-type to mapped-type pairs in dictionaries created on first use. Nothing here
 * applies the settings; the object only stores them.
 */
using SmartLibrary.Crypto;
using SmartLibrary.Extensions;
using SmartLibrary.Logger;
using SmartLibrary.Models;
using System;
using System.Collections.Generic;

namespace SmartLibrary.NetCore
{
    public class StartupConfig
    {
        public StartupConfig()
        {
            // Order values rise from 1 to 50. The fixed captcha and CSP-report routes come first,
            // then the area, default and api patterns, and last the {*url} catch-all, which sends
            // any path to error/index with code 404.
            this.EndpointSchemas = new List<EndpointSchema>
            {
                new EndpointSchema { Order = 1, Name = "captchaImage", Pattern = "captcha/image", Defaults = new { controller = "captcha", action = "image" } },
                new EndpointSchema { Order = 2, Name = "captchaCheck", Pattern = "captcha/check", Defaults = new { controller = "captcha", action = "check" } },
                new EndpointSchema { Order = 3, Name = "cspReportLog", Pattern = "cspReport/addLog", Defaults = new { controller = "cspReport", action = "add" } },
                new EndpointSchema { Order = 20, Name = "areas", Pattern = "{area:exists}/{controller=home}/{action=index}/{id?}" },
                new EndpointSchema { Order = 30, Name = "default", Pattern = "{controller=home}/{action=index}/{id?}" },
                new EndpointSchema { Order = 40, Name = "api", Pattern = "api/{controller?}/{action?}/{id?}" },
                new EndpointSchema { Order = 50, Name = "404", Pattern = "{*url}", Defaults = new { controller = "error", action = "index", code = 404 } }
            };

            // Starts empty rather than null, unlike most collection properties here, which stay
            // null until assigned.
            this.SQLConnectionInfos = new List<SQLConnectionInfo>();
        }

        public int SessionTimeoutMinute { get; set; } = 30;

        public bool UseMemoryCache { get; set; } = true;

        public bool UseHttpsRedirection { get; set; } = true;

        public string AntiforgeryHeaderName { get; set; } = "XSRF-TOKEN";


        /// <summary>
        /// Minutes: 10080 is 7 days (7 × 24 × 60).
        /// </summary>
        public int CookieTimeoutMinute { get; set; } = 10080;

        public bool CheckConsentNeeded { get; set; } = true;

        public bool CompressResponse { get; set; } = true;

        public int CompressionLevel { get; set; } = 0;

        public bool CachingResponse { get; set; } = false;

        /// <summary>
        /// 1440 minutes is one day.
        /// </summary>
        public int CachingResponseTimeoutMinute { get; set; } = 1440;

        public bool UseStaticFiles { get; set; } = true;

        /// <summary>
        /// 43200 minutes is 30 days (30 × 1440).
        /// </summary>
        public int StaticsTimeoutMinute { get; set; } = 43200;

        public bool UseExceptionHandler { get; set; } = true;

        public string ExceptionHandlerPath { get; set; } = "/error/index";

        public string ExceptionHandlerLog { get; set; } = "critical";


        public bool UseSession { get; set; }

        public List<EndpointSchema> EndpointSchemas { get; set; }


        public string[] SpecificOrigins { get; set; }

        public string LogConfigsFilePath { get; set; }

        public List<LogConfig> LogConfigs { get; set; }

        public CryptographyConfig Cryptography { get; set; }


        public List<SQLConnectionInfo> SQLConnectionInfos { get; set; }

        public URLContainerModel URLContainer { get; set; }

        /// <summary>
        /// Sistemin genel proses listesini tutan değişken...
        /// </summary>
        public List<ProcessModel> SystemProcesses { get; set; }


        /// <summary>
        /// sAuthorize objesi üzerinden gelen isteklerin Filterlerini yapılandırmak için kullanılır...
        /// </summary>
        public AuthConfig AuthConfig { get; set; }

        public string AuthTokenShema { get; set; } = "sAuth";

        public string AuthTokenData { get; set; }

        public bool AddTokenToAllRequests { get; set; } = false;


        public bool UseETagger { get; set; } = false;


        public Dictionary<string, string> CustomHeaders { get; set; }


        /// <summary>
        /// HttpSecurityHeaders kullanılarak tüm gerekli güvenlik header tanımlarının yapılmasını sağlayan bloktur...
        /// </summary>
        public bool SetSecurityHeaders { get; set; } = false;

        /// <summary>
        /// Content Security Policy (CSP) nedir? 
        /// CSP istemci taraflı çalışan kodun hangi kaynaklardan beslenebileceğini tarayıcı tarafına söylemeyi sağlar. 
        /// Teoride cross site scripting, dolayısıyla XSS ataklarına defans için kullanılabilir. 
        /// Fakat çoğu zaman pek de uygun bir defansı oluşturmaz, çünkü XSS açıklarının sebebi zaman zaman çok basittir.
        /// Örneğin, uygulama kendi içinde cross-domain istekleri kısıtlamıyorsa, CSP de bu durumu kısıtlayamaz.
        /// </summary>    
        public CspOptions CspOptions { get; set; }


        /// <summary>
        /// Global olarak Singleton bağımlılıkları ekleyen blok...
        /// </summary>
        public Dictionary<Type, Type> SingletonServices { get; set; }

        /// <summary>
        /// T1 becomes the key and T2 the mapped type. When IsNullOrEmpty reports the dictionary as
        /// null or empty, a new one replaces it. Dictionary.Add throws ArgumentException if T1 is
        /// already present.
        /// </summary>
        public void AddSingletonService<T1, T2>()
        {
            if (SingletonServices.IsNullOrEmpty())
                SingletonServices = new Dictionary<Type, Type>();

            SingletonServices.Add(typeof(T1), typeof(T2));
        }


        /// <summary>
        /// Global olarak Scoped bağımlılıkları ekleyen blok...
        /// </summary>
        public Dictionary<Type, Type> ScopedServices { get; set; }

        /// <summary>
        /// Same pattern as AddSingletonService, using its own dictionary; registering the same T1
        /// twice throws.
        /// </summary>
        public void AddScopedService<T1, T2>()
        {
            if (ScopedServices.IsNullOrEmpty())
                ScopedServices = new Dictionary<Type, Type>();

            ScopedServices.Add(typeof(T1), typeof(T2));
        }


        /// <summary>
        /// Global olarak Transient bağımlılıkları ekleyen blok...
        /// </summary>
        public Dictionary<Type, Type> TransientServices { get; set; }

        /// <summary>
        /// Same pattern again for transient registrations; a duplicate T1 throws ArgumentException.
        /// </summary>
        public void AddTransientService<T1, T2>()
        {
            if (TransientServices.IsNullOrEmpty())
                TransientServices = new Dictionary<Type, Type>();

            TransientServices.Add(typeof(T1), typeof(T2));
        }


        public SignalRHub SignalRHub { get; set; }


        public bool UseSmartCaptcha { get; set; }


        public bool UseSmartSQL { get; set; }


        public bool UseHttpContextAccessor { get; set; } = true;

        public Dictionary<string, string> AccessTokens { get; set; }

        public Dictionary<string, CacheOptions> SmartData { get; set; }

        public int CaptchaCodeLenght { get; set; }

        public int CaptchaCodeType { get; set; }

        public Dictionary<string, HTMLHeader> HTMLHeaders { get; set; }

        public bool AddNewtonsoftJsonToBuilder { get; set; }

        public bool UserViewRenderService { get; set; }

        public bool PassAPIModelState { get; set; }

        public bool UseForceSSL { get; set; }

        public bool AllowOnlyMinCssAndJs { get; set; }

        public bool UseMicrosoftAuthorization { get; set; }
    }

    /// <summary>
    /// One engine type plus a separate key string for each kind of protected value; none of them
    /// has a default.
    /// </summary>
    public class CryptographyConfig
    {
        public Crypto.Engines.CryptoEngine EngineType { get; set; }
        public string PasswordKey { get; set; }
        public string PhoneNumberKey { get; set; }
        public string IdentityKey { get; set; }
        public string PayInfosKey { get; set; }
        public string AccessTokenKey { get; set; }
        public string OtherValuesKey { get; set; }
    }

    /// <summary>
    /// Holds a hub Type and a path string, both null until set.
    /// </summary>
    public class SignalRHub
    {
        public Type HubType { get; set; }
        public string HubPath { get; set; }
    }

    /// <summary>
    /// Fixed slots for several base URLs, plus Collection for any others. Collection is not created
    /// here, so it stays null until assigned.
    /// </summary>
    public class URLContainerModel
    {
        public string API { get; set; }
        public string CDN { get; set; }
        public string DEV { get; set; }
        public string DOC { get; set; }
        public string IMC { get; set; }
        public string LOG { get; set; }
        public string HUB { get; set; }

        public Dictionary<string, string> Collection { get; set; }
    }
}
