/*
 * Tests the exception form's report sending against a one-connection SMTP server on the loopback
 * address, and tests the restart button's texts. SmtpListener sets the TORTETIX_SMTP_HOST and
 * TORTETIX_SMTP_PORT variables to its own address, records the DATA lines, and notes any line not
 * ended by CR LF. ShowUntilReportSent shows the form modally, runs a test step once it is shown,
 * and closes the form when the status label reads success or failure, so the assertions run after
 * the send has finished.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using SolvoZa.Properties;
using Xunit;

namespace SolvoZa.Tests
{
	public class ExceptionReportTests
	{
		// As the program does before any of its forms, so Mono.Cecil loads from its resource.
		public ExceptionReportTests()
		{
			TorteTix.RegisterAssemblyResolve();
		}

		/// <summary>
		/// One SMTP session on 127.0.0.1 that answers MAIL FROM with the given reply.
		/// </summary>
		sealed class SmtpListener : IDisposable
		{
			/// <summary>
			/// Port 0 lets the system pick a free port, which is read back from LocalEndpoint after
			/// Start.
			/// </summary>
			readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
			readonly string _mailFromReply;
			public string Data = "";
			public bool BareLineFeed;

			public SmtpListener(string mailFromReply)
			{
				_mailFromReply = mailFromReply;
				_listener.Start();
				Environment.SetEnvironmentVariable("TORTETIX_SMTP_HOST", "127.0.0.1");
				Environment.SetEnvironmentVariable("TORTETIX_SMTP_PORT", ((IPEndPoint)_listener.LocalEndpoint).Port.ToString());
				Task.Run(() => Serve());
			}

			void Serve()
			{
				using (var client = _listener.AcceptTcpClient())
				{
					var stream = client.GetStream();
					var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" };
					writer.WriteLine("220 test");
					string line;
					while ((line = ReadLine(stream)) != null)
					{
						if (line.StartsWith("EHLO"))
							writer.WriteLine("250-test\r\n250 OK");
						else if (line.StartsWith("MAIL FROM"))
							writer.WriteLine(_mailFromReply);
						else if (line == "DATA")
						{
							writer.WriteLine("354 go on");
							// Lines up to the lone dot are stored joined by LF, which Subject and
							// Body split on.
							while ((line = ReadLine(stream)) != ".")
								Data += line + "\n";
							writer.WriteLine("250 queued");
						}
						else if (line == "QUIT")
						{
							writer.WriteLine("221 bye");
							return;
						}
						else
							writer.WriteLine("250 OK");
					}
				}
			}

			string ReadLine(Stream stream)
			{
				var line = new StringBuilder();
				int b;
				while ((b = stream.ReadByte()) != '\n')
				{
					if (b < 0)
						return null;
					line.Append((char)b);
				}
				// Any line whose LF has no CR before it sets the flag, an empty line included; for
				// example, QUIT followed by LF sets it, while QUIT followed by CR LF does not.
				BareLineFeed |= line.Length == 0 || line[line.Length - 1] != '\r';
				return line.ToString().TrimEnd('\r');
			}

			/// <summary>
			/// Takes the first Subject header, drops a fixed 19-character prefix and any trailing ?
			/// and = signs, and decodes the rest as UTF-8 Base64.
			/// </summary>
			public string Subject => Decode(Data.Split('\n').First(x => x.StartsWith("Subject: ")).Substring(19).TrimEnd('?', '='));

			/// <summary>
			/// The body is everything after the first blank line, read as one Base64 block once the
			/// LF joins are removed.
			/// </summary>
			public string Body => Encoding.UTF8.GetString(Convert.FromBase64String(Data.Substring(Data.IndexOf("\n\n")).Replace("\n", "")));

			/// <summary>
			/// Pads back to a multiple of four, so 6 characters become 8 with two = signs, because
			/// the trim in Subject also removes padding.
			/// </summary>
			static string Decode(string base64) => Encoding.UTF8.GetString(Convert.FromBase64String(base64.PadRight((base64.Length + 3) / 4 * 4, '=')));

			public void Dispose() => _listener.Stop();
		}

		static void ShowUntilReportSent(ExceptionForm form, Action step)
		{
			var status = Ui.Find<Label>(form, "reportStatusLabel");
			// The poll is attached before the step so it is already registered when the step opens
			// a modal dialog that blocks until it closes.
			form.Shown += (s, e) => Ui.Poll(() =>
			{
				bool sent = status.Text == Localization.ExceptionReportSendStateSuccess || status.Text == Localization.ExceptionReportSendStateFailure;
				if (sent)
					form.Close();
				return sent;
			});
			form.Shown += (s, e) => step();
			form.ShowDialog();
		}

		[Fact]
		public void IncludeMyMessageSendsTheMessageAndTheExceptionBySmtp()
		{
			using (var smtp = new SmtpListener("250 OK"))
			using (var form = new ExceptionForm(new InvalidOperationException("Disk on fire"), false))
			{
				ShowUntilReportSent(form, () =>
				{
					// The poll that fills in and accepts the message dialog is set up before the
					// click, because the click opens that dialog modally.
					Ui.Poll(() =>
					{
						var dialog = Application.OpenForms.OfType<Form>().FirstOrDefault(x => x.Text == Localization.ExceptionWindowWriteMessage);
						if (dialog != null)
						{
							Ui.Find<TextBox>(dialog, "messageTextBox").Text = "I pressed Save";
							dialog.AcceptButton.PerformClick();
						}
						return dialog != null;
					});
					Ui.Find<Button>(form, "writeMessageButton").PerformClick();
				});

				Assert.Equal(Localization.ExceptionReportSendStateSuccess, Ui.Find<Label>(form, "reportStatusLabel").Text);
				Assert.Equal(form.Text, smtp.Subject);
				Assert.Contains("I pressed Save", smtp.Body);
				Assert.Contains("Disk on fire", smtp.Body);
				// Also checks that the relay ended every line with CR LF.
				Assert.False(smtp.BareLineFeed);
			}
		}

		[Fact]
		public void AnErrorReplyGivesTheFailureStateAndEnablesSendingAgain()
		{
			using (new SmtpListener("550 rejected"))
			using (var form = new ExceptionForm(new InvalidOperationException("Disk on fire"), false))
			{
				var sendButton = Ui.Find<Button>(form, "sendReportButton");
				bool enabledWhileSending = true;
				ShowUntilReportSent(form, () =>
				{
					sendButton.PerformClick();
					// Read before the click's handler returns, so before any result posted back
					// through BeginInvoke can run.
					enabledWhileSending = sendButton.Enabled;
				});

				Assert.Equal(Localization.ExceptionReportSendStateFailure, Ui.Find<Label>(form, "reportStatusLabel").Text);
				Assert.False(enabledWhileSending);
				Assert.True(sendButton.Enabled);
			}
		}

		[Fact]
		public void TheRestartButtonReadsRestartWhenTerminatingAndContinueOtherwise()
		{
			// The second constructor argument chooses between the restart texts and the continue
			// texts.
			using (var terminating = new ExceptionForm(new Exception(), true))
			using (var continuing = new ExceptionForm(new Exception(), false))
			{
				Assert.Equal(Localization.ExceptionWindowRestart, Ui.Find<Button>(terminating, "restartButton").Text);
				Assert.Equal(Localization.ExceptionWindowRestartDescription, Ui.Find<Label>(terminating, "restartLabel").Text);
				Assert.Equal(Localization.ExceptionWindowContinue, Ui.Find<Button>(continuing, "restartButton").Text);
				Assert.Equal(Localization.ExceptionWindowContinueDescription, Ui.Find<Label>(continuing, "restartLabel").Text);
			}
		}
	}
}
