/*
 * Shows a crash dialog for one exception. The constructor builds the layout, wraps the exception
 * in an ExceptionViewModel, copies the view model's texts into the labels and buttons, and routes
 * button clicks to view-model actions. Changes flow back the other way through
 * OnViewModelPropertyChanged, which shows the copy and send status. The send button's enabled
 * state follows the command's CanExecuteChanged event. Because the restart button carries
 * DialogResult.Retry, clicking it closes a modal dialog with Retry. The view model is added to
 * components, so disposing the form also disposes it.
 */
using System;
using System.Windows.Forms;
using SolvoZa.Properties;
using SolvoZa.ViewModel;

namespace SolvoZa
{
	public class ExceptionForm : Form
	{
		ExceptionViewModel _vm;
		TableLayoutPanel tableLayoutPanel;
		Label headerLabel;
		Label subheaderLabel;
		Button writeMessageButton;
		private Label sadSmileLabel;
		Button copyButton;
		private Label writeMessageLabel;
		private Label copyLabel;
		private Label sendReportLabel;
		Button sendReportButton;
		private Label reportStatusLabel;
		private Label copyStatusLabel;
		private Button restartButton;
		private Label restartLabel;


		public ExceptionForm(Exception exception, bool isTerminating)
		{
			InitializeComponent();

			_vm = new ExceptionViewModel
			{
				Exception = exception,
			};
			_vm.PropertyChanged += (s, e) => OnViewModelPropertyChanged(e.PropertyName);
			// Enabled is refreshed only when the command raises CanExecuteChanged, so the button
			// keeps its designer state until then.
			_vm.SendReportCommand.CanExecuteChanged += (s, e) => sendReportButton.Enabled = _vm.SendReportCommand.CanExecute(null);
			// InitializeComponent never assigns components here, so the container is created now;
			// Dispose can then release the view model together with the form.
			if (components == null)
				components = new System.ComponentModel.Container();
			components.Add(_vm);

			Text = _vm.Title;
			headerLabel.Text = _vm.HeaderText;
			subheaderLabel.Text = _vm.SubHeaderText;
			restartButton.Text = _vm.RestartTitle;
			restartLabel.Text = _vm.RestartText;
			sendReportButton.Text = _vm.SendReportTitle;
			sendReportLabel.Text = _vm.SendReportText;
			writeMessageButton.Text = _vm.WriteMessageTitle;
			writeMessageLabel.Text = _vm.WriteMessageText;
			copyButton.Text = _vm.CopyExceptionTitle;
			copyLabel.Text = _vm.CopyExceptionText;
			copyStatusLabel.Text = _vm.CopyExceptionStatus;

			sendReportButton.Click += (s, e) => _vm.SendReport();
			writeMessageButton.Click += (s, e) => _vm.WriteMessage();
			copyButton.Click += (s, e) => _vm.Copy();

			// Must run after the texts above: the Retry button keeps its result but is relabelled
			// with the continue wording.
			if (!isTerminating)
			{
				restartButton.Text = Localization.ExceptionWindowContinue;
				restartLabel.Text = Localization.ExceptionWindowContinueDescription;
			}
		}

		/// <summary>
		/// Handles only two property names; any other name is ignored. The report state is mapped
		/// by the converter to visibility, text and colour together.
		/// </summary>
		void OnViewModelPropertyChanged(string propertyName)
		{
			switch (propertyName)
			{
			case nameof(ExceptionViewModel.CopyStatusVisible):
				copyStatusLabel.Visible = _vm.CopyStatusVisible;
				break;

			case nameof(ExceptionViewModel.ReportSendState):
				reportStatusLabel.Visible = ReportSendStateConverter.ConvertToVisible(_vm.ReportSendState);
				reportStatusLabel.Text = ReportSendStateConverter.ConvertToString(_vm.ReportSendState);
				reportStatusLabel.ForeColor = ReportSendStateConverter.ConvertToColor(_vm.ReportSendState);
				break;

			default:
				break;
			}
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
			this.tableLayoutPanel = new TableLayoutPanel();
			this.subheaderLabel = new System.Windows.Forms.Label();
			this.sadSmileLabel = new System.Windows.Forms.Label();
			this.headerLabel = new System.Windows.Forms.Label();
			this.sendReportLabel = new System.Windows.Forms.Label();
			this.sendReportButton = new System.Windows.Forms.Button();
			this.writeMessageLabel = new System.Windows.Forms.Label();
			this.writeMessageButton = new System.Windows.Forms.Button();
			this.copyButton = new System.Windows.Forms.Button();
			this.reportStatusLabel = new System.Windows.Forms.Label();
			this.copyStatusLabel = new System.Windows.Forms.Label();
			this.copyLabel = new System.Windows.Forms.Label();
			this.restartButton = new System.Windows.Forms.Button();
			this.restartLabel = new System.Windows.Forms.Label();
			this.tableLayoutPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// tableLayoutPanel
			// 
			this.tableLayoutPanel.ColumnCount = 6;
			this.tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 20F));
			this.tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			this.tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			this.tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			this.tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			this.tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 330F));
			this.tableLayoutPanel.Controls.Add(this.subheaderLabel, 2, 3);
			this.tableLayoutPanel.Controls.Add(this.sadSmileLabel, 1, 1);
			this.tableLayoutPanel.Controls.Add(this.headerLabel, 2, 1);
			this.tableLayoutPanel.Controls.Add(this.sendReportLabel, 3, 7);
			this.tableLayoutPanel.Controls.Add(this.sendReportButton, 1, 7);
			this.tableLayoutPanel.Controls.Add(this.writeMessageLabel, 3, 10);
			this.tableLayoutPanel.Controls.Add(this.writeMessageButton, 1, 10);
			this.tableLayoutPanel.Controls.Add(this.copyButton, 1, 12);
			this.tableLayoutPanel.Controls.Add(this.reportStatusLabel, 1, 8);
			this.tableLayoutPanel.Controls.Add(this.copyStatusLabel, 1, 13);
			this.tableLayoutPanel.Controls.Add(this.copyLabel, 3, 12);
			this.tableLayoutPanel.Controls.Add(this.restartButton, 1, 5);
			this.tableLayoutPanel.Controls.Add(this.restartLabel, 3, 5);
			this.tableLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tableLayoutPanel.Location = new System.Drawing.Point(0, 0);
			this.tableLayoutPanel.Name = "tableLayoutPanel";
			this.tableLayoutPanel.RowCount = 15;
			this.tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 15F));
			this.tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 15F));
			this.tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 15F));
			this.tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 15F));
			this.tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 15F));
			this.tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
			this.tableLayoutPanel.Size = new System.Drawing.Size(624, 402);
			this.tableLayoutPanel.TabIndex = 0;
			// 
			// subheaderLabel
			// 
			this.subheaderLabel.AutoSize = true;
			this.tableLayoutPanel.SetColumnSpan(this.subheaderLabel, 3);
			this.subheaderLabel.Location = new System.Drawing.Point(66, 45);
			this.subheaderLabel.Margin = new System.Windows.Forms.Padding(6, 0, 3, 0);
			this.subheaderLabel.Name = "subheaderLabel";
			this.subheaderLabel.Size = new System.Drawing.Size(80, 13);
			this.subheaderLabel.TabIndex = 0;
			this.subheaderLabel.Text = "Подзаголовок";
			// 
			// sadSmileLabel
			// 
			this.sadSmileLabel.AutoSize = true;
			this.sadSmileLabel.BackColor = System.Drawing.Color.Gold;
			this.sadSmileLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold);
			this.sadSmileLabel.Location = new System.Drawing.Point(23, 15);
			this.sadSmileLabel.MinimumSize = new System.Drawing.Size(34, 34);
			this.sadSmileLabel.Name = "sadSmileLabel";
			this.sadSmileLabel.Padding = new System.Windows.Forms.Padding(0, 0, 0, 3);
			this.tableLayoutPanel.SetRowSpan(this.sadSmileLabel, 3);
			this.sadSmileLabel.Size = new System.Drawing.Size(34, 34);
			this.sadSmileLabel.TabIndex = 0;
			this.sadSmileLabel.Text = ":-(";
			this.sadSmileLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// headerLabel
			// 
			this.headerLabel.AutoSize = true;
			this.tableLayoutPanel.SetColumnSpan(this.headerLabel, 3);
			this.headerLabel.Font = new System.Drawing.Font("Segoe UI", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.headerLabel.Location = new System.Drawing.Point(63, 15);
			this.headerLabel.Name = "headerLabel";
			this.headerLabel.Size = new System.Drawing.Size(121, 30);
			this.headerLabel.TabIndex = 0;
			this.headerLabel.Text = "Заголовок";
			// 
			// sendReportLabel
			// 
			this.sendReportLabel.AutoSize = true;
			this.sendReportLabel.Location = new System.Drawing.Point(184, 141);
			this.sendReportLabel.Margin = new System.Windows.Forms.Padding(3, 7, 3, 0);
			this.sendReportLabel.Name = "sendReportLabel";
			this.tableLayoutPanel.SetRowSpan(this.sendReportLabel, 2);
			this.sendReportLabel.Size = new System.Drawing.Size(107, 26);
			this.sendReportLabel.TabIndex = 0;
			this.sendReportLabel.Text = "Описание действия\r\n=";
			// 
			// sendReportButton
			// 
			this.tableLayoutPanel.SetColumnSpan(this.sendReportButton, 2);
			this.sendReportButton.Location = new System.Drawing.Point(23, 137);
			this.sendReportButton.Name = "sendReportButton";
			this.sendReportButton.Size = new System.Drawing.Size(155, 34);
			this.sendReportButton.TabIndex = 1;
			this.sendReportButton.Text = "Отправить отчет";
			this.sendReportButton.UseVisualStyleBackColor = true;
			// 
			// writeMessageLabel
			// 
			this.writeMessageLabel.AutoSize = true;
			this.writeMessageLabel.Location = new System.Drawing.Point(184, 209);
			this.writeMessageLabel.Margin = new System.Windows.Forms.Padding(3, 7, 3, 0);
			this.writeMessageLabel.Name = "writeMessageLabel";
			this.writeMessageLabel.Size = new System.Drawing.Size(107, 52);
			this.writeMessageLabel.TabIndex = 0;
			this.writeMessageLabel.Text = "Описание действия\r\n=\r\n=\r\n=";
			// 
			// writeMessageButton
			// 
			this.tableLayoutPanel.SetColumnSpan(this.writeMessageButton, 2);
			this.writeMessageButton.Location = new System.Drawing.Point(23, 205);
			this.writeMessageButton.Name = "writeMessageButton";
			this.writeMessageButton.Size = new System.Drawing.Size(155, 34);
			this.writeMessageButton.TabIndex = 2;
			this.writeMessageButton.Text = "Написать письмо";
			this.writeMessageButton.UseVisualStyleBackColor = true;
			// 
			// copyButton
			// 
			this.tableLayoutPanel.SetColumnSpan(this.copyButton, 2);
			this.copyButton.Location = new System.Drawing.Point(23, 279);
			this.copyButton.Name = "copyButton";
			this.copyButton.Size = new System.Drawing.Size(155, 34);
			this.copyButton.TabIndex = 3;
			this.copyButton.Text = "Скопировать описание";
			this.copyButton.UseVisualStyleBackColor = true;
			// 
			// reportStatusLabel
			// 
			this.reportStatusLabel.Anchor = System.Windows.Forms.AnchorStyles.Top;
			this.reportStatusLabel.AutoSize = true;
			this.tableLayoutPanel.SetColumnSpan(this.reportStatusLabel, 2);
			this.reportStatusLabel.Location = new System.Drawing.Point(56, 174);
			this.reportStatusLabel.Margin = new System.Windows.Forms.Padding(6, 0, 3, 0);
			this.reportStatusLabel.Name = "reportStatusLabel";
			this.reportStatusLabel.Size = new System.Drawing.Size(91, 13);
			this.reportStatusLabel.TabIndex = 0;
			this.reportStatusLabel.Text = "Статус отправки";
			this.reportStatusLabel.Visible = false;
			// 
			// copyStatusLabel
			// 
			this.copyStatusLabel.Anchor = System.Windows.Forms.AnchorStyles.Top;
			this.copyStatusLabel.AutoSize = true;
			this.tableLayoutPanel.SetColumnSpan(this.copyStatusLabel, 2);
			this.copyStatusLabel.ForeColor = System.Drawing.Color.Green;
			this.copyStatusLabel.Location = new System.Drawing.Point(47, 316);
			this.copyStatusLabel.Margin = new System.Windows.Forms.Padding(6, 0, 3, 0);
			this.copyStatusLabel.Name = "copyStatusLabel";
			this.copyStatusLabel.Size = new System.Drawing.Size(110, 13);
			this.copyStatusLabel.TabIndex = 0;
			this.copyStatusLabel.Text = "Статус копирования";
			this.copyStatusLabel.Visible = false;
			// 
			// copyLabel
			// 
			this.copyLabel.AutoSize = true;
			this.copyLabel.Location = new System.Drawing.Point(184, 283);
			this.copyLabel.Margin = new System.Windows.Forms.Padding(3, 7, 3, 0);
			this.copyLabel.Name = "copyLabel";
			this.tableLayoutPanel.SetRowSpan(this.copyLabel, 2);
			this.copyLabel.Size = new System.Drawing.Size(107, 39);
			this.copyLabel.TabIndex = 0;
			this.copyLabel.TabStop = true;
			this.copyLabel.Text = "Описание действия\r\n=\r\n=";
			// 
			// restartButton
			// 
			this.tableLayoutPanel.SetColumnSpan(this.restartButton, 2);
			this.restartButton.DialogResult = System.Windows.Forms.DialogResult.Retry;
			this.restartButton.Location = new System.Drawing.Point(23, 76);
			this.restartButton.Name = "restartButton";
			this.restartButton.Size = new System.Drawing.Size(155, 34);
			this.restartButton.TabIndex = 0;
			this.restartButton.Text = "Перезапустить программу";
			this.restartButton.UseVisualStyleBackColor = true;
			// 
			// restartLabel
			// 
			this.restartLabel.Anchor = System.Windows.Forms.AnchorStyles.Left;
			this.restartLabel.AutoSize = true;
			this.restartLabel.Location = new System.Drawing.Point(184, 80);
			this.restartLabel.Margin = new System.Windows.Forms.Padding(3, 7, 3, 0);
			this.restartLabel.Name = "restartLabel";
			this.restartLabel.Size = new System.Drawing.Size(107, 39);
			this.restartLabel.TabIndex = 0;
			this.restartLabel.TabStop = true;
			this.restartLabel.Text = "Описание действия\r\n=\r\n=";
			// 
			// ExceptionForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.SystemColors.Control;
			this.ClientSize = new System.Drawing.Size(624, 402);
			this.Controls.Add(this.tableLayoutPanel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ExceptionForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Заголовок окна";
			this.tableLayoutPanel.ResumeLayout(false);
			this.tableLayoutPanel.PerformLayout();
			this.ResumeLayout(false);

		}
		#endregion

	}
}
