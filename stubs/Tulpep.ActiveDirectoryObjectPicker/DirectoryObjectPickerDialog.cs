// Stand-in for Tulpep.ActiveDirectoryObjectPicker, the Windows directory object picker dialog. The dialog is a Windows
// shell component that is not here, so it shows nothing and returns Cancel with no selection.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Tulpep.ActiveDirectoryObjectPicker
{
	[Flags]
	public enum ObjectTypes { None = 0, Users = 1, Groups = 2, Computers = 4, Contacts = 8, BuiltInGroups = 16, WellKnownPrincipals = 32, All = 63 }

	[Flags]
	public enum Locations { None = 0, LocalComputer = 1, JoinedDomain = 2, EnterpriseDomain = 4, GlobalCatalog = 8, ExternalDomain = 16, Workgroup = 32, UserEntered = 64, All = 127 }

	public class DirectoryObject
	{
		public string Name { get; set; }
		public string Path { get; set; }
		public object[] FetchedAttributes { get; set; } = new object[0];
	}

	public class DirectoryObjectPickerDialog : CommonDialog
	{
		public ObjectTypes AllowedObjectTypes { get; set; }
		public Locations AllowedLocations { get; set; }
		public bool MultiSelect { get; set; }
		public bool ShowAdvancedView { get; set; }
		public List<string> AttributesToFetch { get; } = new List<string>();
		public DirectoryObject[] SelectedObjects { get; private set; } = new DirectoryObject[0];

		public override void Reset() { SelectedObjects = new DirectoryObject[0]; }
		protected override bool RunDialog(IntPtr hwndOwner) { return false; }
	}
}
