// A stand-in for an Azure App Configuration store, which can't be had here. It serves GET /kv from
// the JSON file of keys and values named by the setting Data, on https at localhost:{Port}. Its
// certificate is made when it starts, and its PEM is written to the path named by Certificate so
// that a run can trust it through SSL_CERT_FILE.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var settings = builder.Configuration;
var values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(settings["Data"]!))!;

var request = new CertificateRequest("CN=localhost", ECDsa.Create(), HashAlgorithmName.SHA256);
var names = new SubjectAlternativeNameBuilder();
names.AddDnsName("localhost");
request.CertificateExtensions.Add(names.Build());
var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
File.WriteAllText(settings["Certificate"]!, certificate.ExportCertificatePem());
builder.WebHost.ConfigureKestrel(kestrel =>
    kestrel.ListenLocalhost(int.Parse(settings["Port"]!), listen => listen.UseHttps(certificate)));

var app = builder.Build();
// A selector ending in '*' matches by prefix and any other by the exact key. Keys have no label.
app.MapGet("/kv", (HttpRequest http, string key) =>
    !http.Headers.Authorization.ToString().StartsWith("Bearer ")
        ? Results.Unauthorized()
        : Results.Json(new
        {
            items = values
                .Where(pair => key.EndsWith('*') ? pair.Key.StartsWith(key[..^1]) : pair.Key == key)
                .Select(pair => new { key = pair.Key, value = pair.Value, label = (string?)null, etag = pair.Key })
        }));
app.Run();
