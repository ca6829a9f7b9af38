using System;
using System.Runtime.InteropServices;

namespace TalmeVio.Core.Interop
{
	/// <summary>Win32 calls used by the add-in, the views and the site: window focus, redraw, cursors, GDI text measuring, logical name sorting and cookies.</summary>
	public static class DllImports
	{
		[StructLayout(LayoutKind.Sequential)]
		public struct SIZE
		{
			public int cx;
			public int cy;
		}

		[DllImport("user32.dll", CharSet = CharSet.Auto)]
		public static extern IntPtr SendMessage(IntPtr hWnd, int msg, bool wParam, IntPtr lParam);

		[DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern IntPtr LoadCursorFromFile(string fileName);

		[DllImport("user32.dll")]
		public static extern IntPtr SetFocus(IntPtr hWnd);

		[DllImport("user32.dll")]
		public static extern IntPtr SetActiveWindow(IntPtr hWnd);

		[DllImport("user32.dll")]
		public static extern IntPtr GetActiveWindow();

		[DllImport("user32.dll")]
		public static extern bool SetForegroundWindow(int hWnd);

		[DllImport("user32.dll")]
		private static extern IntPtr GetWindow(IntPtr hWnd, uint cmd);

		/// <summary>The native owner window of <paramref name="hWnd"/> (GetWindow with GW_OWNER), or IntPtr.Zero.</summary>
		public static IntPtr GetOwnerWindow(IntPtr hWnd) => GetWindow(hWnd, 4);

		[DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
		public static extern int StrCmpLogicalW(string psz1, string psz2);

		[DllImport("gdi32.dll", CharSet = CharSet.Auto)]
		public static extern IntPtr CreateDC(string driver, string device, string output, IntPtr initData);

		[DllImport("gdi32.dll")]
		public static extern bool DeleteDC(IntPtr hdc);

		[DllImport("gdi32.dll")]
		public static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);

		[DllImport("gdi32.dll")]
		public static extern bool DeleteObject(IntPtr obj);

		[DllImport("gdi32.dll", CharSet = CharSet.Auto)]
		public static extern bool GetTextExtentPoint32(IntPtr hdc, string text, int length, out SIZE size);

		[DllImport("wininet.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern bool InternetSetCookie(string url, string cookieName, string cookieData);
	}
}
