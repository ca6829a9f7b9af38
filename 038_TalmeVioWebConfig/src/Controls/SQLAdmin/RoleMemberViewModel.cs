/*
 * Builds a display caption for a role member from a directory path and a SID-style name, resolving
 * it on a background task after construction. GC: or LDAP: paths are bound directly, then by Name
 * as a SID, then by Windows account translation, then by searching each global catalog child.
 * Other paths fall back to a fixed label or the path itself.
 */
using System;
using System.DirectoryServices;
using System.Security.Principal;
using System.Windows;
using TalmeVio.ViewModel;

namespace TalmeVio.Web.Config.Controls.SQLAdmin
{
	public class RoleMemberViewModel : ListItemViewModelBase
	{
		private string _path;
        private string _guid;

		public RoleMemberViewModel(string guid, string path) 
            : base(null, guid, null)
		{
			_path = path;
			_guid = guid;

			// Caption is filled asynchronously, so it may still be unset right after construction.
			System.Threading.Tasks.Task.Run(() =>
			{
				GetCaption();
			}
			);
		}

		private bool TrySetCaption(DirectoryEntry e)
		{
			try
			{
				// A missing cn value or an unreachable path throws inside the try, so this returns
				// false.
				Caption = e.Properties["cn"]?[0]?.ToString() + " (" + e.Path + ")";

				return true;
			}
			catch {}
			return false;
		}

		private void GetCaption()
		{
			try
			{
				if (_path.StartsWith("gc:",StringComparison.InvariantCultureIgnoreCase)
					|| _path.StartsWith("ldap:", StringComparison.InvariantCultureIgnoreCase))
				{
					DirectoryEntry de = new DirectoryEntry(_path);

					if (!TrySetCaption(de))
					{
						de = new DirectoryEntry(string.Format("LDAP://<SID={0}>", Name));
						if (!TrySetCaption(de))
						{
							bool found = false;
							try
							{
								IdentityReference ir = new SecurityIdentifier(Name).Translate(typeof(NTAccount));
								Caption = ir.Value;
								found = true;
							}
							catch { }

							if (!found)
							{
								DirectoryEntry deGlobal = new DirectoryEntry("GC:");
								// Each catalog child with a match overwrites Caption, so the last
								// match wins.
								foreach (DirectoryEntry de2 in deGlobal.Children)
								{
									var searcher = new DirectorySearcher(de2, string.Format("objectSid={0}", Name));
									var adResult = searcher.FindOne();
									if (adResult != null)
									{
										de = new DirectoryEntry(adResult.Path);
										TrySetCaption(de);
									}
								}
							}
						}
					}
				}
				else if (_guid == "S-1-5-11")
				{
					Caption = "Authenticated Users";
				}
				else
				{
					Caption = _path;
				}
			}
			catch(Exception e)
			{
				// Errors become the caption text instead of propagating from the background task.
				Caption = e.Message;
			}
		}
	}
}
