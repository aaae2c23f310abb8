/*
 * Supplies the about box's texts from AssemblyInfo, Localization and the licence string, and
 * connects the box to UpdateService. Each service state change is forwarded as a change of
 * UpdateStateText, raised on whichever thread changed the state. BeginUpdateStep either starts a
 * check or, when a download is complete, marks an immediate request; UpdateRequest then tells the
 * caller what to do after the box closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Input;
using SolvoZa.Properties;
using SolvoZa.Update;

namespace SolvoZa.ViewModel
{
	public class AboutBoxViewModel : BaseViewModel
	{
		bool _immediateUpdateRequested;

		public AboutBoxViewModel()
		{
			CopyLogMessageCommand = new Command(CopyLogMessages);
			UpdateService.StateChanged += (s, e) => OnPropertyChanged(nameof(UpdateStateText));
		}

		public event EventHandler ImmediateUpdateRequested;

		public string Title => AssemblyInfo.Title;
		public string Product => AssemblyInfo.Product;
		public string VersionText => string.Format(Localization.AboutWindowTitle, AssemblyInfo.Version, AssemblyInfo.DateTime);
		public string Copyright => AssemblyInfo.Copyright;
		public string Company => AssemblyInfo.Company;
		public string UpdateLogTitle => Localization.AboutWindowUpdateLogTitle;
		public string CopyTitle => Localization.AboutWindowCopyTitle;
		public string UpdateStateText => UpdateService.StateText;

		public string LicensesAndComponents => string.Join("\r\n", Localization.AboutWindowLicensesTitle, TorteTix.LicenseInfo, "", Localization.AboutWindowAssembliesTitle, AssemblyInfo.AssembliesList);

		/// <summary>
		/// The version, licence and components, as the copy button puts them on the clipboard.
		/// </summary>
		public string CopyText => string.Join("\r\n", Product, VersionText, Copyright, "", LicensesAndComponents);

		/// <summary>
		/// Each read calls UpdateLog.ReadMessages again, and Index is the message's position in
		/// that read, which CopyLogMessages sorts by.
		/// </summary>
		public List<LogItem> LogItems => UpdateLog.ReadMessages().Select((message, index) => new LogItem(index, message)).ToList();

		public List<LogItem> SelectedLogMessages { get; } = new List<LogItem>();

		public ICommand CopyLogMessageCommand { get; }

		public UpdateRequest UpdateRequest
		{
			get
			{
				if (_immediateUpdateRequested)
					return UpdateRequest.Immediate;
				// Without an immediate request, a completed download still yields Delayed, for
				// example when the box was closed after the download finished.
				return UpdateService.IsDownloadComplete ? UpdateRequest.Delayed : UpdateRequest.None;
			}
		}

		/// <summary>
		/// With a completed download the update is requested now; otherwise a check starts.
		/// </summary>
		public void BeginUpdateStep()
		{
			if (UpdateService.IsDownloadComplete)
			{
				_immediateUpdateRequested = true;
				ImmediateUpdateRequested?.Invoke(this, EventArgs.Empty);
			}
			else
			{
				UpdateService.CheckForUpdates();
			}
		}

		public void ResetService()
		{
			_immediateUpdateRequested = false;
			UpdateService.Reset();
		}

		public void Copy()
		{
			Clipboard.SetText(CopyText);
		}

		void CopyLogMessages()
		{
			// Selection order is not log order: items with indexes 2 and 0 are copied with 0
			// first, joined by a blank line; an empty selection leaves the clipboard untouched.
			if (SelectedLogMessages.Count > 0)
				Clipboard.SetText(string.Join("\r\n\r\n", SelectedLogMessages.OrderBy(x => x.Index).Select(x => x.Message)));
		}
	}
}
