/*
 * Supplies one shared set of five mouse cursors built from embedded resource bytes; each property
 * loads its cursor on first read and caches it in its field, so later reads reuse the same Cursor.
 */
using System;
using System.Windows.Forms;

namespace TalmeVio.Excel.UserInterface.Controls
{
	[Serializable]
	public class MouseCollection
	{
		private Cursor _cursorLeft;
		private Cursor _cursorRight;
		private Cursor _cursorAbove;
		private Cursor _cursorBelow;
		private Cursor _cursorSwap;

		/// <summary>
		/// The static constructor creates the only instance; the private constructor keeps other
		/// code from making more.
		/// </summary>
		static MouseCollection()
		{
			Instance = new MouseCollection();
		}

		public static MouseCollection Instance
		{
			get;
			private set;
		}

		private MouseCollection()
		{
		}

		/// <summary>
		/// Calls the interop cursor reset when the shared instance is finalized.
		/// </summary>
		~MouseCollection()
		{
            Interop.Com.ResetMouseCursor();
		}

		public Cursor CursorLeft
		{
			get
			{
				if (_cursorLeft == null)
				{
					_cursorLeft = GetCursor(Properties.Resources.curDimLeft);
				}
				return _cursorLeft;
			}
		}

		public Cursor CursorRight
		{
			get
			{
				if (_cursorRight == null)
				{
					_cursorRight = GetCursor(Properties.Resources.curDimRight);
				}
				return _cursorRight;
			}
		}

		public Cursor CursorAbove
		{
			get
			{
				if (_cursorAbove == null)
				{
					_cursorAbove = GetCursor(Properties.Resources.curDimAbove);
				}
				return _cursorAbove;
			}
		}

		public Cursor CursorBelow
		{
			get
			{
				if (_cursorBelow == null)
				{
					_cursorBelow = GetCursor(Properties.Resources.curDimBelow);
				}
				return _cursorBelow;
			}
		}

		public Cursor CursorSwap
		{
			get
			{
				if (_cursorSwap == null)
				{
					_cursorSwap = GetCursor(Properties.Resources.curDimSwap);
				}
				return _cursorSwap;
			}
		}


		private Cursor GetCursor(byte[] oCursData)
		{
			// The bytes go through a temporary file because the cursor is loaded from a file path;
			// the file is deleted once the cursor holds its handle.
			string strCursorFile = System.IO.Path.GetTempFileName();
			System.IO.File.WriteAllBytes(strCursorFile, oCursData);
			Cursor cs = new Cursor(Core.Interop.DllImports.LoadCursorFromFile(strCursorFile));
			System.IO.File.Delete(strCursorFile);
			return (cs);
		}
	}
}
