using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace SolvoZa.Tests
{
	static class Ui
	{
		public static T Find<T>(Control parent, string name) where T : Control
		{
			return (T)parent.Controls.Find(name, true)[0];
		}

		/// <summary>
		/// Runs step on the thread's message loop every 50 ms until it returns true, or 20 s pass.
		/// </summary>
		public static Timer Poll(Func<bool> step)
		{
			var watch = Stopwatch.StartNew();
			var timer = new Timer { Interval = 50 };
			timer.Tick += (s, e) =>
			{
				if (step() || watch.Elapsed > TimeSpan.FromSeconds(20))
					timer.Stop();
			};
			timer.Start();
			return timer;
		}
	}
}
