// Stands in for the e-signature service: starts the HTTPS service and the proxy in front of it,
// then writes the env file (export lines) that points .NET's web clients at them.
using DocuSign.DSREST;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using SigningService;
using System.Net;

string envFile = Path.GetFullPath("signing-service.env"), seed = Path.Combine(AppContext.BaseDirectory, "seed.json");
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--env-file") envFile = Path.GetFullPath(args[i + 1]);
    else if (args[i] == "--seed") seed = args[i + 1];
}

const string partnerHost = "partners.contoso.example";
string rotationKey = new DocuSign.Integrations.Encryption.CryptoKey(new System.Security.Cryptography.AesManaged()).GenerateNewKey();
var hosts = new HashSet<string>(DS.ENV_TO_URL_MAP.Values.Select(url => new Uri(url).Host).Append(partnerHost));
string caPem = envFile + ".ca.pem";
var certificate = Proxy.Certificate(hosts, caPem);

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(certificate)));
var app = builder.Build();
var state = State.Load(seed);
Api.Map(app, state);
PartnerHost.Map(app, state, hosts, rotationKey);
await app.StartAsync();

int httpsPort = new Uri(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First()).Port;
int proxyPort = Proxy.Start(hosts, httpsPort);
File.WriteAllText(envFile + ".tmp", $"export HTTPS_PROXY=http://127.0.0.1:{proxyPort}\nexport SSL_CERT_FILE={caPem}\nexport DOCUSIGN_PARTNERS_HOSTNAME={partnerHost}\nexport DOCUSIGN_ROTATION_KEY='{rotationKey}'\n");
File.Move(envFile + ".tmp", envFile, true);
Console.WriteLine($"Signing service stand-in: proxy on 127.0.0.1:{proxyPort}; settings in {envFile}");
await app.WaitForShutdownAsync();
