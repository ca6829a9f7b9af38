using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TalmeVio.Excel.UserInterface
{
	public static class TreeViewExtensions
	{
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		private struct TVITEM
		{
			public int mask;
			public IntPtr hItem;
			public int state;
			public int stateMask;
			public IntPtr pszText;
			public int cchTextMax;
			public int iImage;
			public int iSelectedImage;
			public int cChildren;
			public IntPtr lParam;
		}

		private const int TVIF_STATE = 0x8;
		private const int TVIS_STATEIMAGEMASK = 0xF000;
		private const int TVM_SETITEM = 0x1100 + 63;

		[DllImport("user32.dll", CharSet = CharSet.Auto)]
		private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref TVITEM lParam);

		private const int SB_HORZ = 0;
		private const int SB_VERT = 1;

		[DllImport("user32.dll")]
		private static extern int GetScrollPos(IntPtr hWnd, int nBar);

		[DllImport("user32.dll")]
		private static extern int SetScrollPos(IntPtr hWnd, int nBar, int nPos, bool bRedraw);

		/// <summary>The tree's horizontal (X) and vertical (Y) scroll-bar positions.</summary>
		public static Point GetScrollPosition(this TreeView treeView)
		{
			return new Point(GetScrollPos(treeView.Handle, SB_HORZ), GetScrollPos(treeView.Handle, SB_VERT));
		}

		public static void SetScrollPosition(this TreeView treeView, Point position)
		{
			SetScrollPos(treeView.Handle, SB_HORZ, position.X, true);
			SetScrollPos(treeView.Handle, SB_VERT, position.Y, true);
		}

		/// <summary>
		/// Shows or hides the check box of one node of a tree with CheckBoxes on, so nodes that only
		/// group others can be left without one. A shown box keeps the node's Checked state.
		/// </summary>
		public static void SetCheckBox(this TreeView treeView, TreeNode node, bool show)
		{
			var item = new TVITEM
			{
				mask = TVIF_STATE,
				hItem = node.Handle,
				stateMask = TVIS_STATEIMAGEMASK,
				// State image 1 is the empty box, 2 the ticked one, 0 none.
				state = show ? (node.Checked ? 2 : 1) << 12 : 0,
			};
			SendMessage(treeView.Handle, TVM_SETITEM, IntPtr.Zero, ref item);
		}
	}
}
