/*
 * Changes a WPF window's Win32 styles through its handle: one method drops the title-bar icon, and
 * the other drops the minimize and maximize buttons. Both need the window's handle to exist
 * already, since WindowInteropHelper.Handle is zero before it is created.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace SolvoZa
{
	internal static class WpfWindowHelper
	{
		const int GWL_STYLE = -16;
		const int GWL_EXSTYLE = -20;
		const int WS_MAXIMIZEBOX = 0x10000;
		const int WS_MINIMIZEBOX = 0x20000;
		const int WS_EX_DLGMODALFRAME = 0x0001;
		const uint SWP_NOSIZE = 0x0001;
		const uint SWP_NOMOVE = 0x0002;
		const uint SWP_NOZORDER = 0x0004;
		const uint SWP_FRAMECHANGED = 0x0020;
		const uint WM_SETICON = 0x0080;

		/// <summary>
		/// A dialog frame without icons leaves the title bar with no icon.
		/// </summary>
		public static void RemoveIcon(Window window)
		{
			IntPtr hwnd = new WindowInteropHelper(window).Handle;
			int extendedStyle = NativeMethods.GetWindowLong(hwnd, GWL_EXSTYLE);
			NativeMethods.SetWindowLong(hwnd, GWL_EXSTYLE, extendedStyle | WS_EX_DLGMODALFRAME);
			// A wParam of 0 or 1 clears the small or the big icon; SetWindowPos with
			// SWP_FRAMECHANGED then redraws the frame without moving, sizing or reordering the
			// window.
			NativeMethods.SendMessage(hwnd, WM_SETICON, IntPtr.Zero, IntPtr.Zero);
			NativeMethods.SendMessage(hwnd, WM_SETICON, (IntPtr)1, IntPtr.Zero);
			NativeMethods.SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_FRAMECHANGED);
		}

		public static void HideMinimizeAndMaximizeButtons(Window window)
		{
			IntPtr hwnd = new WindowInteropHelper(window).Handle;
			int style = NativeMethods.GetWindowLong(hwnd, GWL_STYLE);
			NativeMethods.SetWindowLong(hwnd, GWL_STYLE, style & ~WS_MAXIMIZEBOX & ~WS_MINIMIZEBOX);
		}
	}
}
