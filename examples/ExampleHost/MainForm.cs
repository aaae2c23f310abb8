/*
 * Builds the example window with three stacked buttons: one opens the about box, one throws inside
 * its Click handler on the UI thread, and one throws on a newly started thread, so the host's
 * handling of unhandled exceptions can be tried.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using SolvoZa;

namespace ExampleHost
{
	public class MainForm : Form
	{
		public MainForm()
		{
			Text = "TorteTix Example";
			ClientSize = new System.Drawing.Size(300, 130);
			var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(10) };
			panel.Controls.Add(CreateButton("aboutButton", "About", () => TorteTix.ShowAboutBox()));
			panel.Controls.Add(CreateButton("throwButton", "Throw on the UI thread", () => throw new InvalidOperationException("Thrown on the UI thread")));
			// This exception escapes no Click handler and is unhandled on its own thread.
			panel.Controls.Add(CreateButton("throwOnWorkerButton", "Throw on a worker thread",
				() => new Thread(() => throw new InvalidOperationException("Thrown on a worker thread")).Start()));
			Controls.Add(panel);
		}

		static Button CreateButton(string name, string text, Action action)
		{
			var button = new Button { Name = name, Text = text, Width = 260 };
			button.Click += (s, e) => action();
			return button;
		}
	}
}
