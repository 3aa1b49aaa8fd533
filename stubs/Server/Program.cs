// Stand-in for the servers the client talks to, which can't be had here: the central server
// (https, at CentralClient.Port), the identity service (plain http) and two VLESS-over-TLS
// nodes, all on loopback. Settings (defaults in README):
//   --central-port 9443 --identity-port 9480 --node-ports 9501,9502 --captcha off
//   --channels creem,alipay,wechat,paypal,usdt --uc-user demo@uc:demo123[,name:password…] --data <dir for the certificates>
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using StubServer;

var opts = new Dictionary<string, string>
{
    ["central-port"] = "9443", ["identity-port"] = "9480", ["node-ports"] = "9501,9502", ["captcha"] = "off",
    ["channels"] = "creem,alipay,wechat,paypal,usdt", ["uc-user"] = "demo@uc:demo123",
    ["data"] = Path.Combine(AppContext.BaseDirectory, "data"),
};
for (var i = 0; i + 1 < args.Length; i += 2) opts[args[i].TrimStart('-')] = args[i + 1];

Directory.CreateDirectory(opts["data"]);
var store = new Store();
var statePath = Path.Combine(opts["data"], "state.json");
store.Load(statePath);
foreach (var ucUser in opts["uc-user"].Split(',').Select(u => u.Split(':', 2)))
    store.Accounts.TryAdd(ucUser[0], new Account { Name = ucUser[0], Password = ucUser[1], Unified = true });

var centralCert = Certificate(Path.Combine(opts["data"], "central.pfx"), "central-server.example");
var nodeCert = Certificate(Path.Combine(opts["data"], "node.pfx"), "node.example");
var issuer = $"http://127.0.0.1:{opts["identity-port"]}";

var central = App(b => b.WebHost.ConfigureKestrel(k =>
    k.Listen(IPAddress.Loopback, int.Parse(opts["central-port"]), l => l.UseHttps(centralCert))));
Central.Map(central, store, new Central.Options(opts["captcha"] == "on", opts["channels"].Split(','), issuer,
    opts["node-ports"].Split(',').Select(int.Parse).ToArray(), Convert.ToHexString(SHA256.HashData(nodeCert.RawData))));

var identity = App(b => b.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, int.Parse(opts["identity-port"]))));
Identity.Map(identity, store);

var nodes = opts["node-ports"].Split(',').Select(p => Node.RunAsync(int.Parse(p), nodeCert, store));
central.Lifetime.ApplicationStopping.Register(() => store.Save(statePath));
Console.WriteLine($"stub: central https://127.0.0.1:{opts["central-port"]}, identity {issuer}, nodes {opts["node-ports"]}");
// Any part that stops (a port taken, say) ends the whole stand-in.
await await Task.WhenAny([central.RunAsync(), identity.RunAsync(), .. nodes]);

static WebApplication App(Action<WebApplicationBuilder> configure)
{
    var builder = WebApplication.CreateSlimBuilder();
    builder.Logging.ClearProviders();
    configure(builder);
    return builder.Build();
}

/// <summary>A self-signed certificate, made once and kept, so that a pinned fingerprint stays valid.</summary>
static X509Certificate2 Certificate(string path, string name)
{
    if (!File.Exists(path))
    {
        using var key = RSA.Create(2048);
        var req = new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(name);
        san.AddIpAddress(IPAddress.Loopback);
        req.CertificateExtensions.Add(san.Build());
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        File.WriteAllBytes(path, cert.Export(X509ContentType.Pfx));
    }
    var loaded = X509CertificateLoader.LoadPkcs12FromFile(path, null);
    // The certificate alone (DER), which run.sh has the system trust, as a real server's would be.
    File.WriteAllBytes(Path.ChangeExtension(path, ".crt"), loaded.RawData);
    return loaded;
}
