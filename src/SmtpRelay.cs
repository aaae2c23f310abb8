using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace SolvoZa
{
	/// <summary>
	/// Предоставляет примитивный интерфейс SMTP,
	/// необходимый для передачи сообщений об исключениях
	/// и комментариев разработчику программы.
	/// </summary>
	public static class SmtpRelay
	{
		/// <summary>
		/// Отправляет сообщение.
		/// </summary>
		/// <param name="subject">Тема письма</param>
		/// <param name="body">Текст сообщения</param>
		public static void SendToBugMailbox(string subject, string body)
		{
			// TORTETIX_SMTP_HOST and TORTETIX_SMTP_PORT point the relay at another server.
			string host = Environment.GetEnvironmentVariable("TORTETIX_SMTP_HOST") ?? "smtp.relay.example";
			int port = int.Parse(Environment.GetEnvironmentVariable("TORTETIX_SMTP_PORT") ?? "25");
			const string From = "program@sender.example";
			const string To = "bug@reports.example";

			// Placeholders: {0} sender, {1} recipient, {2} encoded subject, {3} base64 body, {4}
			// id, {5} and {6} timestamps. The lone "." ends the DATA phase.
			const string DataFormat =
"Received: from localhost ([127.0.0.1]) by \r\n" +
"          localhost (SolvoZa.SmtpRelay) \r\n" +
"          with SMTP id {4}; {5} +0000\r\n" +
"MIME-Version: 1.0\r\n" +
"From: {0}\r\n" +
"To: {1}\r\n" +
"Date: {6} +0000\r\n" +
"Subject: {2}\r\n" +
"Content-Type: text/plain; charset=utf-8\r\n" +
"Content-Transfer-Encoding: base64\r\n" +
"X-Server: SolvoZa.SmtpRelay\r\n" +
"\r\n" +
"{3}\r\n" +
"\r\n" +
".";

			using (TcpClient smtpClient = new TcpClient())
			{
				smtpClient.Connect(host, port);
				NetworkStream dataStream = smtpClient.GetStream();

				StreamReader reader = new StreamReader(dataStream);
				StreamWriter writer = new StreamWriter(dataStream);

				writer.AutoFlush = true;
				// SMTP ends every line with CRLF, whatever the platform's newline.
				writer.NewLine = "\r\n";

				// The server greeting is read and not checked.
				reader.ReadLine();

				writer.WriteLine("EHLO sender.example");
				ReceiveReply(reader, "250");

				// RSET clears any transaction state left over before MAIL FROM starts a new one.
				writer.WriteLine("RSET");
				ReceiveReply(reader, "250");

				writer.WriteLine("MAIL FROM:<" + From + ">");
				ReceiveReply(reader, "250");

				writer.WriteLine("RCPT TO:<" + To + ">");
				ReceiveReply(reader, "250");

				writer.WriteLine("DATA");
				ReceiveReply(reader, "354");

				// WriteLine adds the CRLF after the final ".", which completes the end-of-data
				// marker. A reply of 250 means the message was accepted.
				writer.WriteLine(ToDataString());
				ReceiveReply(reader, "250");

				writer.WriteLine("QUIT");
				// The reply to QUIT is read but not checked.
				reader.ReadLine();
			}

			// A reply may span several lines; a '-' after the three-digit code means more lines
			// follow. Any line with a different code throws.
			void ReceiveReply(StreamReader reader, string expectedResultCode)
			{
				string line;
				do
				{
					line = reader.ReadLine();
					string resultCode = line.Substring(0, 3);
					if (resultCode != expectedResultCode)
						throw new InvalidOperationException("SMTP error");
				}
				while (line[3] == '-');
			}

			string ToDataString()
			{
				string rfc2821Date = DateTime.UtcNow.ToString("ddd, dd MMM yyyy HH:mm:ss", CultureInfo.InvariantCulture);
				string shortRfc2822Date = DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss", CultureInfo.InvariantCulture);
				string id = CreateId();
				// In RFC 2821, Section 4.1.1.4 BNF for DATA timestamp is
				// <sp> ["at" <sp> tiem]
				// But Exchange 2000 generates
				// <sp> time
				// so follow Microsoft and omit this optional part

				return string.Format(DataFormat, From, To, ToUTF8Base64Header(subject), ToUTF8Base64(body), id, rfc2821Date, shortRfc2822Date);
			}
		}

		private static string ToUTF8Base64Header(string s)
		{
			// Encoded-word form, so a non-ASCII subject survives in the header.
			var bytes = Encoding.UTF8.GetBytes(s);
			var base64 = Convert.ToBase64String(bytes);

			return "=?utf-8?B?" + base64 + "?=";
		}

		private static string ToUTF8Base64(string s)
		{
			var bytes = Encoding.UTF8.GetBytes(s);
			// InsertLineBreaks wraps the output every 76 characters, which keeps body lines short
			// enough for SMTP.
			return Convert.ToBase64String(bytes, Base64FormattingOptions.InsertLineBreaks);
		}

		/// <summary>
		/// Returns 8 characters drawn from IdSymbols. The result is used only as the id in the
		/// Received header.
		/// </summary>
		private static string CreateId()
		{
			var random = new Random();
			var id = "";

			var symbolIndex = 0;

			// create some string 8 chars like "A5C9X012"
			for (var i = 0; i < 8; i++)
			{
				symbolIndex = random.Next(0, IdSymbols.Length);
				id += IdSymbols[symbolIndex];
			}

			return id;
		}

		#region Поля

		private static readonly string IdSymbols = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

		#endregion
	}
}
