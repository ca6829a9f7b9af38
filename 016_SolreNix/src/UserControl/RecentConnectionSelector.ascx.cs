/*
 * Rebuilds up to five recently used connections from request cookies and renders them as rows of
 * the connections table. Each cookie value is URL-decoded and then read in one of two ways: as a
 * published-file path after a fixed prefix, or as a serialised connection. Each row shows the
 * connection's server, database and cube descriptions, its last data update time and a delete
 * icon. The row's attributes carry the cookie index and either the published path or the raw
 * connection details.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using TalmeVio.Data;
using TalmeVio.View.DataView;
using TalmeVio.Web.Repository;
using Folder = TalmeVio.Web.Repository.Folder;
using TalmeVio.Web.Site;
using TalmeVio.Web.Site.Data;
using TalmeVio.Web.Site.WebControls;
using File = TalmeVio.Web.Repository.File;

namespace SolreNix.UserControl
{
	public partial class RecentConnectionSelector : TalmeVio.Web.Site.WebControls.UserControl
	{
		/// <summary>
		/// Number of cookie slots probed, named recconn0 up to recconn4 with the current value.
		/// </summary>
		private static int RecentConnectionCount = 5;

		protected void Page_Load(object sender, EventArgs e)
		{
			SetString(select, "value");
			List<Tuple<int, TalmeVio.Data.Connection>> recconns = new List<Tuple<int, TalmeVio.Data.Connection>>();
			Repository repository = new Repository();

			Folder root = repository.GetPublishedConnectionsLayout();
			for (int i = 0; i < RecentConnectionCount; i++)
			{
				// Missing slots are skipped without renumbering, so if only recconn0 and recconn3
				// exist, the two rows keep indices 0 and 3.
				if (Request.Cookies.AllKeys.Contains("recconn" + i))
				{
					string recconnstr = Request.Cookies["recconn" + i].Value;
					recconnstr = HttpUtility.UrlDecode(recconnstr);

					TalmeVio.Data.Connection recConn;
					// The text after the prefix is the published file's path in the repository.
					if (recconnstr.StartsWith("XL3PublishedConnection:"))
					{
						string path = recconnstr.Substring("XL3PublishedConnection:".Length);

						recConn = new TalmeVio.Data.Connection();
						recConn.SetupFromPublishedFile(ApplicationUrl, path);
						// The caption comes from the matching report's Name in the published
						// layout, and falls back to "<unknown>" when no report's FileName equals
						// the path.
						var publishFile = FindFile(new Folder[] { root }, path);
						recConn.Properties["XL3_SERVER_CAPTION"] = publishFile?.Name ?? "<unknown>";
					}
					else
						recConn = recconnstr.Deserialise(this, UserPasswords);

					// The cookie index is kept with the connection so the rendered row's recconn
					// attribute can point back at its cookie.
					recconns.Add(Tuple.Create(i, recConn));
				}
			}

			// Tuples compare by Item1 first, and the indices are distinct, so this orders by
			// cookie index.
			recconns.Sort();

			foreach (var x in recconns)
			{
				string cubeupdated;
				// Published connections are recognised by their XL3_CONNECTION_TYPE property, and
				// no cube is queried for them.
				var isPublishedConnection = x.Item2.Properties.TryGetValue("XL3_CONNECTION_TYPE", out var connType) && connType == "webrepository";
				// Any exception while querying the cube yields "Unknown", so one unreachable
				// server still leaves the rest of the list rendered.
				try
				{
					if (isPublishedConnection)
						cubeupdated = "Unknown";
					else
					{
						DateTime lastDataUpdateDateTime;
						// The cube property is parsed with the invariant culture and redisplayed
						// as the current culture's short date followed by its short time.
						if (DateTime.TryParse(DataEngine.GetCubeProp(x.Item2, "LAST_DATA_UPDATE"),
							CultureInfo.InvariantCulture, DateTimeStyles.None, out lastDataUpdateDateTime))
						{
							cubeupdated = lastDataUpdateDateTime.ToString(
								CurrentCulture.DateTimeFormat.ShortDatePattern + " " + CurrentCulture.DateTimeFormat.ShortTimePattern, CurrentCulture);
						}
						else
						{
							cubeupdated = "Unknown";
						}
					}
				}
				catch
				{
					cubeupdated = "Unknown";
				}

				TableRow tr = new TableRow();
				tr.Attributes["recconn"] = x.Item1.ToString();

				string server, db, cube;

				if (isPublishedConnection)
				{
					string path = x.Item2.Properties["XL3_WEB_CONNECTION_PATH"];
					// For a path such as "Sales/Q1.xlsx", server becomes "Q1"; database and cube
					// stay empty.
					server = Path.GetFileNameWithoutExtension(path);
					db = cube = "";
					tr.Attributes["pubpath"] = path;
				}
				else
				{
					server = x.Item2.Server.Value;
					db = x.Item2.Database.Value;
					cube = x.Item2.Cube.Value;
					// The connection type is written as the enum's integer value.
					tr.Attributes["conntype"] = ((int)x.Item2.Type).ToString();
					tr.Attributes["server"] = server;
					tr.Attributes["database"] = db;
					tr.Attributes["cube"] = cube;
				}

				TableCell td1 = new TableCell();
				Image img = new Image();
				img.ImageUrl = "~/Images/Cube.gif";
				td1.Controls.Add(img);
				td1.Attributes["class"] = "td-icon";
				tr.Cells.Add(td1);

				TableCell td2 = new TableCell();
				// Descriptions derive from cookie data, so they are HTML-encoded before going into
				// Text; td5 holds only a formatted date or "Unknown".
				td2.Text = HttpUtility.HtmlEncode(ObjectDescriptionHelper.GetServerDescription(x.Item2));
				tr.Cells.Add(td2);

				TableCell td3 = new TableCell();
				td3.Text = HttpUtility.HtmlEncode(ObjectDescriptionHelper.GetDatabaseDescription(x.Item2));
				tr.Cells.Add(td3);

				TableCell td4 = new TableCell();
				td4.Text = HttpUtility.HtmlEncode(ObjectDescriptionHelper.GetCubeDescription(x.Item2));
				tr.Cells.Add(td4);

				TableCell td5 = new TableCell();
				td5.Text = cubeupdated;
				tr.Cells.Add(td5);

				TableCell td6 = new TableCell();
				Image img2 = new Image();
				img2.ImageUrl = "~/Images/Delete.gif";
				img2.Attributes["class"] = "BtnImg delete";
				td6.Controls.Add(img2);
				td6.Attributes["class"] = "td-icon";

				tr.Cells.Add(td6);

				connections.Rows.Add(tr);
			}
		}

		/// <summary>
		/// Depth-first search: each folder's reports are checked before its subfolders, the first
		/// exact FileName match wins, and null is returned when nothing matches.
		/// </summary>
		private File FindFile(IEnumerable<Folder> folders, string name)
		{
			foreach (var f in folders)
			{
				foreach (var r in f.Reports)
				{
					if (r.FileName == name)
						return r;
				}

				var res = FindFile(f.SubFolders, name);
				if (res != null)
					return res;
			}
			return null;
		}
	}
}
