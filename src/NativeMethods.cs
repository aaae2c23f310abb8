/*
 * Declares user32 functions for mouse capture, window messages, style bits and window position;
 * WpfWindowHelper uses the last four to restyle WPF windows.
 */
using System;
using System.Runtime.InteropServices;

namespace SolvoZa
{
	internal static class NativeMethods
	{
		[DllImport("user32.dll")]
		public static extern bool ReleaseCapture();

		[DllImport("user32.dll")]
		public static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

		[DllImport("user32.dll")]
		public static extern int GetWindowLong(IntPtr hWnd, int index);

		[DllImport("user32.dll")]
		public static extern int SetWindowLong(IntPtr hWnd, int index, int newLong);

		[DllImport("user32.dll")]
		public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int width, int height, uint flags);
	}
}
