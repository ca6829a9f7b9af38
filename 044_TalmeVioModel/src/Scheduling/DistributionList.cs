/*
 * Describes a distribution list whose recipients come either from referenced distribution groups
 * or from a database connection and populate query, plus a set of repository members. Groups are
 * stored in XML by Guid only, so loading has two phases. ReadXml collects the Guids into
 * GroupGuids, and SetupGroups must then be called with the full group collection to turn them into
 * group objects. Until that happens, WriteXml writes the pending Guids, so a save before
 * resolution keeps the references.
 */
namespace TalmeVio.Model.Scheduling
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel.DataAnnotations;
	using System.Linq;
	using System.Xml;
	using TalmeVio.Collections;
	using TalmeVio.Xml.Serialization;

	public class DistributionList : SerialisableObject, IGuidObject
	{
		#region IGuidObject Members
		public DistributionList()
		{
			this.Guid = System.Guid.NewGuid();
			this.Groups = new DistributionGroupCollection();
			this.RepositoryMembers = new RepositoryMemberCollection();
			// Null means Groups is authoritative; a non-null list holds Guids read from XML that
			// still await SetupGroups.
			GroupGuids = null;
		}

		public Guid Guid { get; set; }

		/// <summary>
		/// Gets or sets the name
		/// </summary>
		public string Name { get; set; }

		public DistributionGroupCollection Groups { get; private set; }

		public RepositoryMemberCollection RepositoryMembers { get; private set; }

		public string DatabaseConnection { get; set; }

		public string PopulateQuery { get; set; }

		public bool UsesDatabaseQuery
		{
			// Both values must be non-empty. For example, a connection with an empty query still
			// counts as group-based, so its groups are written and resolved.
			get { return !String.IsNullOrEmpty(DatabaseConnection) && !String.IsNullOrEmpty(PopulateQuery); }
		}

		private List<Guid> GroupGuids { get; set; }

		public void SetupGroups(DistributionGroupCollection allGroups)
		{
			// Does nothing for database-driven lists or when no Guids are pending, so repeat calls
			// are harmless. Guids with no match in allGroups are dropped: three Guids, one naming
			// a deleted group, leave two groups.
			if (GroupGuids != null && !UsesDatabaseQuery)
			{
				Groups.Clear();
				foreach (Guid guid in GroupGuids)
				{
					DistributionGroup group = allGroups[guid];
					if (group != null)
					{
						Groups.Add(group);
					}
				}
				GroupGuids = null;
			}
		}
		#endregion

		public override string ToString()
		{
			return this.Name;
		}

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("distributionlist");
			writer.WriteAttributeString("guid", this.Guid.ToString());
			writer.WriteAttributeString("name", this.Name);
			if (!UsesDatabaseQuery)
			{
				writer.WriteStartElement("distributiongroups");
				if (GroupGuids != null)
				{
					foreach (Guid guid in GroupGuids)
					{
						writer.WriteStartElement("distributiongroup");
						writer.WriteAttributeString("guid", guid.ToString());
						writer.WriteEndElement();
					}
				}
				else
				{
					foreach (DistributionGroup group in this.Groups)
					{
						writer.WriteStartElement("distributiongroup");
						writer.WriteAttributeString("guid", group.Guid.ToString());
						writer.WriteEndElement();
					}
				}
				writer.WriteEndElement();
			}
			if (!String.IsNullOrEmpty(DatabaseConnection))
			{
				writer.WriteElementString("dbConnection", DatabaseConnection);
			}
			if (!String.IsNullOrEmpty(PopulateQuery))
			{
				writer.WriteElementString("populateQuery", PopulateQuery);
			}
			this.RepositoryMembers.WriteXml(writer);
			writer.WriteEndElement();
		}

		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "distributionlist")
			{
				throw new Exception("Unexpected Node");
			}
			// Set before the empty-element return, so even an empty element yields an empty
			// pending list, and a later SetupGroups then clears Groups.
			GroupGuids = new List<Guid>();
			bool isEngineElement = reader.IsEmptyElement;
			while (reader.MoveToNextAttribute())
			{
				switch (reader.Name)
				{
					case "guid":
						this.Guid = new System.Guid(reader.Value);
						break;
					case "name":
						this.Name = reader.Value;
						break;
				}
			}
			if (isEngineElement == true)
			{
				reader.Read();
				return;
			}
			reader.Read();
			while (true)
			{
				switch (reader.LocalName)
				{
					case "distributionlist":
						// EndElement - don't read
						reader.Read();
						return;
					case "distributiongroups":
						// Steps into the wrapper so its distributiongroup children are handled by
						// this same loop. The wrapper's end tag shares its name and is stepped
						// over the same way.
						reader.Read();
						break;
					case "repomembers":
						this.RepositoryMembers.ReadXml(reader);
						break;
					case "distributiongroup":
						// new Guid throws if the guid attribute is missing or malformed. The
						// single Read that follows suits the empty elements that WriteXml
						// produces.
						GroupGuids.Add(new Guid(reader.GetAttribute("guid")));
						reader.Read();
						break;
					case "dbConnection":
						DatabaseConnection = reader.ReadElementContentAsString();
						break;
					case "populateQuery":
						PopulateQuery = reader.ReadElementContentAsString();
						break;
					default:
						reader.Skip();
						break;
				}
			}
		}
	}
}
