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

		[DllImport("shlwapi.dll", CharSet = CharSet.Unicode, EntryPoint = "StrCmpLogicalW")]
		private static extern int NativeStrCmpLogicalW(string psz1, string psz2);

		private static bool _hasShlwapi = true;

		/// <summary>
		/// Windows' logical name order (runs of digits compare as numbers, the rest ignores case). Where shlwapi is missing
		/// (off Windows) the same order is worked out here.
		/// </summary>
		public static int StrCmpLogicalW(string psz1, string psz2)
		{
			if (_hasShlwapi)
			{
				try { return NativeStrCmpLogicalW(psz1, psz2); }
				catch (DllNotFoundException) { _hasShlwapi = false; }
				catch (EntryPointNotFoundException) { _hasShlwapi = false; }
			}
			int i = 0, j = 0;
			while (i < psz1.Length && j < psz2.Length)
			{
				int c;
				if (char.IsDigit(psz1[i]) && char.IsDigit(psz2[j]))
				{
					int si = i, sj = j;
					while (i < psz1.Length && char.IsDigit(psz1[i])) i++;
					while (j < psz2.Length && char.IsDigit(psz2[j])) j++;
					string a = psz1.Substring(si, i - si).TrimStart('0'), b = psz2.Substring(sj, j - sj).TrimStart('0');
					c = a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b);
				}
				else
				{
					c = string.Compare(psz1, i++, psz2, j++, 1, StringComparison.CurrentCultureIgnoreCase);
				}
				if (c != 0) return c;
			}
			return (psz1.Length - i).CompareTo(psz2.Length - j);
		}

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
