/*
 * Sends an encrypt or decrypt request to a server over TLS and returns the server's answer text.
 * Each public call writes a log banner, reads host, TLS name, port and log retention from the
 * executable's configuration, purges old logs, wraps the input in a REQUEST element and appends a
 * one-byte XOR checksum as two hex digits. RunClient then connects, has ValidateServerCertificate
 * vet the server, sends the request and stores ReadMessage's result in the response field, which
 * the public method returns. Connection values reach RunClient only through fields, so they must
 * be set before it runs.
 */
using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Configuration;
using System.IO;
using System.Reflection;

namespace DrameMex.ICVTnsClient
{
	public interface ISslTcpClient
	{
		string Encrypt(string requestContent);
		string Decrypt(string requestContent);
	}



	public class SslTcpClient : ISslTcpClient
	{
		private Configuration appConfig = null;

        /// <summary>
        /// LogWriter appends its log folder to this directory both for writing and for purging.
        /// </summary>
        private string buildPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

		/// <summary>
		/// The response lives in a field, cleared at the start of each call. Concurrent calls on
		/// one instance would overwrite each other's result.
		/// </summary>
		private string response = string.Empty;

		/// <summary>
		/// machineName is the TCP host to connect to, while serverName is the host name that TLS
		/// checks the server certificate against.
		/// </summary>
		private string machineName = string.Empty;
		private string serverName = string.Empty;
		private string clientPort = string.Empty;
        private string logMaxDays = string.Empty;

		public SslTcpClient()
		{
		}

		/// <summary>
		/// If a setting is missing from configuration, the indexer returns null and reading Value
		/// throws before anything is sent. Otherwise the result is the inner text of the server's
		/// RESPONSE, or empty after any connection, authentication, send or response failure.
		/// </summary>
		public string Encrypt(string requestContent)
		{
            LogWriter.LogInitMessage(buildPath);

            appConfig = ConfigurationManager.OpenExeConfiguration(Assembly.GetExecutingAssembly().Location);
            machineName = appConfig.AppSettings.Settings["MachineName"].Value;
			serverName = appConfig.AppSettings.Settings["ServerName"].Value;
			clientPort = appConfig.AppSettings.Settings["Port"].Value;
            logMaxDays = appConfig.AppSettings.Settings["LogMaxDays"].Value;
            LogWriter.LogMessage(buildPath, "Reading configuration parameters: Server = " + machineName + ", Port = " + clientPort);
          
            LogWriter.PurgeLogFiles(buildPath,logMaxDays);

			LogWriter.LogMessage(buildPath, "Encryption request received.");
			string requestXML  = "<REQUEST><ENCRYPT>" + requestContent + "</ENCRYPT></REQUEST>";
			
			string CheckSum = GetChecksum(requestXML);
			// The checksum covers the whole XML text and follows straight after the closing tag.
			// For example, text whose chars XOR to 0x3C is sent with "3C" appended.
			requestXML+= CheckSum;
			
			RunClient(requestXML);

			// These fields only serve the current call; response is left in place so it can be
			// returned.
			appConfig = null;
			machineName = null;
			serverName = null;
			clientPort = null;
            logMaxDays = null;
			requestXML = null;
			CheckSum = null;
			return response;
		}

		/// <summary>
		/// Same steps as Encrypt, but the content is wrapped in a DECRYPT element.
		/// </summary>
		public string Decrypt(string requestContent)
		{
            LogWriter.LogInitMessage(buildPath);

            appConfig = ConfigurationManager.OpenExeConfiguration(Assembly.GetExecutingAssembly().Location);
            machineName = appConfig.AppSettings.Settings["MachineName"].Value;
			serverName = appConfig.AppSettings.Settings["ServerName"].Value;
			clientPort = appConfig.AppSettings.Settings["Port"].Value;
            logMaxDays = appConfig.AppSettings.Settings["LogMaxDays"].Value;
            LogWriter.LogMessage(buildPath, "Reading configuration parameters: Server = " + machineName + ", Port = " + clientPort);
          
            LogWriter.PurgeLogFiles(buildPath, logMaxDays);

			LogWriter.LogMessage(buildPath, "Decryption request received.");
			string requestXML  = "<REQUEST><DECRYPT>" + requestContent + "</DECRYPT></REQUEST>";
			
			string CheckSum = GetChecksum(requestXML);
			requestXML+= CheckSum;
			
			RunClient(requestXML);

			appConfig = null;
			machineName = null;
			serverName = null;
			clientPort = null;
            logMaxDays = null;
			requestXML = null;
			CheckSum = null;
			return response;
		}

		/// <summary>
		/// The flags are checked in a fixed order, and the first one found is logged and rejected.
		/// For example, NameMismatch together with ChainErrors logs only the name mismatch. The
		/// final line returns true only when no flag is set.
		/// </summary>
		private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			if ((sslPolicyErrors & System.Net.Security.SslPolicyErrors.RemoteCertificateNotAvailable) == SslPolicyErrors.RemoteCertificateNotAvailable)
			{
				LogWriter.LogMessage(buildPath, "Authentication Error: Server certificate is not available on server [" + sslPolicyErrors.ToString() + "]"); 
				return false;
			}
			if ((sslPolicyErrors & System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch) == SslPolicyErrors.RemoteCertificateNameMismatch)
			{
				LogWriter.LogMessage(buildPath, "Authentication Error: Client credentials does not match the certificate installed on server [" + sslPolicyErrors.ToString() + "]");
				return false;
			}
			if ((sslPolicyErrors & System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors) == SslPolicyErrors.RemoteCertificateChainErrors)
			{
				LogWriter.LogMessage(buildPath, "Authentication Error: Server certificate chain could not be validated [" + sslPolicyErrors.ToString() + "]");
				return false;
			}

			return sslPolicyErrors == SslPolicyErrors.None;
		}


		private void RunClient(string requestContent)
		{
			TcpClient client = null;
			SslStream sslStream = null;
			// This is reset first, so every early return leaves an empty result.
			response = string.Empty;

			try 
			{
				// A non-numeric port makes int.Parse throw inside this try, so it is logged as a
				// connection failure as well.
				client = new TcpClient(machineName, int.Parse(clientPort));
				sslStream = new SslStream ( client.GetStream(), false, new RemoteCertificateValidationCallback(ValidateServerCertificate), null );
				LogWriter.LogMessage(buildPath, "Client connected successfully to Server [" + machineName + "] Port " + clientPort);
			}
			catch
			{
				LogWriter.LogMessage(buildPath, "Could not connect to Server [" + machineName + "] Port " + clientPort);
				return;
			}

			try 
			{
				// This throws when the callback returns false or the handshake fails. The
				// connection is then closed and response stays empty.
				sslStream.AuthenticateAsClient(serverName);
			}
			catch (Exception e)
			{
				LogWriter.LogMessage(buildPath, "Exception: " + e.Message);
				if (e.InnerException != null)
				{
					LogWriter.LogMessage(buildPath, "Inner exception: " + e.InnerException.Message);
				}

				LogWriter.LogMessage(buildPath, "Authentication failed - closing the connection.");
				client.Close();
				LogWriter.LogMessage(buildPath, "Connection closed successfully.");

				return;
			}

			try 
			{
				// Encode the request into a byte array.
				byte[] message = Encoding.UTF8.GetBytes(requestContent);

				LogWriter.LogMessage(buildPath, "Sending request to server.");

				// Send the request to the server. 
				sslStream.Write(message);
				sslStream.Flush();
				message = null;

				// Read message from the server.
				LogWriter.LogMessage(buildPath, "Reading response from server.");

				response = ReadMessage(sslStream);

				client.Close();
				LogWriter.LogMessage(buildPath, "Connection closed successfully.");
				
			}
			catch (Exception e)
			{
				LogWriter.LogMessage(buildPath, "Exception: " + e.Message);
				client.Close();
			}
		}


		/// <summary>
		/// Reads until the text holds "&lt;/RESPONSE&gt;" with a matching checksum after it, or
		/// until Read returns 0 at end of stream. If the tag has arrived but its checksum has not
		/// fully arrived, validation fails and the loop keeps reading, then retries with more data.
		/// </summary>
		private string ReadMessage(SslStream sslStream)
		{
			
			// Read the  message sent by the server.
			// The end of the message is signaled using the
			// "</RESPONSE>" for agent response tag.
			byte[] buffer = new byte[2048];
			StringBuilder messageData = new StringBuilder();
			int bytes = -1;

			// Use one Decoder for the whole loop to convert from bytes to UTF8
			// in case a character spans two buffers.
			Decoder decoder = Encoding.UTF8.GetDecoder();

			do
			{
				bytes = sslStream.Read(buffer, 0, buffer.Length);

				// The decoder holds back the bytes of a character split across reads, so there may
				// be fewer chars than bytes.
				char[] chars = new char[decoder.GetCharCount(buffer, 0, bytes)];

				decoder.GetChars(buffer, 0, bytes, chars, 0);

				// Append the received data and check for the end of the response.
				messageData.Append(chars);
				chars = null;

				if (messageData.ToString().IndexOf("</RESPONSE>") != -1 && ValidateResponse(messageData.ToString()))
				{
					break;
				}
			}
			while (bytes != 0);

			string serverresponse = messageData.ToString();
			messageData = null;

			
			// Uses the first opening tag and the first closing tag. For example,
			// "<RESPONSE>abc</RESPONSE>5A" yields "abc".
			int resStart = serverresponse.IndexOf("<RESPONSE>");
			int resEnd = serverresponse.IndexOf("</RESPONSE>");

			if (resStart >= 0 && resEnd >= 0 && resEnd > resStart)
			{
				return serverresponse.Substring(resStart + "<RESPONSE>".Length, resEnd - (resStart + "<RESPONSE>".Length));
			}
			else
			{
				// Empty, as on any other failure, so that the message is not taken for the answer.
				LogWriter.LogMessage(buildPath, "Invalid response returned from server");
				return string.Empty;
			}
		}

		private  string GetChecksum(string inputstring)
		{
			int checkSum = 0;

			foreach (char ch in inputstring)
			{
				// Only the low byte of a char above 255 counts. The result is always one byte, an
				// XOR of all chars, e.g. "AB" gives 0x41 ^ 0x42 = 03.
				checkSum ^= (byte)ch;
			}
                
			// X2 gives two uppercase hex digits, so the server's checksum must match this text
			// exactly, including case.
			return checkSum.ToString("X2");
		}

		/// <summary>
		/// Only called once the closing tag is present, so intIndex is not negative. The checksum
		/// is computed up to and including the tag and compared with all text after it, so any
		/// extra trailing character makes the comparison fail.
		/// </summary>
		private bool ValidateResponse(string inputstring)
		{
			int intIndex = inputstring.IndexOf("</RESPONSE>");
      
			string strServerCheckSum = inputstring.Substring(intIndex + "</RESPONSE>".Length);
			string strCheckSum = GetChecksum(inputstring.Substring(0, intIndex + "</RESPONSE>".Length));

			if (strServerCheckSum == strCheckSum)
			{
				strServerCheckSum = null;
				strCheckSum = null;

				return true;
			}
			else
			{
				strServerCheckSum = null;
				strCheckSum = null;

				return false;
			}
		}
	}
}
