/*
 * Tests the SmartData key-value store: plain expiry, renewal from an HTTP endpoint, a SQL query or
 * a file, and fallback to a local backup when renewal fails. A last test checks that an encrypted
 * connection string from the startup config reaches an injected ISmartSQL. Key gives each test its
 * own key in the process-wide store. Database writes a temporary SQLite file with one row and
 * returns its connection string, which serves both as a renewal source and as the injected
 * connection. Results depend on timing: entries get short expiry times, and the tests wait past
 * them.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.TestHost;
using SmartLibrary.Crypto.Engines;
using SmartLibrary.Crypto.Statics;
using SmartLibrary.DataBase;
using SmartLibrary.Models;
using SmartLibrary.Statics;
using Xunit;

namespace SmartLibrary.NetCore.Tests;

public class SmartDataTests
{
    /// <summary>
    /// A "k" prefix followed by 32 hex digits from a new Guid, so no two calls share a key.
    /// </summary>
    private static string Key() => "k" + Guid.NewGuid().ToString("N");

    /// <summary>
    /// A SQLite file in a temp folder holding items(name) with one row.
    /// </summary>
    private static string Database(string name)
    {
        string cs = "Data Source=" + Path.Combine(Directory.CreateTempSubdirectory("smartdata-").FullName, "data.db");
        using var db = new SmartSQL(cs);
        // SelectJson runs the table creation and the insert as one batch.
        db.SelectJson($"CREATE TABLE items(name TEXT); INSERT INTO items VALUES('{name}');");
        return cs;
    }

    [Fact]
    public async Task ValueExpires()
    {
        string key = Key();
        SmartData.Set(key, "value", DateTime.Now.AddSeconds(1));
        Assert.Equal("value", SmartData.Get(key));
        // This waits 200 ms past the one-second expiry, after which Get returns null instead of
        // the old value.
        await Task.Delay(1200);
        Assert.Null(SmartData.Get(key));
    }

    [Fact]
    public async Task ExpiredKeysRenewFromRequestQueryAndFile()
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the system pick a free port, and web.Urls.First() later gives the real
        // address.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        await using var web = builder.Build();
        web.MapGet("/data", () => "from request");
        await web.StartAsync();
        string file = Path.GetTempFileName();
        File.WriteAllText(file, "from file");

        // Each dictionary key is the value expected after renewal. The query source is expected as
        // SelectJson's JSON array of row objects.
        var sources = new Dictionary<string, CacheOptions>
        {
            ["from request"] = new() { RenewalRequestInfo = new RequestModel { Url = web.Urls.First() + "/data", Type = RequestType.GET } },
            ["[{\"name\":\"from query\"}]"] = new() { RenewalSQLInfo = new SQLRequest { ConnectionString = Database("from query"), Query = "SELECT name FROM items" } },
            ["from file"] = new() { RenewalFilePath = file }
        };
        var keys = sources.ToDictionary(x => x.Key, _ => Key());
        foreach (var (expected, options) in sources)
        {
            options.AutoRenewal = true;
            // Together with the 400 ms wait below, this makes all three entries expire before Get.
            // Get must then return the renewed values, not "old".
            options.ExpiryTime = TimeSpan.FromMilliseconds(300);
            SmartData.Set(keys[expected], "old", options);
        }
        await Task.Delay(400);
        foreach (var expected in sources.Keys)
            Assert.Equal(expected, SmartData.Get(keys[expected]));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task FailedRenewalReadsTheBackupCopy(bool backup)
    {
        string key = Key(), file = Path.GetTempFileName();
        // The renewal file is deleted right after Set, so renewal fails. With a backup, Get
        // returns the object serialized as JSON; without one, FileNotFoundException comes out of
        // Get.
        SmartData.Set(key, new { Name = "kept" }, new CacheOptions { AutoRenewal = true, ExpiryTime = TimeSpan.FromMilliseconds(200), BackupToLocal = backup, RenewalFilePath = file });
        File.Delete(file);
        await Task.Delay(300);
        if (backup) Assert.Equal("{\"Name\":\"kept\"}", SmartData.Get(key));
        else Assert.Throws<FileNotFoundException>(() => SmartData.Get(key));
    }

    [Fact]
    public async Task InjectedSmartSQLReadsTheEncryptedConnection()
    {
        var config = TestHost.Config(new AuthConfig { FilterLevel = AuthFilterLevel.AllowAll });
        config.UseSmartSQL = true;
        // The connection string is stored encrypted with the dynamic key and marked IsEncrypted.
        // The probe reading the row back shows that it was decrypted before SmartSQL used it.
        config.SQLConnectionInfos = [new SQLConnectionInfo { ConnectionDefinition = "main", ConnectionString = Dynamic.Encrypt(Database("ayşe"), Cryptography.Keys.DynamicKey), IsEncrypted = true }];
        await using var app = await TestHost.StartAsync(config);
        Assert.Equal("[{\"name\":\"ayşe\"}]", await app.GetTestClient().GetStringAsync("/sqlProbe?query=SELECT name FROM items"));
    }
}

/// <summary>
/// Gets ISmartSQL from dependency injection and returns the JSON of whatever query string it
/// receives, at the absolute route /sqlProbe.
/// </summary>
public class SqlProbeController(ISmartSQL sql) : Controller
{
    [HttpGet("/sqlProbe")]
    public object Get(string query) => sql.SelectJson(query);
}
