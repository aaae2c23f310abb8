/*
 * Shows product, version, licence and component texts from an AboutBoxViewModel, and drives the
 * update step from its link label. The view model reports update-service changes from worker
 * threads, so the form marshals each one to the UI thread before it refreshes the state label and
 * log list. Clicking the link either starts a check or, once a download is complete, ends the
 * dialog with OK so the caller can read UpdateRequest. Closing the box any other way resets the
 * service, which keeps a completed download.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using SolvoZa.Properties;
using SolvoZa.ViewModel;

namespace SolvoZa
{
	/// <summary>
	/// Windows Forms about box. Closing only hides it, so TorteTix reuses the one instance and
	/// reads UpdateRequest after ShowDialog returns.
	/// </summary>
	public class AboutBox : Form
	{
		AboutBoxViewModel _vm;
		PictureBox logoPictureBox;
		Label productLabel;
		Label versionLabel;
		Label copyrightLabel;
		Label companyLabel;
		TextBox infoTextBox;
		LinkLabel updateLinkLabel;
		Label updateStateLabel;
		Label updateLogLabel;
		ListBox logListBox;
		Button copyButton;

		public Update.UpdateRequest UpdateRequest => _vm.UpdateRequest;

		public AboutBox()
		{
			InitializeComponent();

			_vm = new AboutBoxViewModel();
			// Update states change on a worker thread.
			_vm.PropertyChanged += (s, e) =>
			{
				// BeginInvoke needs a handle, and OnVisibleChanged reads the state again on the
				// next showing.
				if (IsHandleCreated)
					BeginInvoke(new Action(RefreshUpdateState));
			};
			// Ends ShowDialog and hides the box; Hide alone does not end it under Mono.
			_vm.ImmediateUpdateRequested += (s, e) => DialogResult = DialogResult.OK;

			updateLinkLabel.LinkClicked += (s, e) => _vm.BeginUpdateStep();
			copyButton.Click += (s, e) => _vm.Copy();
			logListBox.SelectedIndexChanged += (s, e) =>
			{
				_vm.SelectedLogMessages.Clear();
				// Mirrors the list box's multi-selection into the view model, whose copy command
				// reads it on Ctrl+C.
				_vm.SelectedLogMessages.AddRange(logListBox.SelectedItems.Cast<LogItem>());
			};
			// One line an entry: a log message is its time, a line break and its text.
			logListBox.Format += (s, e) => e.Value = ((LogItem)e.ListItem).Message.Replace("\r\n", " ");
			logListBox.KeyDown += (s, e) =>
			{
				if (e.Control && e.KeyCode == Keys.C)
					_vm.CopyLogMessageCommand.Execute(null);
			};
			FormClosing += (s, e) =>
			{
				if (DialogResult != DialogResult.OK)
					_vm.ResetService();
			};
		}

		/// <summary>
		/// Every showing reads the texts anew, so a reused box shows the current licence and log.
		/// </summary>
		protected override void OnVisibleChanged(EventArgs e)
		{
			if (Visible)
			{
				// Mono keeps the last showing's DialogResult, which would request its update again.
				DialogResult = DialogResult.None;
				Text = _vm.Title;
				productLabel.Text = _vm.Product;
				versionLabel.Text = _vm.VersionText;
				copyrightLabel.Text = _vm.Copyright;
				companyLabel.Text = _vm.Company;
				infoTextBox.Text = _vm.LicensesAndComponents;
				updateLogLabel.Text = _vm.UpdateLogTitle;
				copyButton.Text = _vm.CopyTitle;
				RefreshUpdateState();
			}
			base.OnVisibleChanged(e);
		}

		void RefreshUpdateState()
		{
			updateStateLabel.Text = _vm.UpdateStateText;
			// LogItems builds a new list on every read, so rebinding picks up messages logged
			// since the last refresh; ClearSelected drops any selection the rebinding sets.
			logListBox.DataSource = _vm.LogItems;
			logListBox.ClearSelected();
		}

		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		void InitializeComponent()
		{
			this.logoPictureBox = new System.Windows.Forms.PictureBox();
			this.productLabel = new System.Windows.Forms.Label();
			this.versionLabel = new System.Windows.Forms.Label();
			this.copyrightLabel = new System.Windows.Forms.Label();
			this.companyLabel = new System.Windows.Forms.Label();
			this.infoTextBox = new System.Windows.Forms.TextBox();
			this.updateLinkLabel = new System.Windows.Forms.LinkLabel();
			this.updateStateLabel = new System.Windows.Forms.Label();
			this.updateLogLabel = new System.Windows.Forms.Label();
			this.logListBox = new System.Windows.Forms.ListBox();
			this.copyButton = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.logoPictureBox)).BeginInit();
			this.SuspendLayout();
			// 
			// logoPictureBox
			// 
			this.logoPictureBox.Image = global::SolvoZa.Properties.Resources.es_logo_gray;
			this.logoPictureBox.Location = new System.Drawing.Point(12, 12);
			this.logoPictureBox.Name = "logoPictureBox";
			this.logoPictureBox.Size = new System.Drawing.Size(160, 48);
			this.logoPictureBox.TabStop = false;
			// 
			// productLabel
			// 
			this.productLabel.AutoSize = true;
			this.productLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold);
			this.productLabel.Location = new System.Drawing.Point(190, 12);
			this.productLabel.Name = "productLabel";
			// 
			// versionLabel
			// 
			this.versionLabel.AutoSize = true;
			this.versionLabel.Location = new System.Drawing.Point(190, 34);
			this.versionLabel.Name = "versionLabel";
			// 
			// copyrightLabel
			// 
			this.copyrightLabel.AutoSize = true;
			this.copyrightLabel.Location = new System.Drawing.Point(190, 54);
			this.copyrightLabel.Name = "copyrightLabel";
			// 
			// companyLabel
			// 
			this.companyLabel.AutoSize = true;
			this.companyLabel.Location = new System.Drawing.Point(190, 74);
			this.companyLabel.Name = "companyLabel";
			// 
			// infoTextBox
			// 
			this.infoTextBox.Location = new System.Drawing.Point(12, 100);
			this.infoTextBox.Multiline = true;
			this.infoTextBox.Name = "infoTextBox";
			this.infoTextBox.ReadOnly = true;
			this.infoTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.infoTextBox.Size = new System.Drawing.Size(460, 150);
			this.infoTextBox.TabIndex = 1;
			// 
			// updateLinkLabel
			// 
			this.updateLinkLabel.AutoSize = true;
			this.updateLinkLabel.Location = new System.Drawing.Point(12, 262);
			this.updateLinkLabel.Name = "updateLinkLabel";
			this.updateLinkLabel.TabIndex = 0;
			this.updateLinkLabel.TabStop = true;
			this.updateLinkLabel.Text = "Check for updates";
			// 
			// updateStateLabel
			// 
			this.updateStateLabel.AutoSize = true;
			this.updateStateLabel.Location = new System.Drawing.Point(130, 262);
			this.updateStateLabel.Name = "updateStateLabel";
			// 
			// updateLogLabel
			// 
			this.updateLogLabel.AutoSize = true;
			this.updateLogLabel.Location = new System.Drawing.Point(12, 288);
			this.updateLogLabel.Name = "updateLogLabel";
			// 
			// logListBox
			// 
			this.logListBox.FormattingEnabled = true;
			this.logListBox.Location = new System.Drawing.Point(12, 306);
			this.logListBox.Name = "logListBox";
			this.logListBox.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
			this.logListBox.Size = new System.Drawing.Size(460, 108);
			this.logListBox.TabIndex = 2;
			// 
			// copyButton
			// 
			this.copyButton.Location = new System.Drawing.Point(12, 424);
			this.copyButton.Name = "copyButton";
			this.copyButton.Size = new System.Drawing.Size(150, 26);
			this.copyButton.TabIndex = 3;
			this.copyButton.UseVisualStyleBackColor = true;
			// 
			// AboutBox
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(484, 462);
			this.Controls.Add(this.logoPictureBox);
			this.Controls.Add(this.productLabel);
			this.Controls.Add(this.versionLabel);
			this.Controls.Add(this.copyrightLabel);
			this.Controls.Add(this.companyLabel);
			this.Controls.Add(this.infoTextBox);
			this.Controls.Add(this.updateLinkLabel);
			this.Controls.Add(this.updateStateLabel);
			this.Controls.Add(this.updateLogLabel);
			this.Controls.Add(this.logListBox);
			this.Controls.Add(this.copyButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AboutBox";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			((System.ComponentModel.ISupportInitialize)(this.logoPictureBox)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion
	}
}
