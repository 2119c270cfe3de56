// Stands in for the network between the plugin and the e-signature service: an HTTPS proxy on
// 127.0.0.1 that serves a CONNECT to a known service host from this stand-in and refuses any other.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SigningService
{
    public static class Proxy
    {
        /// <summary>Accepts CONNECTs on a free loopback port and tunnels those for the hosts to the local HTTPS port.</summary>
        public static int Start(ISet<string> hosts, int httpsPort)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Serve(client, hosts, httpsPort);
                }
            });
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        static async Task Serve(TcpClient client, ISet<string> hosts, int httpsPort)
        {
            using (client)
            {
                var stream = client.GetStream();
                var head = new StringBuilder();
                var one = new byte[1];
                while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one) == 1)
                    head.Append((char)one[0]);
                string[] requestLine = head.ToString().Split(' ');
                string host = requestLine.Length > 1 ? requestLine[1].Split(':')[0].ToLowerInvariant() : "";
                // A CONNECT to any host outside the set gets 403 here, where a real network would
                // reach that host.
                if (requestLine[0] != "CONNECT" || !hosts.Contains(host))
                {
                    await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
                    return;
                }
                using var upstream = new TcpClient();
                await upstream.ConnectAsync(IPAddress.Loopback, httpsPort);
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n"));
                var tunnel = upstream.GetStream();
                await Task.WhenAny(stream.CopyToAsync(tunnel), tunnel.CopyToAsync(stream));
            }
        }

        /// <summary>Makes a CA, writes it as PEM, and returns a certificate for the hosts signed by it.</summary>
        public static X509Certificate2 Certificate(IEnumerable<string> hosts, string caPemPath)
        {
            // A new CA is made on every run, so clients must trust the PEM written here, unlike
            // real service certificates that chain to a public CA.
            using var caKey = RSA.Create(2048);
            var caRequest = new CertificateRequest("CN=Signing service stand-in CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            using var ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            File.WriteAllText(caPemPath, ca.ExportCertificatePem());

            var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=" + hosts.First(), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            foreach (var host in hosts) names.AddDnsName(host);
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            using var leaf = request.Create(ca, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddDays(300), RandomNumberGenerator.GetBytes(8));
            return X509CertificateLoader.LoadPkcs12(leaf.CopyWithPrivateKey(key).Export(X509ContentType.Pfx), null);
        }
    }
}
