/*
 * Reads an entire text file, passes its contents through SslTcpClient's Decrypt or Encrypt, and
 * overwrites the same file with the result. It needs exactly two arguments, a mode and a path, and
 * otherwise prints usage.
 */
using System;
using System.IO;
using DrameMex.ICVTnsClient;

namespace ICVTnsClientApp
{
    internal class Program
    {
        /// <summary>
        /// Case-insensitive ordinal substring test; an empty subString matches any source.
        /// </summary>
        public static bool ContainsString(string sourceString, string subString)
        {
            return (sourceString.IndexOf(subString, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static void Main(string[] args)
        {
            if (args.Length == 2)
            {
                var param = args[0];
                var file = args[1];
                var data = "";
                using (var reader = new StreamReader(file))
                {
                    data = reader.ReadToEnd();
                }
                // An empty file ends the program silently, before any client is created.
                if (data.Equals(""))
                {
                    return;
                }
                string newData = "";
                var sslClient = new SslTcpClient();
                // Any first argument containing "decrypt" in any case, such as "/Decrypt", selects
                // decryption; anything else, even a typo, encrypts.
                if (ContainsString(param, "decrypt"))
                {
                    newData = sslClient.Decrypt(data);
                }
                else
                {
                    newData = sslClient.Encrypt(data);
                }
                // An empty result throws before the delete below, so the original file is left
                // untouched.
                if (newData.Equals(""))
                {
                    throw new Exception("operation failed");
                }
                File.Delete(file);
                using (var writer = new StreamWriter(file))
                {
                    writer.Write(newData);
                    writer.Flush();
                }
            }
            else
            {
                Console.WriteLine(@"ICVTnsClientApp.exe /encrypt|decrypt ""path to file""");
            }
        }
    }
}
