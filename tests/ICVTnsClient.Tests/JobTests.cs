using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using DrameMex.ICVTnsClient;
using Xunit;

// The settings file and logfiles/ beside the library are shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ICVTnsClient.Tests
{
    public class JobTests : IDisposable
    {
        private static readonly string Dir = AppContext.BaseDirectory;
        private static readonly string Pem = Path.Combine(Dir, "TnsServer.pem");
        private static readonly string LogDir = Path.Combine(Dir, "logfiles");
        private static string LogPath => Path.Combine(LogDir, "ICVTnsClientLog_" + DateTime.Today.ToString("yyyy-MM-dd") + ".log");

        private readonly int port;
        private Process server;

        public JobTests()
        {
            // Binding port 0 lets the operating system pick a free port; the listener is stopped
            // at once so the server can bind that same port later.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Port and LogMaxDays are rewritten for every test, so a test that changes LogMaxDays
            // does not carry its value into the next.
            SetSetting("Port", port.ToString());
            SetSetting("LogMaxDays", "30");
            // The test host trusts the stand-in's certificate as the program does, by SSL_CERT_FILE,
            // set before the process's first TLS use reads it.
            setenv("SSL_CERT_FILE", Pem, 1);
        }

        public void Dispose()
        {
            StopServer();
        }

        [Fact]
        public void EncryptThenDecryptGivesBackTheFile()
        {
            StartServer();
            // The é falls across the client's 2048-byte read of the decrypt reply "<RESPONSE>...";
            // the € is above code point 255.
            string text = new string('a', 2037) + "é second\nthird line €\n";
            string file = TempFile(text);

            string log = LogOf(() => Assert.Equal(0, RunApp(true, "/encrypt", file).exitCode));
            string encrypted = File.ReadAllText(file);
            Assert.NotEqual(text, encrypted);
            // Throws, failing the test, unless the file was replaced by Base64 text.
            Convert.FromBase64String(encrypted);
            Assert.Contains("ICVERIFY Tns Client Version 1.0.0.0", log);
            Assert.Contains("Reading configuration parameters: Server = localhost, Port = " + port, log);
            Assert.Contains("Connection closed successfully.", log);

            Assert.Equal(0, RunApp(true, "/decrypt", file).exitCode);
            // Compared as bytes: TempFile wrote the text as UTF-8 without a byte order mark, so
            // the decrypted file must match exactly.
            Assert.Equal(Encoding.UTF8.GetBytes(text), File.ReadAllBytes(file));
        }

        [Fact]
        public void WrongArgumentCountPrintsUsageAndEmptyFileIsLeftAlone()
        {
            var run = RunApp(true, "/encrypt");
            Assert.Equal(0, run.exitCode);
            Assert.Equal("ICVTnsClientApp.exe /encrypt|decrypt \"path to file\"", run.output.Trim());

            // No server runs in this test, yet an empty file still gives exit code 0, no output
            // and an untouched file.
            string file = TempFile("");
            run = RunApp(true, "/encrypt", file);
            Assert.Equal(0, run.exitCode);
            Assert.Equal("", run.output);
            Assert.Equal(0, new FileInfo(file).Length);
        }

        [Fact]
        public void FailedCallsLeaveTheFile()
        {
            string file = TempFile("keep me\n");
            string log = LogOf(() => AssertFails(true, "/encrypt", file));
            Assert.Contains("Could not connect to Server [localhost] Port " + port, log);

            StartServer();
            // The server is now up, but the child gets no SSL_CERT_FILE, so the self-signed
            // certificate cannot be validated.
            log = LogOf(() => AssertFails(false, "/encrypt", file));
            Assert.Contains("Authentication Error: Server certificate chain could not be validated", log);

            // Text that is not the server's ciphertext gets an empty answer.
            AssertFails(true, "/decrypt", file);

            // A server that closes the connection without an answer.
            StopServer();
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task drop = Task.Run(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (var sslStream = new SslStream(client.GetStream()))
                {
                    sslStream.AuthenticateAsServer(X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(Dir, "TnsServer.pfx"), null));
                    sslStream.Read(new byte[2048]);
                    sslStream.ShutdownAsync().Wait();
                }
            });
            AssertFails(true, "/encrypt", file);
            // Waiting makes sure the fake server finished and rethrows any exception it raised.
            drop.Wait();
            listener.Stop();
            Assert.Equal("keep me\n", File.ReadAllText(file));
        }

        [Fact]
        public void LibraryEncryptAndDecryptForOtherCallers()
        {
            StartServer();
            // Runs in the test host, whose trust comes from the setenv in the constructor rather
            // than from RunApp.
            ISslTcpClient client = new SslTcpClient();

            string encrypted = client.Encrypt("line one\nçà");
            Assert.NotEqual("", encrypted);
            Assert.Equal("line one\nçà", client.Decrypt(encrypted));

            StopServer();
            // With the server gone, the library reports the failure as an empty string.
            Assert.Equal("", client.Encrypt("line one\nçà"));
        }

        [Fact]
        public void LogFilesOlderThanLogMaxDaysArePurged()
        {
            Directory.CreateDirectory(LogDir);
            string old = OldLogFile("ICVTnsClientLog_old.log", 4);
            string edge = OldLogFile("ICVTnsClientLog_edge.log", 3);

            SetSetting("LogMaxDays", "0");
            new SslTcpClient().Encrypt("x");
            Assert.True(File.Exists(old));

            SetSetting("LogMaxDays", "abc");
            string log = LogOf(() => new SslTcpClient().Encrypt("x"));
            Assert.Contains("Error: Invalid value configured for 'LogMaxDays' in configuration file", log);
            Assert.Contains("Error: Log Files not purged.", log);
            Assert.True(File.Exists(old));

            // With 3, the file 4 days old is removed and the one exactly 3 days old stays, so only
            // files older than the limit go; no server runs, so purging does not wait on a
            // connection.
            SetSetting("LogMaxDays", "3");
            new SslTcpClient().Encrypt("x");
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(edge));
            File.Delete(edge);
        }

        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        private static void SetSetting(string key, string value)
        {
            string config = Path.Combine(Dir, "DrameMex.ICVTnsClient.dll.config");
            XDocument document = XDocument.Load(config);
            // Single throws unless exactly one add element carries the key, so a missing or
            // duplicated setting fails the test.
            document.Descendants("add").Single(e => (string)e.Attribute("key") == key).SetAttributeValue("value", value);
            document.Save(config);
        }

        private static string TempFile(string text)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, text);
            return file;
        }

        private static string OldLogFile(string name, int daysBack)
        {
            string file = Path.Combine(LogDir, name);
            File.WriteAllText(file, "");
            File.SetCreationTime(file, DateTime.Today.AddDays(-daysBack));
            return file;
        }

        private static string LogOf(Action action)
        {
            // Measured in bytes before the action and cut at that byte offset afterwards, so only
            // what the action appended is returned; a missing log counts as empty.
            int start = File.Exists(LogPath) ? (int)new FileInfo(LogPath).Length : 0;
            action();
            return Encoding.UTF8.GetString(File.ReadAllBytes(LogPath)[start..]);
        }

        private static void AssertFails(bool trusted, params string[] args)
        {
            string before = File.ReadAllText(args[1]);
            var run = RunApp(trusted, args);
            Assert.NotEqual(0, run.exitCode);
            Assert.Contains("operation failed", run.output);
            Assert.Equal(before, File.ReadAllText(args[1]));
        }

        private static (int exitCode, string output) RunApp(bool trusted, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(Dir, "ICVTnsClientApp.dll"));
            args.ToList().ForEach(start.ArgumentList.Add);
            // Removed first so the SSL_CERT_FILE the constructor set on this process is not
            // inherited and cannot make an untrusted run trusted.
            start.Environment.Remove("SSL_CERT_FILE");
            if (trusted)
            {
                start.Environment["SSL_CERT_FILE"] = Pem;
            }
            using (Process app = Process.Start(start))
            {
                string output = app.StandardOutput.ReadToEndAsync().Result + app.StandardError.ReadToEnd();
                app.WaitForExit();
                return (app.ExitCode, output);
            }
        }

        private void StartServer()
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(Dir, "TnsServer.dll"));
            start.ArgumentList.Add(port.ToString());
            server = Process.Start(start);
            // Blocks until the server prints its first line, which comes after its listener has
            // started, so clients can connect right away.
            Assert.StartsWith("Listening", server.StandardOutput.ReadLine());
        }

        private void StopServer()
        {
            // Does nothing when no server was started or it already exited, so a test may stop it
            // and Dispose still run.
            if (server != null && !server.HasExited)
            {
                server.Kill();
                server.WaitForExit();
            }
        }
    }
}
