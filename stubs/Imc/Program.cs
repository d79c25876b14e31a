// A stand-in for the IMC sign-in service, not a rebuild of it: just enough for an app on the
// library to renew its credential from a refresh token and to log out. It listens on 127.0.0.1,
// reads its users (refresh token -> credential fields) from UsersFile and holds the same
// DynamicKey as the app (appsettings.json).
using System.Collections.Concurrent;
using SmartLibrary.Crypto.Engines;
using SmartLibrary.Extensions;
using SmartLibrary.Models;
using SmartLibrary.NetCore.Helpers;

ImcStandIn.Create(args).Run();

/// <summary>
/// Builds the stand-in from its settings; tests start it the same way.
/// </summary>
public static class ImcStandIn
{
    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        string dynamicKey = app.Configuration["DynamicKey"];
        string schema = app.Configuration["Schema"] ?? "sAuth";
        string file = Path.Combine(app.Environment.ContentRootPath, app.Configuration["UsersFile"]);
        var users = new ConcurrentDictionary<string, string>(File.ReadAllText(file).ToModel<Dictionary<string, object>>().ToDictionary(x => x.Key, x => x.Value.ToJson()));

        // The credential of a known refresh token comes back in the Authorization header, made by
        // the library's TokenRender with the engine and key the app sent.
        app.MapPost("/refreshToken/{token}", (string token, RefreshTokenRequest request, HttpResponse response) =>
        {
            // The app escapes the token into the path; routing leaves an escaped '/' as it is.
            if (!users.TryGetValue(Uri.UnescapeDataString(token), out string user))
                return Results.Json(new { message = "Devam etmek için giriş yapınız!", systemMessage = "Yenileme anahtarı bulunamadı ya da oturum kapatılmış!" }, statusCode: 401);
            string[] info = Dynamic.Decrypt(request.TokenCryptoInfo, dynamicKey)?.Split(' ', 2);
            if (info is not { Length: 2 } || !Enum.TryParse(info[0], out CryptoEngine engine))
                return Results.Json(new { message = "Uygulama doğrulanamadı!", systemMessage = "Token şifreleme bilgisi çözülemedi!" }, statusCode: 400);
            var credential = user.ToModel<Credential>();
            credential.ExpiryTime = DateTime.Now.AddSeconds(request.CTExpirySeconds);
            response.Headers.Authorization = credential.ToTokenPair(schema, engine, info[1]).PairToString();
            return Results.Ok();
        });

        app.MapGet("/logout/{token}", (string token) =>
        {
            users.TryRemove(Uri.UnescapeDataString(token), out _);
            return Results.Ok();
        });
        return app;
    }
}
