/*
 * Wraps the user32 window-long functions so callers get one entry point in both 32- and 64-bit
 * processes. It uses them to strip the minimize and maximize buttons from a WPF window by clearing
 * those style bits.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace Autodesk.AutoCAD.AcCloudAccess
{
	internal static class Win32
	{
		public const Int32 GWL_STYLE = (-16);
		public const Int32 WS_MAXIMIZEBOX = 0x10000;
		public const Int32 WS_MINIMIZEBOX = 0x20000;

		[System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLong", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
		static extern IntPtr SetWindowLong32(IntPtr hwnd, int index, IntPtr value);

		[System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongPtr", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
		static extern IntPtr SetWindowLongPtr64(IntPtr hwnd, int index, IntPtr value);

		[System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLong", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
		static extern IntPtr GetWindowLong32(IntPtr hWnd, int index);

		[System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLongPtr", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
		static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int index);

		public static IntPtr SetWindowLong(IntPtr hWnd, int index, IntPtr value)
		{
			// IntPtr.Size is 4 in a 32-bit process, where user32 exports only SetWindowLong. A
			// 64-bit process needs SetWindowLongPtr to carry a pointer-sized value.
			if (IntPtr.Size == sizeof(Int32))
			{
				return SetWindowLong32(hWnd, index, value);
			}
			else
			{
				return SetWindowLongPtr64(hWnd, index, value);
			}
		}

		public static IntPtr GetWindowLong(IntPtr hWnd, int index)
		{
			if (IntPtr.Size == sizeof(Int32))
			{
				return GetWindowLong32(hWnd, index);
			}
			else
			{
				return GetWindowLongPtr64(hWnd, index);
			}
		}

		public static void HideMinimizeAndMaximizeButtons(Window window)
		{
			// The handle is zero until the window's source is created, so call this after the
			// window is initialized, such as from SourceInitialized.
			IntPtr hwnd = new WindowInteropHelper(window).Handle;
			var currentStyle = GetWindowLong(hwnd, GWL_STYLE).ToInt32();
			// Example: a style of 0x00CF0000 becomes 0x00CC0000 after masking out 0x10000 and
			// 0x20000.
			_ = SetWindowLong(hwnd, GWL_STYLE, new IntPtr(currentStyle & ~WS_MAXIMIZEBOX & ~WS_MINIMIZEBOX));
		}
	}
}
