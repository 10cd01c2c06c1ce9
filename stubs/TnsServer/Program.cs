// Stand-in for the outside TLS encryption server that SslTcpClient talks to, written from what the
// client sends and expects; it is not that server. On its first start it makes a self-signed
// certificate for localhost and an AES key, and keeps both beside itself for later starts.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace TnsServer
{
    internal static class Program
    {
        private static X509Certificate2 certificate;
        private static byte[] key;

        private static void Main(string[] args)
        {
            // By default the Port of the shipped DrameMex.ICVTnsClient.dll.config.
            int port = args.Length > 0 ? int.Parse(args[0]) : 7443;
            string pfxPath = Path.Combine(AppContext.BaseDirectory, "TnsServer.pfx");
            string keyPath = Path.Combine(AppContext.BaseDirectory, "TnsServer.aeskey");
            string pemPath = Path.Combine(AppContext.BaseDirectory, "TnsServer.pem");
            if (!File.Exists(pfxPath) || !File.Exists(keyPath))
            {
                using (RSA rsa = RSA.Create(2048))
                {
                    var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    var names = new SubjectAlternativeNameBuilder();
                    names.AddDnsName("localhost");
                    request.CertificateExtensions.Add(names.Build());
                    using (X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(10)))
                    {
                        File.WriteAllBytes(pfxPath, created.Export(X509ContentType.Pfx));
                    }
                }
                File.WriteAllBytes(keyPath, RandomNumberGenerator.GetBytes(32));
            }
            certificate = X509CertificateLoader.LoadPkcs12FromFile(pfxPath, null);
            key = File.ReadAllBytes(keyPath);
            File.WriteAllText(pemPath, certificate.ExportCertificatePem());

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Listening on " + listener.LocalEndpoint + "; certificate: " + pemPath);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => Serve(client));
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            using (var sslStream = new SslStream(client.GetStream()))
            {
                try
                {
                    sslStream.AuthenticateAsServer(certificate);
                    sslStream.Write(Encoding.UTF8.GetBytes(Reply(ReadRequest(sslStream))));
                    sslStream.Flush();
                }
                catch (Exception e)
                {
                    Console.WriteLine("Connection dropped: " + e.Message);
                }
            }
        }

        // Reads until the closing tag and the two checksum digits after it have arrived.
        private static string ReadRequest(SslStream sslStream)
        {
            byte[] buffer = new byte[2048];
            char[] chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
            Decoder decoder = Encoding.UTF8.GetDecoder();
            var request = new StringBuilder();
            int bytes;
            while ((bytes = sslStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                request.Append(chars, 0, decoder.GetChars(buffer, 0, bytes, chars, 0));
                if (request.Length >= 12 && request.ToString(request.Length - 12, 10) == "</REQUEST>")
                {
                    break;
                }
            }
            return request.ToString();
        }

        // A request it cannot serve gets an empty RESPONSE element.
        private static string Reply(string request)
        {
            Match match = Regex.Match(request, @"\A<REQUEST><(ENCRYPT|DECRYPT)>(.*)</\1></REQUEST>([0-9A-F]{2})\z", RegexOptions.Singleline);
            string result = string.Empty;
            if (match.Success && Checksum(request.Substring(0, request.Length - 2)) == match.Groups[3].Value)
            {
                try
                {
                    result = match.Groups[1].Value == "ENCRYPT" ? Encrypt(match.Groups[2].Value) : Decrypt(match.Groups[2].Value);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Cannot " + match.Groups[1].Value.ToLower() + ": " + e.Message);
                }
            }
            string response = "<RESPONSE>" + result + "</RESPONSE>";
            return response + Checksum(response);
        }

        // The XOR of all chars' low bytes, as two upper-case hex digits.
        private static string Checksum(string text)
        {
            int checkSum = 0;
            foreach (char ch in text)
            {
                checkSum ^= (byte)ch;
            }
            return checkSum.ToString("X2");
        }

        // Base64 of a fresh IV followed by the AES-CBC ciphertext of the text's UTF-8 bytes.
        private static string Encrypt(string text)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                aes.GenerateIV();
                byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV);
                return Convert.ToBase64String([.. aes.IV, .. cipher]);
            }
        }

        private static string Decrypt(string text)
        {
            byte[] data = Convert.FromBase64String(text);
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                byte[] plain = aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16));
                return new UTF8Encoding(false, true).GetString(plain);
            }
        }
    }
}
