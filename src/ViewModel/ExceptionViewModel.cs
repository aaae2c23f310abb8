/*
 * Backs the exception window with localized texts, a send-report command, and the state the window
 * displays. A report holds the optional user message, the exception text, the assembly name and
 * version, any licence text and the assemblies list. Sending runs SmtpRelay on a pool thread and
 * comes back to the calling thread to set ReportSendState. WriteMessage first asks for the message
 * in a small modal dialog, and Copy puts a report without a message on the clipboard. IComponent
 * is implemented by holding a Site and raising Disposed from Dispose.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Input;
using SolvoZa.Properties;

namespace SolvoZa.ViewModel
{
	public class ExceptionViewModel : BaseViewModel, IComponent
	{
		/// <summary>
		/// The field keeps the concrete Command type so its Enabled flag can be switched off while
		/// a send runs.
		/// </summary>
		readonly Command _sendReportCommand;
		bool _copyStatusVisible;
		ReportSendState _reportSendState;

		public ExceptionViewModel()
		{
			_sendReportCommand = new Command(() => SendReport());
		}

		public Exception Exception { get; set; }

		public string Title => string.Format(Localization.ExceptionWindowTitleFormat, AssemblyInfo.Product);
		public string HeaderText => Localization.ExceptionWindowHeader;
		public string SubHeaderText => Localization.ExceptionWindowSubHeader;
		public string RestartTitle => Localization.ExceptionWindowRestart;
		public string RestartText => Localization.ExceptionWindowRestartDescription;
		public string SendReportTitle => Localization.ExceptionWindowSendReport;
		public string SendReportText => Localization.ExceptionWindowSendReportDescription;
		public string WriteMessageTitle => Localization.ExceptionWindowWriteMessage;
		public string WriteMessageText => Localization.ExceptionWindowWriteMessageDescription;
		public string CopyExceptionTitle => Localization.ExceptionWindowCopy;
		public string CopyExceptionText => Localization.ExceptionWindowCopyDescription;
		public string CopyExceptionStatus => Localization.ExceptionWindowCopyStatus;

		public ICommand SendReportCommand => _sendReportCommand;

		public bool CopyStatusVisible
		{
			get { return _copyStatusVisible; }
			private set
			{
				_copyStatusVisible = value;
				OnPropertyChanged(nameof(CopyStatusVisible));
			}
		}

		public ReportSendState ReportSendState
		{
			get { return _reportSendState; }
			private set
			{
				_reportSendState = value;
				OnPropertyChanged(nameof(ReportSendState));
			}
		}

		public void SendReport()
		{
			SendReport(null);
		}

		/// <summary>
		/// Sends off the calling thread; the result is set back on the calling thread through a
		/// control made there (Mono's WindowsFormsSynchronizationContext posts to the first UI
		/// thread, which may be the splash's).
		/// </summary>
		void SendReport(string message)
		{
			ReportSendState = ReportSendState.InProgress;
			_sendReportCommand.Enabled = false;

			// Title and the report are read on the calling thread before the task starts, so the
			// pool thread touches no view-model state.
			var title = Title;
			var report = CreateReport(message);
			// Creating the handle here ties the later BeginInvoke to this thread, whether the send
			// succeeds or throws.
			var invoker = new Control();
			invoker.CreateControl();

			Task.Run(() => SmtpRelay.SendToBugMailbox(title, report)).ContinueWith(task => invoker.BeginInvoke(new Action(() =>
			{
				invoker.Dispose();
				// The helper control is disposed first; after Success the command stays disabled,
				// and after Failure it can send again.
				ReportSendState = task.Exception == null ? ReportSendState.Success : ReportSendState.Failure;
				_sendReportCommand.Enabled = task.Exception != null;
			})));
		}

		public void WriteMessage()
		{
			using (var dialog = new Form())
			{
				var label = new Label { Text = WriteMessageText, Dock = DockStyle.Top, Height = 30 };
				var textBox = new TextBox { Multiline = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical, Name = "messageTextBox" };
				var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 35 };
				var cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
				var okButton = new Button { Text = "OK", DialogResult = DialogResult.OK };
				buttons.Controls.AddRange(new Control[] { cancelButton, okButton });
				dialog.Controls.AddRange(new Control[] { textBox, label, buttons });
				dialog.Text = WriteMessageTitle;
				dialog.ClientSize = new System.Drawing.Size(400, 220);
				dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
				dialog.StartPosition = FormStartPosition.CenterParent;
				dialog.MinimizeBox = dialog.MaximizeBox = dialog.ShowInTaskbar = false;
				dialog.AcceptButton = okButton;
				dialog.CancelButton = cancelButton;

				// Cancelling sends nothing; an empty message sends a report without a message
				// part.
				if (dialog.ShowDialog() == DialogResult.OK)
				{
					SendReport(textBox.Text);
				}
			}
		}

		public void Copy()
		{
			Clipboard.SetText(CreateReport(null));
			CopyStatusVisible = true;
		}

		string CreateReport(string message)
		{
			var report = new StringBuilder();
			if (!string.IsNullOrEmpty(message))
			{
				report.AppendLine(message).AppendLine();
			}
			// A null Exception still produces the two line breaks, so the report then starts with
			// blank lines.
			report.AppendLine(Exception?.ToString()).AppendLine();
			report.AppendLine($"{AssemblyInfo.Name} {AssemblyInfo.Version}");
			if (!string.IsNullOrEmpty(TorteTix.LicenseInfo))
			{
				report.AppendLine(TorteTix.LicenseInfo);
			}
			// The assemblies list ends the report with no line break of its own.
			report.AppendLine().Append(AssemblyInfo.AssembliesList);
			return report.ToString();
		}

		public ISite Site { get; set; }

		public event EventHandler Disposed;

		public void Dispose()
		{
			Disposed?.Invoke(this, EventArgs.Empty);
		}
	}
}
