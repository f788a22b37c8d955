/*
 * Checks TormeraViewsSignature's request headers. A timestamp and user id are sent, and the
 * Authorization value is an HMAC-SHA1 over path and query, timestamp and user id, keyed by the hex
 * secret from an environment variable. Defaults fill in empty ids, and a missing secret fails at
 * construction.
 */
using IxroVex.Utils;
using System;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class TormeraViewsSignatureTests
{
    const string SecretKey = "00112233445566778899aabbccddeeff01234567";

    public TormeraViewsSignatureTests()
    {
        // xUnit builds a new instance for each test, so every test starts with the key set, even
        // after the first test clears it.
        Environment.SetEnvironmentVariable("TORMERA_API_SECRET_KEY", SecretKey);
    }

    [Fact]
    public void HeadersCarryTimestampUidAndSignedAuthorization()
    {
        var headers = new TormeraViewsSignature("https://api.example/v1/views?id=7", "myApi", "user1").GetAuthentificationHeader();
        string timestamp = headers["X-AID-Timestamp"];
        // The timestamp is Unix seconds, taken at most 5 seconds before the check.
        Assert.InRange(long.Parse(timestamp), DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 5, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        Assert.Equal("user1", headers["X-AID-UID"]);
        // The secret is the setting's hex string, unhexlified.
        var key = new byte[20];
        for (int i = 0; i < key.Length; i++)
            key[i] = Convert.ToByte(SecretKey.Substring(2 * i, 2), 16);
        var hmac = new HMACSHA1(key);
        // Only the path and query are signed, without scheme and host, followed directly by
        // timestamp and user id.
        string signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes("/v1/views?id=7" + timestamp + "user1")));
        Assert.Equal("AAI myApi:" + signature, headers["Authorization"]);

        Environment.SetEnvironmentVariable("TORMERA_API_SECRET_KEY", null);
        // With the variable removed, the constructor throws rather than signing without a key.
        Assert.Throws<InvalidOperationException>(() => new TormeraViewsSignature("https://api.example/x", "myApi", "user1"));
    }

    [Fact]
    public void EmptyIdsFallBackToDefaults()
    {
        var headers = new TormeraViewsSignature("https://api.example/x", "", null).GetAuthentificationHeader();
        // An empty API id and a null user id each fall back to a fixed default.
        Assert.Equal("YOUR_DEFAULT_UID", headers["X-AID-UID"]);
        Assert.StartsWith("AAI YOUR_API_ID:", headers["Authorization"]);
    }

    [Fact]
    public void CreateAuthHeaderGivesBasicHeaderLine()
    {
        // The name and password are joined with a colon and encoded as UTF-8 before base64, so
        // non-ASCII characters such as ä are kept.
        Assert.Equal("Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("anna:pä55")),
                     TormeraViewsSignature.createAuthHeader("anna", "pä55"));
    }
}
