/*
 * Borderless splash window that shows the entry assembly's name and version and an optional
 * update-result message. It fades in once shown and can be dragged by its logo or description
 * label. OnClosing cancels every close while _ignoreClose is set, so only CloseAndDispose ends it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using SolvoZa.Properties;
using SolvoZa.Update;

namespace SolvoZa
{
	public class SplashForm : Form
	{
		const int HTCAPTION= 0x02;
		const uint WM_KEYUP= 0x0101;
		const uint WM_NCLBUTTONDOWN= 0x00A1;
		public const int SW_MAXIMIZE= 3;

		Label programDescriptionLabel;
		public string ProgramDescription
		{
			get
			{
				var assemblyName = System.Reflection.Assembly.GetEntryAssembly().GetName();
				return String.Format("{0} {1}", assemblyName.Name, assemblyName.Version);
			}
		}
		bool _ignoreClose = true;
        private System.Windows.Forms.Timer fadeInTimer;
        private double _fadeInStep = 0.1;
		private PictureBox logoPictureBox;
		private Label updateMessageLabel;
		private System.ComponentModel.IContainer components = null;

		public SplashForm()
		{
			InitializeComponent();
			programDescriptionLabel.Text = ProgramDescription;
			// With no LastUpdate the value is null, no case matches, and the message label keeps
			// its designed state.
			switch (UpdateDetails.LastUpdate?.Result)
			{
			case UpdateResult.Success:
				updateMessageLabel.Text = Localization.SplashScreenUpdateSuccess;
				updateMessageLabel.Visible = true;
				break;
			case UpdateResult.Error:
				updateMessageLabel.Text = Localization.SplashScreenUpdateFailure;
				updateMessageLabel.Visible = true;
				break;
			}

            fadeInTimer.Tick += FadeIn;
			logoPictureBox.MouseDown += DragWindow;
			programDescriptionLabel.MouseDown += DragWindow;
		}

        protected override void OnShown(System.EventArgs e)
        {
            fadeInTimer.Start();
            base.OnShown(e);
        }

        /// <summary>
        /// Each tick adds a step 20% larger than the last. Opacity goes 0.1, 0.22, 0.364, 0.537,
        /// 0.744, 0.993, then passes 1 on the seventh 50 ms tick, where the timer stops.
        /// </summary>
        private void FadeIn(object sender, System.EventArgs e)
        {
            Opacity += _fadeInStep;
            _fadeInStep *= 1.2;
            if (Opacity >= 1)
            {
                fadeInTimer.Stop();
            }
        }

        protected override void OnClosing(CancelEventArgs e)
		{
			base.OnClosing(e);
			// Set after base so this flag overrides anything other handlers chose.
			e.Cancel= _ignoreClose;
		}

		public void CloseAndDispose()
		{
			// Cleared first so the OnClosing override lets this Close through.
			_ignoreClose = false;
			Close();
			base.Dispose();
		}

		void DragWindow(object sender, MouseEventArgs e)
		{
			// ReleaseCapture drops the mouse capture taken on the press. WM_NCLBUTTONDOWN with
			// HTCAPTION then makes Windows treat the press as a title-bar drag, so the borderless
			// window moves.
			if (e.Button == MouseButtons.Left)
			{
				NativeMethods.ReleaseCapture();
				NativeMethods.SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SplashForm));
			this.programDescriptionLabel = new System.Windows.Forms.Label();
			this.fadeInTimer = new System.Windows.Forms.Timer(this.components);
			this.logoPictureBox = new System.Windows.Forms.PictureBox();
			this.updateMessageLabel = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(this.logoPictureBox)).BeginInit();
			this.SuspendLayout();
			// 
			// programDescriptionLabel
			// 
			resources.ApplyResources(this.programDescriptionLabel, "programDescriptionLabel");
			this.programDescriptionLabel.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(161)))), ((int)(((byte)(197)))), ((int)(((byte)(228)))));
			this.programDescriptionLabel.Name = "programDescriptionLabel";
			// 
			// fadeInTimer
			// 
			this.fadeInTimer.Interval = 50;
			// 
			// logoPictureBox
			// 
			this.logoPictureBox.BackgroundImage = global::SolvoZa.Properties.Resources.es_logo_white;
			resources.ApplyResources(this.logoPictureBox, "logoPictureBox");
			this.logoPictureBox.Name = "logoPictureBox";
			this.logoPictureBox.TabStop = false;
			// 
			// updateMessageLabel
			// 
			resources.ApplyResources(this.updateMessageLabel, "updateMessageLabel");
			this.updateMessageLabel.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(161)))), ((int)(((byte)(197)))), ((int)(((byte)(228)))));
			this.updateMessageLabel.Name = "updateMessageLabel";
			// 
			// SplashForm
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(68)))), ((int)(((byte)(140)))), ((int)(((byte)(203)))));
			this.ControlBox = false;
			this.Controls.Add(this.logoPictureBox);
			this.Controls.Add(this.programDescriptionLabel);
			this.Controls.Add(this.updateMessageLabel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Icon = global::SolvoZa.Properties.Resources.SplashIcon;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SplashForm";
			this.Opacity = 0D;
			this.ShowInTaskbar = false;
			((System.ComponentModel.ISupportInitialize)(this.logoPictureBox)).EndInit();
			this.ResumeLayout(false);
		}
	}
}
