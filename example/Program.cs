using SmartLibrary.Crypto.Statics;
using SmartLibrary.Models;
using SmartLibrary.NetCore;
using SmartLibrary.Statics;

// The shortest app on the library: every setting comes from the "SmartLibrary" section of
// appsettings.json, so an environment variable such as
// SmartLibrary__StartupConfig__AuthConfig__FilterLevel=Enterprise switches it without a code change.
var builder = WebApplication.CreateBuilder(args);
var settings = builder.Configuration.GetSection("SmartLibrary");

Publics.AppID = settings.GetValue<int>("AppID");
Publics.AppLayer = settings.GetValue("AppLayer", "WEB");
Publics.AppDomain = settings["AppDomain"];
Cryptography.Keys.DynamicKey = settings["DynamicKey"];
CDNConfigs.UseSelfCDN = settings.GetValue<bool>("CDN:UseSelfCDN");
CDNConfigs.AllowedFiles = settings.GetSection("CDN:AllowedFiles").Get<List<FileSignature>>() ?? [];
SecurityDefinitions.ClientSideSecurityReportUri = settings["Security:ClientSideSecurityReportUri"];
SecurityDefinitions.ServerSideSecurityReportUri = settings["Security:ServerSideSecurityReportUri"];

// CspOptions has no parameterless constructor, so the binder fills a default one in place.
var config = new StartupConfig { CspOptions = new CspOptions() };
settings.GetSection("StartupConfig").Bind(config);
var startup = new SmartStartup(config, builder.Configuration);
startup.ConfigureServices(ref builder);
var app = builder.Build();
startup.ConfigureApplication(ref app);
app.Run();
