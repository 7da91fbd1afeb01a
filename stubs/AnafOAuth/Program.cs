// Stand-in for ANAF's OAuth2 sign-in service (logincert.anaf.ro) and its redirect target (www.anaf.ro),
// which can't be had here. stubs/run starts it on 127.0.0.1:443 in a network namespace that points both
// names at 127.0.0.1. It does the flow's work: checks the client certificate against the given CA,
// issues one-time authorization codes and trades them for HS256-signed JWT access tokens.
// Arguments: --ClientId ID --ClientSecret SECRET --RedirectUri URI --Ca ca.crt --Cert server.crt --Key server.key
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Server.Kestrel.Https;

const int ExpiresIn = 3600;
var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
string clientId = config["ClientId"]!, clientSecret = config["ClientSecret"]!, redirectUri = config["RedirectUri"]!;
var ca = X509CertificateLoader.LoadCertificateFromFile(config["Ca"]!);
var serverCertificate = X509Certificate2.CreateFromPemFile(config["Cert"]!, config["Key"]!);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(https =>
{
    https.ServerCertificate = serverCertificate;
    https.ClientCertificateMode = ClientCertificateMode.AllowCertificate;
    https.AllowAnyClientCertificate(); // checked against the CA by authorize
})));
var app = builder.Build();
var codes = new ConcurrentDictionary<string, string>(); // code -> certificate subject
byte[] signingKey = RandomNumberGenerator.GetBytes(32);

app.MapGet("/", () => Results.Text("ANAF"));

app.MapGet("/anaf-oauth2/v1/authorize", async (HttpContext context) =>
{
    var certificate = await context.Connection.GetClientCertificateAsync();
    if (certificate == null || !ChainsToCa(certificate))
        return Results.Json(new { error = "access_denied" }, statusCode: 401);
    var query = context.Request.Query;
    if (query["response_type"] != "code")
        return Results.Json(new { error = "unsupported_response_type" }, statusCode: 400);
    if (query["client_id"] != clientId || query["redirect_uri"] != redirectUri)
        return Results.Json(new { error = "invalid_client" }, statusCode: 400);
    string code = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    codes[code] = certificate.Subject;
    return Results.Redirect($"{redirectUri}?code={code}");
});

app.MapPost("/anaf-oauth2/v1/token", async (HttpContext context) =>
{
    var form = await context.Request.ReadFormAsync();
    if (form["grant_type"] != "authorization_code")
        return Results.Json(new { error = "unsupported_grant_type" }, statusCode: 400);
    if (form["client_id"] != clientId || form["client_secret"] != clientSecret)
        return Results.Json(new { error = "invalid_client" }, statusCode: 400);
    if (!codes.TryRemove(form["code"].ToString(), out var subject) || form["redirect_uri"] != redirectUri)
        return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
    var payload = new { sub = subject, client_id = clientId, exp = DateTimeOffset.UtcNow.AddSeconds(ExpiresIn).ToUnixTimeSeconds() };
    return Results.Json(new { access_token = Jwt(payload), token_type = "Bearer", expires_in = ExpiresIn });
});

app.Run();

bool ChainsToCa(X509Certificate2 certificate)
{
    using var chain = new X509Chain();
    chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
    chain.ChainPolicy.CustomTrustStore.Add(ca);
    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
    return chain.Build(certificate);
}

string Jwt(object payload)
{
    string unsigned = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { alg = "HS256", typ = "JWT" }))
        + "." + Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(payload));
    return unsigned + "." + Base64Url.EncodeToString(HMACSHA256.HashData(signingKey, Encoding.ASCII.GetBytes(unsigned)));
}
