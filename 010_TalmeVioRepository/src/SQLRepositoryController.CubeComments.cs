using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Runtime.Remoting.Messaging;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Web;
using System.Xml;
using Veracode;
using TalmeVio.Model;
using TalmeVio.Model.CubeComments;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Model.Settings;
using TalmeVio.Model.Subscriptions;

namespace TalmeVio.Repository
{
	public partial class SQLRepositoryController : RepositoryController
	{
		private CubeCommentCollection GenerateCommentResults(CubeCommentMemberCollection gridMembers, bool includeDescs, bool mergeComments, DataTable comments, Dictionary<string, List<string>> replacemems = null)
		{
			// Merge buckets are keyed by the joined member names. One CubeComment per key collects
			// every other comment on the same intersection.
			Dictionary<string, CubeComment> mergedcomments = new Dictionary<string, CubeComment>();
			HashSet<string> mergedids = new HashSet<string>();

			CubeCommentCollection results = new CubeCommentCollection();
			foreach (DataRow row in comments.Rows)
			{
				CubeComment thiscomment = new CubeComment();
				// Xml is set before PopulateCubeComment, which sets it again from the same column.
				// Members are read from the comment after this, so the XML must be in place before
				// the key is built.
				thiscomment.Xml = GetString(row["cCommentXML"]);
				PopulateCubeComment(thiscomment, row);

				// this is the best key i can think of at the moment. join together all the members
				string key = string.Join("^", thiscomment.Members.Select(n => n.Member));

				if (includeDescs)
				{
					// OriginalMembers keeps the members as stored, before they are renamed or
					// removed below. It is rebuilt from scratch so that a second pass does not
					// duplicate them.
					thiscomment.OriginalMembers.Clear();
					foreach (CubeCommentMember mm in thiscomment.Members)
					{
						thiscomment.OriginalMembers.Add(new CubeCommentMember(mm.Hierarchy, mm.Member, mm.IsDefaultMember));
					}

					if (replacemems != null)
					{
						// some members might have been removed from the cube or be in the wrong parents.

						// any members which are shown next to a comment (as gridMembers will only ever contain
						// members which have grid.HasComments() == true) is an 'owning' member for that comment.
						// this allows us to work better with lists as a single member within a list can be expanded out.

						// what we want to do is this:

						// build up a list of all parent members by expanding an owning member (any member in gridMembers which matches a comment) within a list
						// the expand out each of those parent members within the lists, thus working with the original cube.

						// so a comment
						// A,A from list1 sal-user
						// AA,BB
						// AA,BB from list2 slicer-user

						// in a SAL list1, a slicer sal-user for list2 would produce

						// A,A from list1 slicer-user
						// AA,BB from list1 slicer-user
						// AA,BB

						// however the final AA,BB is not from the list.

						// so what we want to be able to do is as follows

						// we know from the grid that list1 is a parent, but list2 is not.
						// As such we would want to replace all members which have list1 as a parent, with its corresponding member
						// but to remove all members with list2 as a parent.

						foreach (KeyValuePair<string, List<string>> kv in replacemems)
						{
							// Match on the member name in this list's values and rename it to the
							// list's key. The merge key is patched with the same replacement so
							// comments that end up on the same members still collapse together.
							foreach (CubeCommentMember mem in thiscomment.Members.Where(n => kv.Value.Contains(n.Member)).ToList())
							{
								// String.Replace acts on every occurrence in the joined key, so a
								// member name that is a substring of another member changes both
								// parts of the key.
								key = key.Replace(mem.Member, kv.Key);
								mem.Member = kv.Key;
							}
						}
					}
					else
					{
						// This is the trickiest bit. Basically anything which has no parent members gets removed from the display
						// as it would have a default intersection which is meaningless
						foreach (CubeCommentMember mem in thiscomment.Members.Where(n => n.IsDefaultMember == false).ToList())
						{
							// cparents is read per member but belongs to the row. Splitting it on
							// commas means a member name containing a comma will not be found.
							string strParents = GetString(row["cparents"]);
							CubeCommentMember fixmem = mem;
							// A grid member matches when it is on the same hierarchy and is the
							// member itself or one of the parents.
							CubeCommentMember parentmember = gridMembers.FirstOrDefault(n => n.Hierarchy == fixmem.Hierarchy && (n.Member == fixmem.Member || strParents.Split(',').Contains(n.Member)));
							if (parentmember != null)
							{
								key = key.Replace(mem.Member, parentmember.Member);
								mem.Member = parentmember.Member;
							}
							else
							{
								// Only non-default members reach here, via the ToList snapshot.
								// Removing from Members while looping is possible only because the
								// Where result was copied first.
								thiscomment.Members.Remove(mem);
							}
						}
					}
				}

				// to be displayed on one of the dims only when the comment has no hierarchies in this axis
				if (gridMembers == null || thiscomment.Members.All(m => !gridMembers.Select(n => n.Hierarchy).Contains(m.Hierarchy)))
				{
					if (mergeComments)
					{
						if (mergedcomments.ContainsKey(key))
						{
							CubeComment mc = mergedcomments[key];
							// The same comment can come back in several rows, for example once per
							// parent. The ID checks stop it from being appended more than once.
							if (mc.CommentID != thiscomment.CommentID && mergedids.Add(key + "\n" + thiscomment.CommentID))
							{
								mc.AppendComment(thiscomment);
							}
						}
						else
						{
							mergedcomments.Add(key, thiscomment);
						}
					}
					else
					{
						results.Add(thiscomment);
					}
				}

				// Attachments are loaded with one procedure call per row, including rows filtered
				// out above. A comment repeated in the data is loaded again each time.
				PopulateCubeCommentAttachments(thiscomment);
			}

			if (mergeComments)
			{
				// Merged comments come after any others, in whatever order the dictionary yields
				// them.
				results.AddRange(mergedcomments.Values);
			}

			return results;
		}

		private void PopulateCubeCommentAttachments(CubeComment thiscomment)
		{
			thiscomment.Attachments.Clear();
			DataTable attachments = ExecuteProcedure(_connectionString, "ap_XL3_GetCubeCommentAttachments",
				new object[,]
				{
					{"nWhoAmI", _userIdentity.UserID},
					{"nCommentID", thiscomment.CommentID}
				});
			foreach (DataRow row in attachments.Rows)
			{
				CubeCommentAttachment ca = new CubeCommentAttachment();
				ca.AttachmentID = GetInt(row["nAttachmentID"]);
				ca.Name = GetString(row["cName"]);
				ca.CreatedID = GetInt(row["nCreatedBy"]);
				ca.Created = GetString(row["cCreatedBy"]);
				ca.WhenCreated = GetDateValue(row["dtCreated"]);
				thiscomment.Attachments.Add(ca);
			}
		}

		private void PopulateCubeComment(CubeComment result, DataRow row)
		{
			result.Xml = GetString(row["cCommentXML"]);
			result.EditedBy = GetString(row["cUpdatedBy"]);
			result.CreatedBy = GetString(row["cCreatedBy"]);
			result.Created = GetDateValue(row["dtCreated"]);
			result.Edited = GetDateValue(row["dtUpdated"]);
			result.CommentID = GetInt(row["nCommentID"]);
			result.CreatedByID = GetInt(row["nCreatedByID"]);
			result.CanEdit = GetString(row["cCanEdit"]) == "Y";
		}

		#region Comments

		public override void AddCubeComment(string additionalKey, CubeComment comment, List<Tuple<string, string, int>> parentMembers)
		{
			DataTable newCommentData = ExecuteProcedureWithRole("[dbo].[ap_XL3_AddCubeComment]",
				new object[,]
				{
					{"nWhoAmI", _userIdentity.UserID},
					{"cAdditionalKey", additionalKey},
					{"cCommentXML", comment.Xml},
					{"cCommentText", comment.Text},
					{"members", CreateParameterTable(comment.Members)},
					{"memberparents", CreateParameterTable(parentMembers)},
				}, null, true);
			// The procedure must return at least one row holding an int nCommentID. If it does
			// not, this throws before OnCommentAdded runs.
			comment.CommentID = (int)newCommentData.Rows[0]["nCommentID"];

			OnCommentAdded(comment.CommentID);
		}

		public override CubeComment GetCubeComment(int nCommentID)
		{
			CubeComment result = new CubeComment();
			DataTable commentData = ExecuteProcedure(_connectionString, "ap_XL3_GetCubeComment",
				new object[,]
				{
					{"nWhoAmI", _userIdentity.UserID},
					{"ncommentid", nCommentID}
				});
			// An unknown or unreadable ID returns an empty CubeComment instead of null, so callers
			// cannot check for null to test existence.
			if (commentData.Rows.Count > 0)
			{
				PopulateCubeComment(result, commentData.Rows[0]);
				PopulateCubeCommentAttachments(result);
			}
			return result;
		}

		public override CubeCommentHistory GetCubeCommentHistory(int nCommentID)
		{
			DataTable commentData = ExecuteProcedure(_connectionString, "ap_XL3_GetCubeCommentHistory",
				new object[,]
				{
					{"nWhoAmI", _userIdentity.UserID},
					{"ncommentid", nCommentID}
				});
			CubeCommentHistory result = new CubeCommentHistory();
			foreach (DataRow row in commentData.Rows)
			{
				CubeCommentAudit audit = new CubeCommentAudit();
				audit.Who = GetString(row["cWho"]);
				audit.Action = GetString(row["cAction"]);
				audit.WhoID = GetInt(row["nWho"]);
				audit.When = GetDateValue(row["dtWhen"]);
				string oldxml = GetString(row["cOldCommentXml"]);
				string newxml = GetString(row["cNewCommentXml"]);
				if (!string.IsNullOrEmpty(oldxml))
				{
					audit.OldCubeComment.Xml = oldxml;
				}
				if (!string.IsNullOrEmpty(newxml))
				{
					audit.NewCubeComment.Xml = newxml;
				}
				result.Add(audit);
			}
			return result;
		}

		private List<string> GetCommentTaggedUsers(CubeComment comment)
		{
			List<string> result = new List<string>();
			List<RepositoryUser> users = GetAvailableCommentTagUsers();

			foreach (string username in comment.Tags)
			{
				// Tags match user names exactly, with ordinal case. Tagged users without an e-mail
				// are skipped without any notice.
				RepositoryUser ru = users.FirstOrDefault(v => v.UserName == username);
				if (ru != null)
				{
					if (!string.IsNullOrEmpty(ru.Email))
					{
						result.Add(ru.Email);
					}
				}
			}
			return result;
		}

		public override void UpdateCubeComment(CubeComment comment)
		{
			DataTable commentData = ExecuteProcedure(_connectionString, "ap_XL3_GetCubeComment",
				new object[,]
				{
					{"nWhoAmI", _userIdentity.UserID},
					{"ncommentid", comment.CommentID}
				});
			if (commentData.Rows.Count > 0)
			{
				// The row is reloaded from the database and only the text, formats, RTF and HTML
				// are copied across. Members and metadata stay as stored, whatever the caller's
				// object holds.
				CubeComment original = new CubeComment();
				PopulateCubeComment(original, commentData.Rows[0]);
				original.Text = comment.Text;
				original.Formats.Clear();
				original.Formats.AddRange(comment.Formats);
				original.Rtf = comment.Rtf;
				original.Html = comment.Html;
				ExecuteProcedureWithRole("[dbo].[ap_XL3_UpdateCubeComment]",
					new object[,]
					{
						{"nWhoAmI", _userIdentity.UserID},
						{"nCommentID", original.CommentID},
						{"cCommentText", original.Text},
						{"cCommentXML", original.Xml},
					}, null, true);
			}
		}

		public override byte[] GetUserImage(int nUserID)
		{

			DataTable userData = ExecuteProcedure(_connectionString, "ap_XL3_GetUserDetails",
				new object[,]
				{
					{"nUserID", nUserID}
				});
			if (userData.Rows.Count > 0)
			{
				DataRow userRow = userData.Rows[0];
				// The image column may be DBNull when no image is stored. Both null and DBNull
				// give a null result.
				if (userRow["smallimage"] != null && userRow["smallimage"].GetType() != typeof(DBNull))
				{
					return userRow["smallimage"] as byte[];
				}
			}

			return null;
		}

		private string GetUserEmail(int nUserID)
		{
			return GetUserField(nUserID, "cEmail");
		}


		private WindowsIdentity GetUserIdentity(int nUserID)
		{
			// Fails with an exception when cAltUserName is missing, because GetUserField then
			// returns null.
			return new WindowsIdentity(GetUserField(nUserID, "cAltUserName"));
		}

		private string GetUserField(int nUserID, string field)
		{
			DataTable userData = ExecuteProcedure(_connectionString, "ap_XL3_GetUserDetails",
				new object[,]
				{
					{ "nUserID", nUserID }
				});
			if (userData.Rows.Count > 0)
			{
				DataRow userRow = userData.Rows[0];
				// Non-string values, DBNull included, give null. Callers must handle null.
				if (userRow[field] is string)
				{
					return userRow[field] as string;
				}
			}
			return null;
		}

		public override CubeCommentCollection SearchCubeComments(string additionalKey, List<Tuple<string, string, string>> searchTerms, DateTime dtCreatedFrom, DateTime dtCreatedTo, DateTime dtUpdatedFrom, DateTime dtUpdatedTo)
		{
			// The procedure expects at least one search-term row. An empty list gets one blank
			// term, and the caller's list is changed in place.
			if (searchTerms.Count == 0)
			{
				// always add a blank
				searchTerms.Add(new Tuple<string, string, string>("", "", ""));
			}
			// DateTime.MinValue and MaxValue fall outside SQL datetime's range, so each bound is
			// clamped. For example, DateTime.MinValue becomes 1753-01-01.
			long minsql = SqlDateTime.MinValue.Value.Ticks;
			long maxsql = SqlDateTime.MaxValue.Value.Ticks;
			DataTable commentData = ExecuteProcedureWithRole("[dbo].[ap_XL3_SearchCubeComments]", new object[,]
			{
				{"nWhoAmI", _userIdentity.UserID},
				{"cAdditionalKey", additionalKey},
				{"dtCreatedFrom", new DateTime(Math.Max(dtCreatedFrom.Ticks, minsql))},
				{"dtCreatedto", new DateTime(Math.Min(dtCreatedTo.Ticks, maxsql))},
				{"dtUpdatedFrom", new DateTime(Math.Max(dtUpdatedFrom.Ticks, minsql))},
				{"dtUpdatedTo", new DateTime(Math.Min(dtUpdatedTo.Ticks, maxsql))},
				{"searchterms", CreateParameterTable(searchTerms)},
			}, null, true);

			// results
			CubeCommentCollection result = new CubeCommentCollection();

			foreach (DataRow row in commentData.Rows)
			{
				CubeComment thiscomment = new CubeComment();
				PopulateCubeComment(thiscomment, row);
				result.Add(thiscomment);
			}

			return result;
		}
		#endregion

		public override RepositoryFolder GetPublishedPowerpointTemplatesLayout()
		{
			return _ntfsController.GetPublishedPowerpointTemplatesLayout();
		}

		public override void DeleteCubeComment(int nCommentID)
		{
			ExecuteProcedureWithRole("[dbo].[ap_XL3_DeleteCubeComment]", new object[,]
			{
				{"nWhoAmI", _userIdentity.UserID},
				{"nCommentID", nCommentID}
			}, null, true);
		}

		public override string GetCubeCommentPermission()
		{
			DataTable permissionData = ExecuteProcedureWithRole("[dbo].[ap_XL3_GetCommentPermissionLevel]", new object[,]
			{
				{"nWhoAmI", _userIdentity.UserID}
			}, null, true);

			if (permissionData.Rows.Count > 0)
			{
				return GetString(permissionData.Rows[0][0]);
			}

			// With no permission row the level falls back to "A".
			return "A";
		}

		public int CheckUser(string sid)
		{
			DataTable idData = ExecuteProcedure(_connectionString, "ap_Xl3_ValidateUserSID",
				new object[,]
				{
					{"@sid", sid},
					{"fromservice", _fromWebService ? "Y" : "N"}
				});
			// -1 means the SID is not registered. Callers below pass it on to the procedures
			// unchecked.
			if (idData.Rows.Count > 0)
			{
				return GetInt(idData.Rows[0]["nUserID"]);
			}
			return -1;
		}

		public int GetGroup(string sid)
		{
			DataTable idData = ExecuteProcedure(_connectionString, "ap_XL3_GetGroup",
				new object[,] { { "@sid", sid } });
			if (idData.Rows.Count > 0)
			{
				return GetInt(idData.Rows[0]["nGroupID"]);
			}
			return -1;
		}
		public bool AddUser(string sid, string domain, string userid, string displayname, string email, bool isNamedUser, int maxUsers, int currentUsers)
		{
			// don't want to throw it if it already exists
			bool isnew = (CheckUser(sid) == -1);
			// The licence limit applies only to new named users. Re-adding an existing user is
			// allowed even at the limit.
			if (isnew && isNamedUser && currentUsers >= maxUsers)
			{
				throw new Exception("Too many users");
			}

			ExecuteProcedure(_connectionString, "ap_XL3_AddUser",
				new object[,]
				{
					{"@sid", sid},
					{"@domain", domain},
					{"@userid", userid},
					{"@displayname", displayname},
					{"@email", email},
					{"@adlocale", CultureInfo.CurrentCulture.Name},
					{"@otherfields", CreateParameterTable(new List<Tuple<int, string>>())}
				});

			return isnew;
		}

		public List<string> GetUserGroups(string sid)
		{
			int userid = CheckUser(sid);
			List<string> resu = new List<string>();
			DataTable idData = ExecuteProcedure(_connectionString, "ap_XL3_GetUserMemberOf",
				new object[,] { { "@nUserID", userid } });
			foreach (DataRow row in idData.Rows)
			{
				resu.Add(GetString(row["cSID"]));
			}
			return resu;
		}

		public void AddGroup(string sid, string domain, string displayname)
		{
			ExecuteProcedure("ap_XL3_AddGroup",
				new object[,]
				{
					{"SID", sid},
					{"domain", domain},
					{"name", displayname}
				});
		}

		public void DeleteGroup(string sid)
		{
			int id = GetGroup(sid);
			ExecuteProcedure("adm_DeleteGroup",
				new object[,] { { "nGroupID", id } });
		}

		public void AddUserToGroup(string usersid, string groupsid)
		{
			int userid = CheckUser(usersid);
			int groupid = GetGroup(groupsid);
			ExecuteProcedure("adm_AddGroupMember", new object[,] { { "ngroupid", groupid }, { "cMemberType", "U" }, { "nMemberID", userid }, { "automatic", "Y" } });
		}

		public void RemoveUserFromGroup(string usersid, string groupsid)
		{
			int userid = CheckUser(usersid);
			int groupid = GetGroup(groupsid);
			ExecuteProcedure("adm_DeleteGroupMember", new object[,] { { "ngroupid", groupid }, { "cMemberType", "U" }, { "nMemberID", userid } });
		}

		public void DeleteUser(string usersid)
		{
			int userid = CheckUser(usersid);
			ExecuteProcedure("adm_DeleteUser", new object[,] { { "nuserid", userid } });
		}

		public List<string> GetAllUsersGroups(bool users, bool groups)
		{
			List<string> resu = new List<string>();
			DataTable tD = ExecuteProcedure("adm_GetUsersAndGroups", new object[,] { { "groups", groups ? "Y" : "N" }, { "users", users ? "Y" : "N" } });
			foreach (DataRow row in tD.Rows)
			{
				resu.Add(GetString(row["cSID"]));
			}
			return resu;
		}

		#region subscriptions

		public override SubscriptionResults GetSubscriptionFeed(Guid guid)
		{
			// load up subscriptions table for passed in guid
			// then get results for comment and repository channels
			DataTable subData = ExecuteProcedure("ap_XL3_GetSubscription",
				new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "uniqueid", guid } });

			SubscriptionResults result = new SubscriptionResults();

			if (subData.Rows.Count > 0)
			{
				AlertSubscription sub = PopulateAlertSubscription(subData.Rows[0]);
				result.ChannelName = sub.Name;

				if (sub.AlertType == AlertType.RssFeed)
				{
					switch (sub.SubscriptionType)
					{
						case AlertSubscriptionType.Comments:
							PrepareCommentSubscriptions(result, sub);
							break;
						case AlertSubscriptionType.Repository:
							PrepareRepositorySubscriptions(result, sub);
							break;
					}
				}
			}
			return result;
		}

		public override List<AlertSubscription> GetAllSubscriptions()
		{
			// get a list of all of the subscriptions
			DataTable subData = ExecuteProcedure("ap_XL3_GetAllSubscriptions",
				new object[,] { { "nWhoAmI", _userIdentity.UserID } });

			List<AlertSubscription> result = new List<AlertSubscription>();

			foreach (DataRow row in subData.Rows)
			{
				result.Add(PopulateAlertSubscription(row));
			}
			return result;
		}

		public override SubscriptionResult GetAlertSubscriptionResult(string reportID, AlertSubscription sub, List<string> subUserGroups)
		{
			// gets the subscription results
			SubscriptionResults tmpResults = new SubscriptionResults();

			// gets the roles
			List<int> roleIDs = new List<int>();

			// Now variables are set the user's roles
			DataTable rD = ExecuteProcedure("[Role].[ap_XL3_GetRolesByPath]", new object[,] { { "groups", CreateParameterTable(subUserGroups) } });

			foreach (DataRow row in rD.Rows)
			{
				roleIDs.Add((int)row["nRoleID"]);
			}

			PrepareRepositorySubscriptions(tmpResults, sub, null, null, reportID, roleIDs);
			// Only the first matching change is returned, or null when there is none.
			return tmpResults.FirstOrDefault();
		}

		public override SubscriptionResults GetRepositoryAlertResults(int lastMaxChangeID, int curMaxChangeID)
		{
			List<AlertSubscription> subs = GetAllSubscriptions();
			SubscriptionResults results = new SubscriptionResults();

			foreach (AlertSubscription sub in subs)
			{
				if (sub.SubscriptionType == AlertSubscriptionType.Repository 
						&& sub.AlertType == AlertType.Email
						&& sub.IsEnabled)
				{
					// The last processed ID is exclusive, so the range starts one past it. For
					// example, last=100 and cur=150 covers changes 101 through 150.
					PrepareRepositorySubscriptions(results, sub, lastMaxChangeID + 1, curMaxChangeID);
				}
			}

			return results;
		}

		private void CheckForCommentTags(SubscriptionResults result, int minCommentID, int maxCommentID)
		{
			// "%" used as the key pattern, together with an ID range, picks up every new comment
			// whatever its key.
			CubeCommentCollection comments = GetCubeComments(new List<string> 
						{ "%" }, false, false, minCommentID, maxCommentID);

			// so now we have all the results. next we need to populate the subresults
			foreach (CubeComment comment in comments.OrderByDescending(com => com.Created))
			{
				List<string> emailaddresses = GetCommentTaggedUsers(comment);
				foreach (string emailaddress in emailaddresses)
				{
					// sub results item
					SubscriptionResult sr = CreateCommentSubResult(comment,
							"%formattedcomment%",  // description
							"%createdby% ", // author
							"%shorttext%",  // title
							"", // category
							true,   // published
							emailaddress); // recipient
					result.Add(sr);
				}
			}
		}

		public override SubscriptionResults GetCommentAlertResults(int lastMaxCommentID, int curMaxCommentID)
		{
			DataTable subData = ExecuteProcedure("ap_XL3_GetAllSubscriptions",
				new object[,] { { "nWhoAmI", _userIdentity.UserID } });

			SubscriptionResults result = new SubscriptionResults();

			// loop through all matching subscriptions.
			// find relevant comments and turn into results
			foreach (DataRow row in subData.Rows)
			{
				AlertSubscription sub = PopulateAlertSubscription(row);
				if (sub.SubscriptionType == AlertSubscriptionType.Comments
					&& sub.AlertType == AlertType.Email
					&& sub.IsEnabled)
				{
					PrepareCommentSubscriptions(result, sub, lastMaxCommentID + 1, curMaxCommentID);
				}
			}

			// Tag e-mails are sent for every new comment, apart from subscriptions. A user can
			// therefore get a subscription item and a tag item for the same comment.
			CheckForCommentTags(result, lastMaxCommentID + 1, curMaxCommentID);

			return result;
		}

		private void PrepareRepositorySubscriptions(SubscriptionResults result, 
				AlertSubscription sub, 
				int? minChangeID = null, 
				int? maxChangeID = null,
				string reportid = null,
				List<int> roles = null)
		{
			// Role-based mode needs the subscriber's roles. When the caller gives none, they are
			// resolved from the subscriber's Windows identity, which requires cAltUserName to be
			// set.
			if (SqlRepositoryMode == SqlMode.RoleBased && roles == null)
			{
				RepositoryIdentity ri = new RepositoryIdentity(GetUserIdentity(sub.UserId), null);
				UpdateRoles(ri);
				roles = ri.Roles;
			}
			int fid = GetFolderID(sub.RepositoryPath);
			string subfolders = "Y";
			// don't want to include subfolders if its the whole repository.
			if (fid >= 0)
			{
				subfolders = sub.RepositoryPathIncludeSubFolders ? "Y" : "N";
			}

			// call the core logic to retrieve the list of objects
			DataTable repData;

			if (!string.IsNullOrEmpty(reportid))
			{
				// get the model/report/version combo from the reportid
				DataRow drReportID = ParseReportID(reportid);

				repData = ExecuteProcedureWithRole("ap_XL3_GetReportChanges"
					, new object[,]{
									{"nWhoAmI", sub.UserId},
									{"reportid", drReportID["nReportID"]},
									{"nFolderID", fid },
									{"cSubFolders", subfolders }
								   }
					, null
					, false
					, roles);
			}
			else
			{
				repData = ExecuteProcedureWithRole("ap_XL3_GetRepositoryChanges",
					new object[,] {
							{"nWhoAmI", sub.UserId},
							{"nFolderID", fid },
							{"cSubFolders", subfolders },
							{ "nMinChangeID", minChangeID},
							{ "nMaxChangeID", maxChangeID},
							{ "nHoursBack", null},
							{ "resultlimit", sub.LimitResults ? sub.ResultLimit : (int?) null },
					}, null, false, roles);
			}


			// Get per-user settings - these may override the DB defaults
			string locale = GetUserLocale(sub.UserId);
			string useremail = GetUserEmail(sub.UserId);
			// Model alerts are formatted as sub-results. RSS alerts are not.
			bool inSubResult = sub.AlertType == AlertType.Email;
			// now go through results
			foreach (DataRow row in repData.Rows)
			{
				string action = GetString(row["cAction"]);
				// Only I, U and D actions are considered, each gated by its own flag. Any other
				// action code is dropped.
				if ((action == "I" && sub.RepositoryActions.HasFlag(AlertRepositoryActionTypes.Published))
					|| (action == "U" && sub.RepositoryActions.HasFlag(AlertRepositoryActionTypes.Updated))
					|| (action == "D" && sub.RepositoryActions.HasFlag(AlertRepositoryActionTypes.Deleted)))
				{
					SubscriptionResult sr = new SubscriptionResult();
					sr.Description = FormatAlertResult(sub.ContentTemplate, locale, null, row, inSubResult);
					sr.Author = FormatAlertResult(sub.AuthorTemplate, locale, null, row, inSubResult);
					sr.Link = "https://www.vendor.example/";
					// The When column must be a non-null DateTime, otherwise the cast throws.
					sr.PubDate =  (DateTime) row["When"];
					sr.Title = FormatAlertResult(sub.TitleTemplate, locale, null, row, inSubResult);
					sr.Recipient = useremail;
				
					result.Add(sr);
				}
			}
		}

		private string GetUserLocale(int userID)
		{
			// Throws when the locale is missing, because GetUserField returns null for
			// non-strings.
			return GetUserField(userID, "cADLocale").Trim();
		}
		#endregion
	}
}
