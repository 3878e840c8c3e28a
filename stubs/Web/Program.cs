// Stand-in for the review sites, the shop systems' APIs and the RepairShopPortal API (servers that can't be had here).
// A console program on 127.0.0.1 that answers as an HTTP proxy (absolute URLs, and CONNECT tunnels in which it speaks
// TLS itself with a certificate for the asked host, signed by its own CA) and as a plain web server. Every answer comes
// from the folder it is given: routes.txt there maps requests to files, one route a line:
//
//   METHOD URL FILE [STATUS] [CONTENT-TYPE] [BODY-PIECE]
//
// URL is a full URL (https://host/path?query) or a path (/path?query) for clients that use this server as their base
// URL; * in it matches anything. BODY-PIECE, where given, must stand in the request's body (paging by POST). The first
// route that matches answers (to pages of any origin, as the sites' APIs do); nothing matching gets 404. Each request is written to requests.log in that folder.
//
//   dotnet Web.dll --port 18080 --root ./answers [--ca ca.pem] [--ca-out ca.pem]
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;

var port = 18080;
string root = ".", caPath = null, caOut = null;
for (var i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[++i]); break;
        case "--root": root = args[++i]; break;
        case "--ca": caPath = args[++i]; break;
        case "--ca-out": caOut = args[++i]; break;
    }
}

var ca = caPath != null && File.Exists(caPath) ? X509Certificate2.CreateFromPemFile(caPath) : NewCertificate("ELVIREN stand-in CA", null);
if (caOut != null)
{
    File.WriteAllText(caOut, ca.ExportCertificatePem() + "\n" + ca.GetRSAPrivateKey()!.ExportRSAPrivateKeyPem());
}
var hostCertificates = new ConcurrentDictionary<string, X509Certificate2>();
var routes = File.ReadAllLines(Path.Combine(root, "routes.txt"))
    .Select(l => l.Trim())
    .Where(l => l.Length > 0 && !l.StartsWith('#'))
    .Select(l => l.Split((char[])[' ', '\t'], 6, StringSplitOptions.RemoveEmptyEntries))
    .ToList();
var log = Path.Combine(root, "requests.log");

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"Web stand-in listening on 127.0.0.1:{port}, answers from {Path.GetFullPath(root)}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(async () =>
    {
        using (client)
        {
            try { await Serve(client.GetStream(), null); }
            catch (Exception ex) when (ex is IOException or AuthenticationException or SocketException) { }
        }
    });
}

// Answers the requests of one connection; inside a tunnel, origin is the tunnel's https://host[:port].
async Task Serve(Stream stream, string origin)
{
    while (await ReadRequest(stream) is var (method, target, headers, body))
    {
        if (method == "CONNECT")
        {
            await Write(stream, 200, "Connection Established", "", []);
            var host = target.Split(':')[0];
            var tls = new SslStream(stream);
            await tls.AuthenticateAsServerAsync(hostCertificates.GetOrAdd(host, h => NewCertificate(h, ca)));
            await Serve(tls, "https://" + (target.EndsWith(":443") ? host : target));
            return;
        }

        var url = target.StartsWith('/') && origin != null ? origin + target : target;
        var text = Encoding.UTF8.GetString(body);
        lock (log) File.AppendAllText(log, $"{method} {url} {text.ReplaceLineEndings(" ")}\n");
        // Unlike a real proxy, nothing is ever forwarded: every answer comes from a file under
        // root, even for hosts that exist.
        var route = routes.FirstOrDefault(r => r[0] == method && Matches(r[1], url) && (r.Length < 6 || text.Contains(r[5])));
        if (route == null)
        {
            await Write(stream, 404, "Not Found", "text/plain", Encoding.UTF8.GetBytes("no route for " + method + " " + url));
            continue;
        }
        var status = route.Length > 3 ? int.Parse(route[3]) : 200;
        // The reason phrase is always "Answer" whatever the status, and Content-Type falls back to
        // HTML.
        await Write(stream, status, "Answer", route.Length > 4 ? route[4] : "text/html; charset=utf-8", await File.ReadAllBytesAsync(Path.Combine(root, route[2])));
    }
}

bool Matches(string pattern, string url)
{
    var path = Regex.Replace(url, "^[a-z]+://[^/]+", "");
    var regex = "^" + Regex.Escape(pattern).Replace(@"\*", ".*") + "$";
    return Regex.IsMatch(pattern.StartsWith('/') ? path : url, regex, RegexOptions.IgnoreCase);
}

static async Task<(string, string, Dictionary<string, string>, byte[])?> ReadRequest(Stream stream)
{
    var line = await ReadLine(stream);
    // An empty line where a request should start ends the connection here, where HTTP/1.1 servers
    // skip it.
    if (string.IsNullOrEmpty(line)) return null;
    var parts = line.Split(' ');
    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    for (var h = await ReadLine(stream); !string.IsNullOrEmpty(h); h = await ReadLine(stream))
    {
        var colon = h.IndexOf(':');
        headers[h[..colon].Trim()] = h[(colon + 1)..].Trim();
    }
    var body = new MemoryStream();
    if (headers.TryGetValue("Content-Length", out var length))
    {
        var buffer = new byte[int.Parse(length)];
        await stream.ReadExactlyAsync(buffer);
        body.Write(buffer);
    }
    else if (headers.TryGetValue("Transfer-Encoding", out var encoding) && encoding.Contains("chunked"))
    {
        for (var size = Convert.ToInt32((await ReadLine(stream)).Split(';')[0], 16); size > 0; size = Convert.ToInt32((await ReadLine(stream)).Split(';')[0], 16))
        {
            var buffer = new byte[size];
            await stream.ReadExactlyAsync(buffer);
            body.Write(buffer);
            await ReadLine(stream);
        }
        // Only one line is read after the last chunk, so a chunked body with trailer fields is
        // misread.
        await ReadLine(stream);
    }
    return (parts[0], parts[1], headers, body.ToArray());
}

static async Task<string> ReadLine(Stream stream)
{
    var bytes = new List<byte>();
    var one = new byte[1];
    while (await stream.ReadAsync(one) == 1)
    {
        if (one[0] == '\n') break;
        if (one[0] != '\r') bytes.Add(one[0]);
    }
    return Encoding.ASCII.GetString([.. bytes]);
}

static async Task Write(Stream stream, int status, string reason, string contentType, byte[] body)
{
    var head = $"HTTP/1.1 {status} {reason}\r\n" + (contentType.Length > 0 ? $"Content-Type: {contentType}\r\nContent-Length: {body.Length}\r\nAccess-Control-Allow-Origin: *\r\n" : "") + "\r\n";
    await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
    await stream.WriteAsync(body);
    await stream.FlushAsync();
}

// A certificate for the host, signed by the CA (a CA of its own when issuer is null).
static X509Certificate2 NewCertificate(string name, X509Certificate2 issuer)
{
    using var key = RSA.Create(2048);
    var request = new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var now = DateTimeOffset.UtcNow.AddDays(-1);
    X509Certificate2 certificate;
    if (issuer == null)
    {
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        certificate = request.CreateSelfSigned(now, now.AddYears(5));
    }
    else
    {
        var san = new SubjectAlternativeNameBuilder();
        if (IPAddress.TryParse(name, out var ip)) san.AddIpAddress(ip); else san.AddDnsName(name);
        request.CertificateExtensions.Add(san.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        var serial = RandomNumberGenerator.GetBytes(12);
        certificate = request.Create(issuer, now, now.AddYears(1), serial).CopyWithPrivateKey(key);
    }
    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
}
