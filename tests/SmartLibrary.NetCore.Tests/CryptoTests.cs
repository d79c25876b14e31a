/*
 * Tests the three token crypto engines. They are first used inside a host where the credential
 * travels in a Bearer Authorization header, then called directly through each engine's Encrypt and
 * Decrypt; a last test covers the character sets of the random code generator.
 */
using Microsoft.AspNetCore.TestHost;
using SmartLibrary.Crypto;
using SmartLibrary.Crypto.Engines;
using Xunit;

namespace SmartLibrary.NetCore.Tests;

public class CryptoTests
{
    [Theory]
    [InlineData(CryptoEngine.Dynamic)]
    [InlineData(CryptoEngine.TripleDES)]
    [InlineData(CryptoEngine.SHA256)]
    public async Task EngineCarriesCredentialOnlyUnderItsKeyAndSchema(CryptoEngine engine)
    {
        var config = TestHost.Config(new AuthConfig { Containers = [ContextContainer.Header], TokenCryptoEngine = engine, TokenCryptoKey = "key-1" });
        config.AuthTokenShema = "Bearer";
        await using var app = await TestHost.StartAsync(config);
        var visitor = new Visitor(app.GetTestClient());

        await visitor.SendAsync(HttpMethod.Get, "/credTest/set");
        string token = visitor.Authorization;
        Assert.StartsWith("Bearer ", token);
        Assert.Equal("7|ayşe|3|tr|True|muhasebe", await visitor.GetStringAsync("/credTest/get"));
        // token[6..] keeps the space and the cipher after Bearer, so these send the same cipher
        // under the schema sAuth and under BearerX, and neither may be read.
        foreach (string other in new[] { "sAuth" + token[6..], "BearerX" + token[6..] })
        {
            visitor.Authorization = other;
            Assert.Equal("none", await visitor.GetStringAsync("/credTest/get"));
        }
        // Changing the static key after startup makes the token already issued unreadable, which
        // shows the key is read for each request.
        AuthContainer.Configuration.TokenCryptoKey = "key-2";
        visitor.Authorization = token;
        Assert.Equal("none", await visitor.GetStringAsync("/credTest/get"));
    }

    [Theory]
    [InlineData(CryptoEngine.Dynamic)]
    [InlineData(CryptoEngine.TripleDES)]
    [InlineData(CryptoEngine.SHA256)]
    public void EngineGivesSafeTextBackOnlyUnderItsKey(CryptoEngine engine)
    {
        Func<string, string, string> encrypt = engine switch { CryptoEngine.Dynamic => Dynamic.Encrypt, CryptoEngine.TripleDES => TripleDES.Encrypt, _ => SHA256.Encrypt };
        Func<string, string, string> decrypt = engine switch { CryptoEngine.Dynamic => Dynamic.Decrypt, CryptoEngine.TripleDES => TripleDES.Decrypt, _ => SHA256.Decrypt };
        // The text mixes non-ASCII letters with + / = ? &, and the output must still stay within
        // letters, digits, underscore and hyphen.
        const string text = "Ayşe {\"ID\":7} a+b/c=d?e&f";
        string first = encrypt(text, "k");

        Assert.Matches("^[A-Za-z0-9_-]+$", first);
        Assert.Equal(text, decrypt(first, "k"));
        // Only Dynamic gives a different cipher on each call; TripleDES and SHA256 repeat theirs
        // for the same text and key.
        Assert.Equal(engine == CryptoEngine.Dynamic, first != encrypt(text, "k"));
        Assert.Null(decrypt(first, "k2"));
        Assert.Null(decrypt("bm90LXRoZS1lbmdpbmVzLW91dHB1dC1hdC1hbGwtMTIzNDU2Nzg5MA", "k"));
        Assert.Null(decrypt("not base64!", "k"));
    }

    [Theory]
    [InlineData(1, "^[A-Z0-9]{12}$")]
    [InlineData(2, "^[0-9]{12}$")]
    [InlineData(3, "^[A-Z]{12}$")]
    public void RandomCodeTakesTheCharactersOfItsType(int type, string pattern)
        => Assert.Matches(pattern, Generate.RandomCode(12, type));
}
