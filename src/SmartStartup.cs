/*
 * Turns one StartupConfig into an ASP.NET Core setup in three stages. The constructor copies
 * config values into shared static holders: tokens, log configs, connection strings, SmartData,
 * process models, session and exception settings, HTML headers and authorization. Each copy step
 * has its own try/catch, so a failure is logged and the remaining steps still run. The caller then
 * passes the WebApplicationBuilder to ConfigureServices and, after building, the WebApplication to
 * ConfigureApplication. Both read the same config together with those statics, so the constructor
 * must run first. Services are registered in the first call, and the middleware pipeline is added
 * in the second in a fixed order that ends with the controller routes.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using SmartLibrary.Access;
using SmartLibrary.Captcha;
using SmartLibrary.Common;
using SmartLibrary.Common.Helpers;
using SmartLibrary.Common.Statics;
using SmartLibrary.NetCore.Helpers;
using SmartLibrary.NetCore.Midlewares;
using SmartLibrary.NetCore.Services;
using SmartLibrary.Crypto;
using SmartLibrary.Crypto.Statics;
using SmartLibrary.DataBase;
using SmartLibrary.Extensions;
using SmartLibrary.Logger;
using SmartLibrary.Models;
using SmartLibrary.Statics;
using SmartLibrary.Stream;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.ResponseCaching;



namespace SmartLibrary.NetCore;

/// <summary>
/// SmartStartup class for advanced startup configurations and services management
/// </summary>

public class SmartStartup : IDisposable
{
    #region Variables

    /// <summary>
    /// IConfiguration service to get appsettings items from server
    /// </summary>
    private IConfiguration Configuration { get; }

    /// <summary>
    /// Startup configurations
    /// </summary>
    private readonly StartupConfig startupConfig;

    /// <summary>
    /// Logger for failures inside this class; each setup step reports its caught exception here
    /// through TryCatch.
    /// </summary>
    private readonly SLogger log;

    /// <summary>
    /// Computed once when the type is first used and reused for every response's Powered-By header.
    /// </summary>
    private static readonly string SLVersion = HelperExtensions.GetDllVersion(typeof(SmartStartup));

    #endregion Variables

    #region Constructors

    /// <summary>
    /// The config is kept for the later ConfigureServices and ConfigureApplication calls, and
    /// Initialize runs immediately, so the static holders are filled before either call.
    /// </summary>
    public SmartStartup(StartupConfig config, IConfiguration configuration)
    {
        startupConfig = config;
        Configuration = configuration;

        // Uses ExceptionHandlerLog as the logger name when the config has a valid one; otherwise
        // the logger falls back to the name "critical".
        log = (startupConfig is not null && startupConfig.ExceptionHandlerLog.IsValid()) ? new SLogger(startupConfig.ExceptionHandlerLog) : new SLogger("critical");
        log.Trace("SmartStartup servisi başlatıldı..");

        // Giving an AuthConfig forces UseHttpContextAccessor on. AddSingletonServices then
        // registers IHttpContextAccessor, ISmartHttpContext and ISmartCredential for such apps
        // even if the config left the flag off.
        if (startupConfig.AuthConfig is not null && !startupConfig.UseHttpContextAccessor)
        {
            startupConfig.UseHttpContextAccessor = true;
        }

        // Must come after the flag change above, although none of the Initialize steps read
        // UseHttpContextAccessor.
        Initialize(startupConfig);
    }

    #endregion Constructors

    #region Methods
    //                                      [Startup]
    #region 0-Init 

    /// <summary>
    /// Setting startup configurationss
    /// </summary>
    private void Initialize(StartupConfig config)
    {
        // The steps are independent of each other. Each one catches its own exceptions, so a bad
        // section (for example an undecryptable connection string) leaves the later sections still
        // applied.
        SetApiTokens(config);
        SetLogConfigs(config);
        SetConnectionStrings(config);
        SetSmartData(config);
        SetProcessModels(config);
        SetOtherStaticValues(config);
        SetHtmlHeaders(config);
        // SetAuthorization fills AuthContainer.Configuration, which SetSessions and UseSession
        // read later when they decide whether sessions are needed.
        SetAuthorization(config);


        // The start message is written only when Publics.AppOnTest is true.
        if (Publics.AppOnTest)
            log.Info($"{Publics.AppDomain} uygulaması başlatıldı.");
    }
    /// <summary>
    /// Registers each key/value pair of AccessTokens with HttpStatics.AddToken. The step is skipped
    /// when the collection fails IsValid.
    /// </summary>
    private void SetApiTokens(StartupConfig config)
    {
        try
        {
            if (config.AccessTokens.IsValid())
            {
                foreach (var itm in config.AccessTokens)
                {
                    HttpStatics.AddToken(itm.Key, itm.Value);
                }
            }
        }
        catch (Exception ex)
        {
            log.TryCatch("Bu uygulama için yetki anahtarlarını depolama", exc: ex);
        }
    }
    private void SetLogConfigs(StartupConfig config)
    {
        try
        {
            // AddLogConfig performs its own validity check, so a null or empty list simply adds
            // nothing.
            AddLogConfig(config.LogConfigs);
        }
        catch (Exception ex)
        {
            log.TryCatch("Log yapılandırmalarını derleme", exc: ex);
        }
    }
    /// <summary>
    /// Adds the entries in list order to LogStatics, one call per entry.
    /// </summary>
    private static void AddLogConfig(List<LogConfig> logConfigs)
    {

        if (logConfigs.IsValid())
        {
            for (int i = 0; i < logConfigs.Count; i++)
            {
                LogStatics.AddLogConfig(logConfigs[i]);
            }
        }
    }
    /// <summary>
    /// The first entry becomes SQLStatics.ConnectionString, the default connection. Every entry,
    /// the first one included, is also registered under its ConnectionDefinition name. Encrypted
    /// entries are decrypted before they are stored.
    /// </summary>
    private void SetConnectionStrings(StartupConfig config)
    {
        try
        {
            if (config.SQLConnectionInfos.IsValid())
            {
                var conn = config.SQLConnectionInfos.FirstOrDefault()!;
                // FirstOrDefault cannot return null here, because IsValid has just passed on the
                // same collection.
                SQLStatics.ConnectionString = conn.IsEncrypted ? conn.ConnectionString.Decrypt() : conn.ConnectionString;
                foreach (var item in config.SQLConnectionInfos)
                {
                    SQLStatics.AddConnectionString(item.ConnectionDefinition, item.IsEncrypted ? item.ConnectionString.Decrypt() : item.ConnectionString);
                }
            }
        }
        catch (Exception ex)
        {
            log.TryCatch("SQL bağlantı cümlelerini ayarlama", exc: ex);
        }
    }
    /// <summary>
    /// Each key/value pair is written into SmartData. AddMemoryCache also registers the memory
    /// cache whenever this collection is valid.
    /// </summary>
    private void SetSmartData(StartupConfig config)
    {
        try
        {
            if (config.SmartData.IsValid())
            {
                foreach (var item in config.SmartData)
                {
                    SmartData.Set(item.Key, item.Value);
                }
            }
        }
        catch (Exception ex)
        {
            log.TryCatch("Akıllı veri havuzunu ayarlama", exc: ex);
        }
    }
    /// <summary>
    /// The list is created on first use and then only appended to. A second SmartStartup with the
    /// same processes therefore adds them again, because AddRange does not remove duplicates.
    /// </summary>
    private void SetProcessModels(StartupConfig config)
    {
        try
        {
            if (AuthContainer.SystemProcesses is null)
                AuthContainer.SystemProcesses = new List<ProcessModel>();

            if (config.SystemProcesses.IsValid())
                AuthContainer.SystemProcesses.AddRange(config.SystemProcesses);
        }
        catch (Exception ex)
        {
            log.TryCatch("Sisteme işlemleri tanımlama", exc: ex);
        }
    }
    /// <summary>
    /// Timeouts and exception settings are copied as given, so zero or null values are stored too.
    /// The two captcha values change only when greater than zero, and otherwise CaptchaStatics
    /// keeps its current values.
    /// </summary>
    private void SetOtherStaticValues(StartupConfig config)
    {
        try
        {
            // SetSessions reads SessionTimeoutMinute from here, not from config, when it sets the
            // session timeouts.
            SessionDefinitions.SessionTimeoutMinute = config.SessionTimeoutMinute;
            SessionDefinitions.CookieTimeoutMinute = config.CookieTimeoutMinute;
            // The custom exception handler reads these two statics on each failing request rather
            // than at startup.
            ExceptionConfigs.ExceptionHandlerPath = config.ExceptionHandlerPath;
            ExceptionConfigs.ExceptionHandlerLog = config.ExceptionHandlerLog;

            if (config.CaptchaCodeLenght > 0)
                CaptchaStatics.CodeLenght = config.CaptchaCodeLenght;

            if (config.CaptchaCodeType > 0)
                CaptchaStatics.CodeType = config.CaptchaCodeType;
        }
        catch (Exception ex)
        {
            log.TryCatch("Diğer sabit değerleri tanımlama", exc: ex);
        }
    }
    private void SetHtmlHeaders(StartupConfig config)
    {
        try
        {
            // The container's Models are replaced only when the config supplies a valid list, so
            // an empty list keeps whatever was there before.
            if (config.HTMLHeaders.IsValid())
                HTMLHeaderContainer.Models = config.HTMLHeaders;
        }
        catch (Exception ex)
        {
            log.TryCatch("Diğer sabit değerleri tanımlama", exc: ex);
        }
    }
    /// <summary>
    /// Each value overwrites AuthContainer only when present, so a null AuthConfig or an invalid
    /// schema leaves the existing container values unchanged.
    /// </summary>
    private void SetAuthorization(StartupConfig config)
    {
        try
        {
            if (config.AuthConfig is not null)
                AuthContainer.Configuration = config.AuthConfig;
            if (config.AuthTokenShema.IsValid())
                AuthContainer.Schema = config.AuthTokenShema;
        }
        catch (Exception ex)
        {
            log.TryCatch("Yetkilendirme yapılandırmasını eşitleme", exc: ex);
        }
    }

    #endregion

    #region 1-Ser 

    /// <summary>
    ///Configure services in builder
    /// <para>1-Sessions</para>
    /// <para>2-Cookies</para>
    /// <para>3-ResponseCompression</para>
    /// <para>4-ResponseCaching</para>
    /// <para>4-Dependency</para>
    /// <para>5-Antiforgery</para>
    /// <para>6-AntiforgeryHeaderName</para>
    /// <para>7-ApiBehavior</para>
    /// </summary>
    private void ConfigureServices(ref WebApplicationBuilder builder, StartupConfig config)
    {



        //Settings
        SetRazorAndViews(ref builder, config);
        // The calls run in sequence on the same builder. SetSessions depends on
        // AuthContainer.Configuration and SessionDefinitions, both filled by the constructor.
        SetIISOptions(ref builder);
        SetSessions(ref builder, config);
        SetCookies(ref builder, config);
        AddMemoryCache(ref builder, config);
        AddResponseCompression(ref builder, config);
        AddResponseCaching(ref builder, config);
        // Despite its name, this step also registers several scoped services, depending on config
        // flags and CDNConfigs.UseSelfCDN.
        AddSingletonServices(ref builder, config);
        AddScopedServices(ref builder, config);
        AddTransientServices(ref builder, config);
        AddCorsService(ref builder, config);
        AddAntiforgery(ref builder, config);
        SetModelState(ref builder, config);
    }
    /// <summary>
    /// An app whose Publics.AppLayer is "API" gets controllers only; any other layer also gets
    /// Razor views. Newtonsoft.Json replaces the default JSON formatters only when
    /// AddNewtonsoftJsonToBuilder is set.
    /// </summary>
    private static void SetRazorAndViews(ref WebApplicationBuilder builder, StartupConfig config)
    {
        if (Publics.AppLayer == "API")
        {
            if (config.AddNewtonsoftJsonToBuilder)
                builder.Services.AddControllers().AddNewtonsoftJson();
            else
                builder.Services.AddControllers();
        }
        else
        {
            if (config.AddNewtonsoftJsonToBuilder)
                builder.Services.AddControllersWithViews().AddNewtonsoftJson();
            else
                builder.Services.AddControllersWithViews();
        }
        // Browsers post CSP reports as JSON under their own media type.
        builder.Services.Configure<MvcOptions>(options => options.InputFormatters.OfType<Microsoft.AspNetCore.Mvc.Formatters.TextInputFormatter>().FirstOrDefault(x => x.SupportedMediaTypes.Contains("application/json"))?.SupportedMediaTypes.Add("application/csp-report"));
    }
    /// <summary>
    /// Client certificates are not forwarded from IIS to the app.
    /// </summary>
    private static void SetIISOptions(ref WebApplicationBuilder builder)
    {
        builder.Services.Configure<IISOptions>(options =>
        {
            options.ForwardClientCertificate = false;
        });
        // Kestrel writes its Server header after every middleware has run, so it is turned off here.
        builder.WebHost.ConfigureKestrel(options => options.AddServerHeader = false);
    }
    /// <summary>
    /// Sessions are registered when any of three conditions holds: UseSession is set, the auth
    /// configuration lists Session among its containers, or SmartCaptcha is enabled. UseSession in
    /// the pipeline checks the same three conditions, so the service and the middleware are always
    /// added together.
    /// </summary>
    private void SetSessions(ref WebApplicationBuilder builder, StartupConfig config)
    {
        if ((config.UseSession || AuthContainer.Configuration.Containers.Contains(ContextContainer.Session)) || config.UseSmartCaptcha)
        {
            try
            {
                // The session store is the in-process distributed cache, so session data lives in
                // this server's memory only.
                builder.Services.AddDistributedMemoryCache();
                builder.Services.AddSession(options =>
                {
                    options.Cookie.HttpOnly = true;
                    // Marked essential so the session cookie is still written when
                    // CheckConsentNeeded is on and consent has not been given.
                    options.Cookie.IsEssential = true;
                    // Both timeouts use the same minutes value; for example, SessionTimeoutMinute
                    // 20 gives a 20-minute idle limit and a 20-minute store I/O limit.
                    options.IOTimeout = TimeSpan.FromMinutes(SessionDefinitions.SessionTimeoutMinute);
                    options.IdleTimeout = TimeSpan.FromMinutes(SessionDefinitions.SessionTimeoutMinute);
                    options.Cookie.SecurePolicy = CookieSecurePolicy.Always;
                });
            }
            catch (Exception ex)
            {
                log.TryCatch("Session yapılandırma", exc: ex);
            }
        }
    }
    private static void SetCookies(ref WebApplicationBuilder builder, StartupConfig config)
    {
        builder.Services.Configure<CookiePolicyOptions>(options =>
        {
            // The consent check returns the same config value for every request instead of
            // inspecting the request.
            options.CheckConsentNeeded = context => config.CheckConsentNeeded;
            // SameSite None is the minimum, so the cookie policy does not raise cookies to Lax or
            // Strict. The Always secure policy marks every cookie Secure.
            options.MinimumSameSitePolicy = Microsoft.AspNetCore.Http.SameSiteMode.None;
            options.Secure = CookieSecurePolicy.Always;
        });
    }
    private static void AddMemoryCache(ref WebApplicationBuilder builder, StartupConfig config)
    {
        // Registered either on request or whenever SmartData entries were supplied in the config.
        if (config.UseMemoryCache || config.SmartData.IsValid())
        {
            builder.Services.AddMemoryCache();
        }
    }
    private void AddResponseCompression(ref WebApplicationBuilder builder, StartupConfig config)
    {
        try
        {
            if (config.CompressResponse)
            {
                builder.Services.Configure<GzipCompressionProviderOptions>(options =>
                {
                    // The config value is cast to System.IO.Compression.CompressionLevel, where 0
                    // is Optimal, 1 Fastest, 2 NoCompression and 3 SmallestSize.
                    options.Level = (CompressionLevel)config.CompressionLevel;
                });
                builder.Services.AddResponseCompression(options =>
                {
                    // Compression is enabled for HTTPS responses as well. Gzip is the only
                    // provider added.
                    options.EnableForHttps = true;
                    options.Providers.Add<GzipCompressionProvider>();
                    // The listed types are appended to the framework defaults; a response whose
                    // type is on neither list is sent uncompressed.
                    options.MimeTypes = ResponseCompressionDefaults.MimeTypes.Concat(
                    [
                        // General
                        "text/plain",
                        "text/css",
                        "font/otf",
                        "font/woff",
                        "font/woff2",
                        "font/x-woff",
                        "font/x-woff2",
                        "application/javascript",
                        "text/html",
                        "text/xml",
                        "application/xml",
                        "text/json",
                        "application/json",
                        //Images
                        "image/bmp",
                        "image/cis-cod",
                        "image/gif",
                        "image/ief",
                        "image/jpeg",
                        "image/pjpeg",
                        "image/png",
                        "image/svg+xml",
                        "image/tiff",
                        "image/vnd.rn-realflash",
                        "image/vnd.wap.wbmp",
                        "image/webp",
                        "image/x-cmu-raster",
                        "image/x-cmx",
                        "image/x-icon",
                        "image/x-jg",
                        "image/x-portable-anymap",
                        "image/x-portable-bitmap",
                        "image/x-portable-graymap",
                        "image/x-portable-pixmap",
                        "image/x-rgb",
                        "image/x-xbitmap",
                        "image/x-xpixmap",
                        "image/x-xwindowdump",
                        //File
                        "application/x-gzip",
                        "application/x-zip-compressed",
                        "application/x-compress",
                        "application/x-compressed",
                        "application/octet-stream",
                        //Video
                        "video/ogg",
                        "video/mpeg",
                        "video/mp4",
                        "video/3gpp",
                        "video/quicktime"
                    ]);
                });
            }
        }
        catch (Exception ex)
        {
            log.TryCatch("Yanıtları sıkıştırmayı yapılandırma", exc: ex);
        }
    }
    private static void AddResponseCaching(ref WebApplicationBuilder builder, StartupConfig config)
    {
        // This registers only the caching service; the middleware and the Cache-Control header are
        // added in UseResponseCaching when the same flag is set.
        if (config.CachingResponse)
        {
            builder.Services.AddResponseCaching();
        }
    }
    private void AddSingletonServices(ref WebApplicationBuilder builder, StartupConfig config)
    {
        try
        {
            // HttpContextAccessor is a singleton, while the two context wrappers are scoped, so
            // each request gets its own wrapper over the shared accessor.
            if (config.UseHttpContextAccessor)
            {
                builder.Services.AddSingleton<IHttpContextAccessor, HttpContextAccessor>();
                builder.Services.AddScoped<ISmartHttpContext, SmartHttpContext>();
                builder.Services.AddScoped<ISmartCredential, SmartCredential>();
            }
            if (config.UseSmartCaptcha)
                builder.Services.AddScoped<ISmartCaptcha, SmartCaptcha>();
            if (config.UseSmartSQL)
                builder.Services.AddScoped<ISmartSQL, SmartSQL>();
            if (config.UserViewRenderService)
                builder.Services.AddScoped<IViewRenderService, ViewRenderService>();
            // This flag comes from the static CDNConfigs, not from the StartupConfig, and it must
            // be set before ConfigureServices runs.
            if (CDNConfigs.UseSelfCDN)
            {
                builder.Services.AddScoped<IKnStream, KnStream>();
                builder.Services.AddScoped<IUploadEngine, UploadEngine>();
            }
            // Each key is used as the service type and its value as the second argument of
            // AddSingleton.
            if (config.SingletonServices.IsValid())
            {
                foreach (var item in config.SingletonServices)
                {
                    // IHttpContextAccessor is skipped when the UseHttpContextAccessor branch above
                    // has registered it. A second registration would give the container two
                    // entries for the same interface.
                    if (item.Key.Name == nameof(IHttpContextAccessor) && config.UseHttpContextAccessor)
                        continue;

                    // Registration follows the collection's enumeration order.
                    builder.Services.AddSingleton(item.Key, item.Value);
                }
            }
        }
        catch (Exception ex)
        {
            log.TryCatch("Bir kere tanımlanacak servisleri ekleme", exc: ex);
        }
    }
    private void AddScopedServices(ref WebApplicationBuilder builder, StartupConfig config)
    {
        try
        {
            if (config.ScopedServices.IsValid())
            {
                foreach (var item in config.ScopedServices)
                {
                    // The check compares only the simple type name, so a scoped entry for any
                    // interface named IKnStream is skipped whenever the self CDN has already
                    // registered one.
                    if (CDNConfigs.UseSelfCDN && item.Key.Name == "IKnStream")  //Zaten yukarıda tanımlandı
                        continue;

                    builder.Services.AddScoped(item.Key, item.Value);
                }
            }
        }
        catch (Exception ex)
        {
            log.TryCatch("İstek yığını için servisleri ekleme", exc: ex);
        }
    }
    private void AddTransientServices(ref WebApplicationBuilder builder, StartupConfig config)
    {
        try
        {
            // Each entry is added with its key as the service type and its value as the second
            // argument of AddTransient.
            if (config.TransientServices.IsValid())
            {
                foreach (var item in config.TransientServices)
                {
                    builder.Services.AddTransient(item.Key, item.Value);
                }
            }
        }
        catch (Exception ex)
        {
            log.TryCatch("İstek için servisleri ekleme", exc: ex);
        }
    }
    private static void AddCorsService(ref WebApplicationBuilder builder, StartupConfig config)
    {
        // An empty or missing list becomes the single origin "*". The value is written back to
        // config, so the logging in SetSpecificOrigins reports the value actually used.
        if (config.SpecificOrigins.IsNullOrEmpty())
            config.SpecificOrigins = new[] { "*" };

        builder.Services.AddCors(options =>
        {
            // The name must match the "DefCorsPolicy" passed to UseCors in SetSpecificOrigins.
            // Allowed methods come from SecurityDefinitions, and any request header is accepted.
            options.AddPolicy(name: "DefCorsPolicy",
            policy =>
            {
                policy.WithOrigins(config.SpecificOrigins).WithMethods(SecurityDefinitions.AllowedHttpMethods).AllowAnyHeader();
            });
        });
    }
    private static void AddAntiforgery(ref WebApplicationBuilder builder, StartupConfig config)
    {
        // Antiforgery reads the token from the request header named by AntiforgeryHeaderName.
        builder.Services.AddAntiforgery(options => { options.HeaderName = config.AntiforgeryHeaderName; });
    }
    private static void SetModelState(ref WebApplicationBuilder builder, StartupConfig config)
    {
        // With the filter suppressed, ApiController actions are no longer rejected with an
        // automatic 400 on invalid models, and each action has to inspect ModelState itself.
        if (config.PassAPIModelState)
        {
            builder.Services.Configure<ApiBehaviorOptions>(options =>
            {
                options.SuppressModelStateInvalidFilter = true;
            });
        }
    }

    #endregion

    #region 2-App  

    /// <summary>
    /// Configure requests in application
    /// <para>0-DeveloperExceptionPage</para>
    /// <para>1-ResponseCompression</para>
    /// <para>2-ResponseHeaders(Powered-By & Cache-Control)</para>
    /// <para>3-Hsts</para>
    /// <para>4-HttpsRedirection</para>
    /// <para>5-ExceptionHandler</para>
    /// <para>6-StaticFiles(</para>
    /// <para>7-Sessions</para>
    /// <para>8-CookiePolicy</para>
    /// <para>9-Routing</para>
    /// <para>10-SmartCors</para>
    /// <para>10-SmartAuthorization</para>
    /// <para>11-Core Authorization</para>
    /// <para>12-Custom Api Routes</para>
    /// </summary>
    private void ConfigureApplication(ref WebApplication app, StartupConfig config)
    {
        // Read once here and passed down, so the exception page, compression and static file
        // caching all see the same environment value.
        bool isDevelopment = app.Environment.IsDevelopment();

        // The exception handler comes first so it can catch failures from every middleware added
        // after it.
        SetExceptionHandler(ref app, isDevelopment, config);
        UseResponseCompression(ref app, isDevelopment, config);
        UseResponseCaching(ref app, config);
        // This header middleware runs before static files and endpoints. Its headers are therefore
        // on every response, and later components can still replace them.
        SetResponseHeaders(ref app, config);
        if (config.UseETagger)
            app.UseETagger();
        UseHttpsRedirection(ref app, config);
        SetStaticFiles(ref app, isDevelopment, config);
        UseSession(ref app, config);
        UseCookiePolicy(ref app, config);
        // Routing comes before CORS and both authorization steps, and endpoints are mapped last,
        // so these steps can use the matched endpoint.
        SetRouting(ref app);
        SetSpecificOrigins(ref app, config);
        SetSmartAuthorization(ref app, config);
        SetDefAuthorization(ref app, config);
        SetEndpoints(ref app, config);
    }

    /// <summary>
    /// Development gets the detailed error page. Otherwise, when UseExceptionHandler is off, the
    /// framework handler is added without arguments. When it is on, the custom handler below logs
    /// the error and then redirects or writes plain text.
    /// </summary>
    private static void SetExceptionHandler(ref WebApplication app, bool isDevelopment, StartupConfig config)
    {
        if (isDevelopment)
        {
            app.UseDeveloperExceptionPage();
        }
        else if (!config.UseExceptionHandler)
        {
            app.UseExceptionHandler();
        }
        else
            app.UseExceptionHandler(appError =>
            {
                appError.Run(async context =>
                {
                    await Task.Run(() => { });

                    // The feature carries the thrown exception. When it is missing, the log gets
                    // the generic message and no exception object.
                    var excHndFeature = context.Features.Get<IExceptionHandlerPathFeature>();

                    // The error record is filled from the failing request, and its ID prefers the
                    // current Activity id over the request's trace identifier.
                    ErrorRedirect error = new()
                    {
                        Code = 500,
                        Message = "Bir hata oluştu!",
                        Values = context.GetRequestUrl(),
                        Referer = context.GetReferer().TrimEnd('/'),
                        IP = context.GetIP(),
                        ID = Activity.Current?.Id ?? context.TraceIdentifier
                    };

                    Exception? exception = null;
                    string logMessage = error.Message;

                    if (excHndFeature != null)
                    {
                        logMessage = excHndFeature.Error.Message;
                        exception = excHndFeature.Error;
                    }

                    //Loglanması
                    if (ExceptionConfigs.ExceptionHandlerLog.IsValid())
                    {
                        // The logger is created on the first logged error and kept in a static
                        // field, so every later request and every SmartStartup instance share it.
                        ehLog ??= new SLogger(ExceptionConfigs.ExceptionHandlerLog);
                        ehLog.Critical(logMessage, error.IP, 0, error, exc: exception);
                    }

                    try
                    {
                        // Any problem reading or converting this request header is swallowed and
                        // treated as false. When the value is true, the handler returns before it
                        // sets a status, redirects or writes a body.
                        bool passEH = context.GetRequestHeaderValue<bool>("PassExceptionHandler");
                        if (passEH)
                            return;
                    }
                    catch { }

                    //Yönlendirme
                    context.Response.StatusCode = error.Code;
                    // With a handler path the client is redirected to the error page, and the
                    // status code set just above is replaced by the redirect status. Without a
                    // path, the generic message is written as plain text with status 500.
                    if (ExceptionConfigs.ExceptionHandlerPath.IsValid())
                    {
                        string host = context.GetHost().TrimEnd('/');
                        // An absolute URL in ExceptionHandlerPath is used as it is. Otherwise the
                        // path is joined to the request host with exactly one slash. For example,
                        // host "http://site.com" and path "/error/" give "http://site.com/error".
                        string baseUrl = ExceptionConfigs.ExceptionHandlerPath.UrlIsValid(false) ? ExceptionConfigs.ExceptionHandlerPath.TrimEnd('/') : host + "/" + ExceptionConfigs.ExceptionHandlerPath.TrimStart('/').TrimEnd('/');
                        // The error record's values are carried to the error page in the redirect
                        // URL.
                        string errorPageUrl = SmartHttp.SetUrlQuery(baseUrl, error);
                        context.Response.Redirect(errorPageUrl);
                    }
                    else
                    {
                        context.Response.ContentType = "text/plain; charset=utf-8";
                        await context.Response.WriteAsync(error.Message);
                    }
                });
            });
    }
    /// <summary>
    /// Compression stays off in development even when CompressResponse is set.
    /// </summary>
    private static void UseResponseCompression(ref WebApplication app, bool isDevelopment, StartupConfig config)
    {
        if (config.CompressResponse && !isDevelopment)
        {
            app.UseResponseCompression();
        }
    }
    private void UseResponseCaching(ref WebApplication app, StartupConfig config)
    {
        try
        {
            if (config.CachingResponse)
            {
                app.UseResponseCaching();
                // Every response is cached for CachingResponseTimeoutMinute minutes, varied by
                // Accept-Encoding. Compressed and plain copies are therefore cached separately.
                // A request that carries a credential gets private caching, so its page is kept
                // by no shared cache.
                app.Use(async (context, next) =>
                {
                    // A request is treated as personal when it has the credential cookie named by
                    // SessionDefinitions.Credential or an Authorization header.
                    bool personal = context.Request.Cookies.ContainsKey(SessionDefinitions.Credential) || context.Request.Headers.ContainsKey(HeaderNames.Authorization);
                    // The header is set before next runs, so later middleware can replace it; for
                    // example, CachingResponseTimeoutMinute 5 gives max-age=300.
                    context.Response.GetTypedHeaders().CacheControl = new CacheControlHeaderValue
                    {
                        Public = !personal,
                        Private = personal,
                        MaxAge = TimeSpan.FromMinutes(config.CachingResponseTimeoutMinute)
                    };
                    context.Response.Headers[HeaderNames.Vary] = new[] { "Accept-Encoding" };
                    await next.Invoke();
                });
            }
        }
        catch (Exception ex)
        {
            log.TryCatch("Yanıt dönüşlerini depolama", exc: ex);
        }
    }
    /// <summary>
    /// Everything inside the delegate runs on each request, so config flags and headers are read
    /// per request and not fixed at startup.
    /// </summary>
    private void SetResponseHeaders(ref WebApplication app, StartupConfig config)
    {
        try
        {
            // The HSTS header is added only when UseForceSSL is set.
            if (config.UseForceSSL)
                app.UseHsts();

            app.Use(async (context, next) =>
            {
                if (config.SetSecurityHeaders)
                {
                    context.Response.Headers.XXSSProtection = "1; mode=block";
                    // The first request that needs a policy and finds none creates a default
                    // CspOptions and stores it in config, so later requests reuse that object.
                    config.CspOptions ??= new CspOptions(true);
                    string cspData = config.CspOptions.ToString();

                    if (cspData.IsValid())
                    {
                        string cspHeaders = cspData;

                        // The nonce is the current local time to the seventh fractional-second
                        // digit, encrypted with the dynamic key, so each request gets its own
                        // value.
                        string nonceValue = Crypto.Engines.Dynamic.Encrypt(DateTime.Now.ToString("yyMMddHHmmssfffffff"), Cryptography.Keys.DynamicKey);
                        // Stored in HttpContext.Items under "NonceValue" so that later code in the
                        // same request can read it.
                        context.Items["NonceValue"] = nonceValue;

                        // Style and script placeholders receive the same nonce, so a policy using
                        // both carries one value twice.
                        if (cspData.Contains("_StyleNonceValue_"))
                            cspHeaders = cspHeaders.Replace("_StyleNonceValue_", nonceValue);
                        if (cspData.Contains("_ScriptNonceValue_"))
                            cspHeaders = cspHeaders.Replace("_ScriptNonceValue_", nonceValue);

                        // When a report URI is configured, it is added to the policy and also
                        // published as the csp-endpoint reporting endpoint further down.
                        if (SecurityDefinitions.ClientSideSecurityReportUri.IsValid())
                            cspHeaders += $"; report-uri {SecurityDefinitions.ClientSideSecurityReportUri}";

                        context.Response.Headers.ContentSecurityPolicy = cspHeaders;
                    }

                    context.Response.Headers.XContentTypeOptions = "nosniff";
                    context.Response.Headers.XFrameOptions = "DENY";

                    context.Response.Headers["Referrer-Policy"] = "same-origin";
                    context.Response.Headers["Permissions-Policy"] = "accelerometer=(self), autoplay=(self), camera=(self), fullscreen=(self), geolocation=(self), gyroscope=(self), magnetometer=(self), microphone=(self), midi=(self), payment=(self), picture-in-picture=(self), sync-xhr=(self), usb=(self)";
                    context.Response.Headers["X-Permitted-Cross-Domain-Policies"] = "none";

                    if (SecurityDefinitions.ClientSideSecurityReportUri.IsValid())
                        context.Response.Headers["Reporting-Endpoints"] = $"csp-endpoint=\"{SecurityDefinitions.ClientSideSecurityReportUri}\"";
                }

                //<warning>Güvensiz olduğu için kullanılmamalı..</warning>
                context.Response.Headers.Remove("X-Powered-By-Plesk");
                // These removals affect only headers already present on the response when this
                // middleware runs.
                context.Response.Headers.Remove("X-AspNet-Version");
                context.Response.Headers.Remove("X-Powered-By");
                context.Response.Headers.Remove("X-Server");
                context.Response.Headers.Remove("Server");

                //Gelen response'lara özel header'lar varsa onları ekliyoruz.
                if (config.CustomHeaders.IsValid())
                {
                    // Custom headers are written after the security headers, so one with the same
                    // name, such as X-Frame-Options, replaces the value set above.
                    foreach (var header in config.CustomHeaders)
                    {
                        context.Response.Headers[header.Key] = header.Value;
                    }
                }

                // Written after the custom headers, so a custom "Powered-By" entry is always
                // overwritten with the library version.
                context.Response.Headers["Powered-By"] = "KN-SL v" + SLVersion;
                await next.Invoke();
            });
        }
        catch (Exception ex)
        {
            log.TryCatch("Üst bilgileri yapıplandırma", exc: ex);
        }
    }
    private static void UseHttpsRedirection(ref WebApplication app, StartupConfig config)
    {
        if (config.UseHttpsRedirection)
            app.UseHttpsRedirection();
    }
    private void SetStaticFiles(ref WebApplication app, bool isDevelopment, StartupConfig config)
    {
        try
        {
            if (config.UseStaticFiles)
            {
                // The value is in seconds: 600 in development, otherwise StaticsTimeoutMinute
                // times 60. For example, 1440 minutes gives 86400.
                var cachePeriod = isDevelopment ? "600" : (config.StaticsTimeoutMinute * 60).ToString();
                app.UseStaticFiles(new StaticFileOptions()
                {
                    OnPrepareResponseAsync = async ctx =>
                    {
                        // Matching uses substrings of the file name. "site.css" and "app.js.map"
                        // are refused, while "site.min.css", "lib.min.js.map" and "data.json" are
                        // served.
                        if (
                        config.AllowOnlyMinCssAndJs &&
                        (
                        (ctx.File.Name.Contains(".css")) ||
                        (ctx.File.Name.Contains(".js") && !ctx.File.Name.Contains(".json"))
                        ) && !ctx.File.Name.Contains(".min.")
                        )
                        {
                            // The refusal replaces the file with a 404 text response.
                            ctx.Context.Response.StatusCode = StatusCodes.Status404NotFound;
                            ctx.Context.Response.ContentType = "text/plain; charset=utf-8";
                            // The file's length is already set; the refusal text has its own.
                            ctx.Context.Response.ContentLength = null;
                            await ctx.Context.Response.WriteAsync("Bu dosyaya izin verilmiyor!");
                            // The body is swapped for a memory stream so that the file contents
                            // the static file middleware writes next go into a buffer and never
                            // reach the client.
                            ctx.Context.Response.Body = new MemoryStream();
                        }
                        else
                        {
                            // Replaces the Cache-Control that CachingResponse set for every response.
                            ctx.Context.Response.Headers["Cache-Control"] = $"public, max-age={cachePeriod}";
                        }
                    },
                });
            }
        }
        catch (Exception ex)
        {
            log.TryCatch("Yerel dosya kullanımı yapılandırma", exc: ex);
        }
    }
    /// <summary>
    /// The condition matches SetSessions, so the middleware is added only when the session services
    /// were registered.
    /// </summary>
    private static void UseSession(ref WebApplication app, StartupConfig config)
    {
        if ((config.UseSession || config.UseSmartCaptcha) || AuthContainer.Configuration.Containers.Contains(ContextContainer.Session))
            app.UseSession();
    }
    private static void UseCookiePolicy(ref WebApplication app, StartupConfig config)
    {
        // Applies the CookiePolicyOptions configured in SetCookies. Placed after sessions and
        // before routing.
        app.UseCookiePolicy();
    }
    private static void SetRouting(ref WebApplication app)
    {
        app.UseRouting();
    }
    private void SetSpecificOrigins(ref WebApplication app, StartupConfig config)
    {
        try
        {
            // The policy name must match the one registered in AddCorsService. A failure is logged
            // together with the origins in use.
            app.UseCors("DefCorsPolicy");
        }
        catch (Exception ex)
        {
            log.TryCatch("Etkileşim izinleri kontrolü yapılandırma", string.Empty, 0, config.SpecificOrigins, exc: ex);
        }
    }
    private static void SetSmartAuthorization(ref WebApplication app, StartupConfig config)
    {
        // The custom authorization middleware runs after CORS and before the framework's
        // authorization. It is skipped when there is no AuthConfig or when its filter type passes
        // all requests.
        if (config.AuthConfig is not null && config.AuthConfig.FilterType != AuthFilterType.PassAllRequests)
        {
            app.UseMiddleware<SAuthorizeMiddleware>(); //"Custom"dan yetkilendirmek için (Class/Metot seviyesinde SAuthorize ile)
        }
    }
    private static void SetDefAuthorization(ref WebApplication app, StartupConfig config)
    {
        // Framework authorization is added only on request, after routing and the custom
        // middleware.
        if (config.UseMicrosoftAuthorization)
            app.UseAuthorization(); //"Microsoft" Controller(&Metot) [Authorize] ile 
    }
    private static void SetEndpoints(ref WebApplication app, StartupConfig config)
    {
        if (config.EndpointSchemas.IsValid())
        {
            // Routes are registered in ascending Order; nothing is mapped when no schemas are
            // given.
            foreach (var route in config.EndpointSchemas.OrderBy(x => x.Order).ToList())
            {
                app.MapControllerRoute
                (
                    name: route.Name,
                    pattern: route.Pattern,
                    defaults: route.Defaults,
                    constraints: route.Constraints,
                    dataTokens: route.DataTokens
                );
            }
        }
    }

    #endregion

    /// <summary>
    /// Add all services by configuration
    /// </summary>
    /// <param name="builder"></param>
    public void ConfigureServices(ref WebApplicationBuilder builder) => ConfigureServices(ref builder, startupConfig);

    /// <summary>
    /// Apply services in application
    /// </summary>
    /// <param name="app">WebApplication parameter from Program.cs class</param>
    public void ConfigureApplication(ref WebApplication app) => ConfigureApplication(ref app, startupConfig);

    #endregion Methods

    #region IDisposable 

    #region ExceptionHandler

    /// <summary>
    /// Shared by all instances and created lazily by the custom exception handler from
    /// ExceptionConfigs.ExceptionHandlerLog.
    /// </summary>
    private static SLogger? ehLog = null;

    #endregion

    /// <summary>
    /// Disposing releases nothing: the static holders filled by the constructor and the shared
    /// handler logger remain in place.
    /// </summary>
    public void Dispose()
    {
        try
        {
            // The class has no finalizer, so this call has no effect beyond the method completing;
            // any exception from it is ignored.
            GC.SuppressFinalize(this);
        }
        catch { }
    }

    #endregion
}
