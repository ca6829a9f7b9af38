namespace TalmeVio
{
	using System;
	using System.Globalization;
	using System.Xml;

	/// <summary>
	/// Published Report information
	/// </summary>
	[Serializable]
	public class PublishInfo
	{
		/// <summary>
		/// Name of the report
		/// </summary>
		private string m_Name;

		/// <summary>
		/// Description from the report
		/// </summary>
		private string m_Description;

		/// <summary>
		/// Who published the report
		/// </summary>
		private string m_PublishedBy;

		/// <summary>
		/// When the report was published
		/// </summary>
		private DateTime m_DatePublished;

		/// <summary>
		/// Gets or sets the name
		/// </summary>
		public string Name 
		{ 
			get
			{
				return m_Name;
			}

			set
			{
				m_Name = value;
			}
		}

		/// <summary>
		/// Gets or sets the description
		/// </summary>
		public string Description 
		{
			get
			{
				return m_Description;
			}
			
			set
			{
				m_Description = value;
			}
		}

		/// <summary>
		/// Gets or sets the published by string
		/// </summary>
		public string PublishedBy 
		{
			get
			{
				return m_PublishedBy;
			}

			set
			{
				m_PublishedBy = value;
			}
		}

		/// <summary>
		/// Gets or sets the date the report was published
		/// </summary>
		public DateTime DatePublished 
		{
			get
			{
				return m_DatePublished;
			}

			set
			{
				m_DatePublished = value;
			}
		}

		/// <summary>
		/// Clear all members to their default value
		/// </summary>
		public void Clear()
		{
			Name = null;
			Description = null;
			PublishedBy = null;
			// new DateTime() is DateTime.MinValue.
			DatePublished = new DateTime();
		}

		/// <summary>
		/// This method allows an override to implement additional xml read.
		/// </summary>
		/// <param name="reader">The xml reader.</param>
		public virtual void ReadAdditionalXML(XmlReader reader)
		{
			// Skip Element
			reader.Skip();
		}

		/// <summary>
		/// Reads the publish info serialization XML
		/// </summary>
		/// <param name="reader">XmlReader to read from</param>
		public void ReadXml(XmlReader reader)
		{
			// The reader must be on the publishinfo element; anything else throws.
			if (reader.LocalName != "publishinfo")
			{
				throw new Exception("Unexpected Node");
			}

			if (reader.IsEmptyElement)
			{
				// An empty element is consumed and the current values are kept. ReadXml never
				// clears fields, so absent elements leave earlier values in place.
				reader.Read();
				return;
			}

			reader.Read();
			do
			{
				switch (reader.LocalName)
				{
					// The end tag has the same local name. Reading past it leaves the reader after
					// this element.
					case "publishinfo":
						reader.Read();
						return;

					case "name":
						// ReadElementContentAsString moves past the element, and that is what
						// advances the loop. Every case must move the reader or the loop never
						// ends.
						Name = reader.ReadElementContentAsString();
						break;

					case "desc":
						Description = reader.ReadElementContentAsString();
						break;

					case "publishedby":
						PublishedBy = reader.ReadElementContentAsString();
						break;

					case "datepublished":
                        String date = reader.ReadElementContentAsString();
                        DateTime dateResult;
                        // The invariant form is tried first, then the same pattern with the
                        // current culture's separators, then the round-trip form that WriteXml
                        // writes. A value none of them parse leaves DatePublished unchanged.
                        if (DateTime.TryParseExact(date, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out dateResult))
                        {
                            DatePublished = dateResult;
                        }
                        else if (DateTime.TryParseExact(date, "yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture, DateTimeStyles.None, out dateResult))
                        {
                            DatePublished = dateResult;
                        }
                        else
                        {
                            try
                            {
                                DatePublished = XmlConvert.ToDateTime(date, XmlDateTimeSerializationMode.RoundtripKind);
                            }
                            catch
                            {
                                // ignore
                            }
                        }
						break;

					default:
						// Unknown nodes are handed to ReadAdditionalXML.
						// There maybe things we want to add to this in the future in which case we dont
						// want a load error to occur simply because an old client doesnt know what an
						// element type is
						ReadAdditionalXML(reader);
						break;
				}
			}
			while (true);
		}

		/// <summary>
		/// XML serialization of the Publish Information
		/// </summary>
		/// <param name="writer">XmlWriter to write the publish information to</param>
		public void WriteXml(XmlWriter writer)
		{
			// Write the elements
			writer.WriteStartElement("publishinfo");
			// A null value still writes an element, so after a round trip it reads back as an
			// empty string.
			writer.WriteElementString("name", this.Name);
			writer.WriteElementString("desc", this.Description);
			writer.WriteElementString("publishedby", this.PublishedBy);
			// RoundtripKind keeps the DateTimeKind, and the last branch of ReadXml parses this
			// form.
			writer.WriteElementString("datepublished", XmlConvert.ToString(this.DatePublished, XmlDateTimeSerializationMode.RoundtripKind));
			writer.WriteEndElement();
		}
	}
}
