using System;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
	/// <summary>
	/// Also used by Padding and Margin
	/// </summary>
	public abstract class BoxModelElement:SerialisableObject
	{
		/// <summary>
		/// The element name that is written and expected on read, either "padding" or "margin".
		/// </summary>
		private string _xmlname;

		// Serialiation Only
		protected BoxModelElement(string xmlname)
		{
			_xmlname = xmlname;
		}

		protected BoxModelElement(string xmlname, int top, int right, int bottom, int left)
		{
			_xmlname = xmlname;

			Top = top;
			Right = right;
			Bottom = bottom;
			Left = left;
		}

		public int Top { get; set; }
		public int Bottom { get; set; }
		public int Left { get; set; }
		public int Right { get; set; }
        
		/// <summary>
		/// Gets the combined width of the left and right sides, in pixels.
		/// </summary>
		public int Width
		{
			get{return Left + Right;}
		}

		/// <summary>
		/// Gets the combined width of the top and bottom sides, in pixels.
		/// </summary>
		public int Height
		{
			get{return Top + Bottom;}
		}

        /// <summary>
        /// Returns true if the top, left, bottom and right sided are the same.
        /// </summary>
        public bool AllSame
        {
            // True only when all four sides are equal.
            get { return Top == Bottom && Top == Left && Top == Right; }
        }

		/// <summary>
		/// Saves the four sides to XML
		/// </summary>
		/// <param name="writer">XmlWriter to save the sides to, as a new element.</param>
		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement(_xmlname);
			writer.WriteAttributeString("t", Top.ToString());
			writer.WriteAttributeString("r", Right.ToString());
			writer.WriteAttributeString("b", Bottom.ToString());
			writer.WriteAttributeString("l", Left.ToString());
			writer.WriteEndElement();
		}
		
		/// <summary>
		/// Expects the reader on this element's start tag. On return, the reader has moved past the
		/// element.
		/// </summary>
		public override void ReadXml(XmlReader reader)
		{
			
			if (reader.LocalName != _xmlname)
				throw new Exception("Unexpected Node");
            bool IsEmptyElement = reader.IsEmptyElement;
			// Unknown attributes are ignored. Missing ones keep their current values. A
			// non-numeric value makes Convert.ToInt32 throw.
			while (reader.MoveToNextAttribute() == true)
			{
				switch (reader.Name)
				{
					case "t":
						Top = Convert.ToInt32(reader.Value);
						break;
					case "r":
						Right = Convert.ToInt32(reader.Value);
						break;
					case "b":
						Bottom = Convert.ToInt32(reader.Value);
						break;
					case "l":
						Left = Convert.ToInt32(reader.Value);
						break;
				}
			}
            // This check must use the flag saved before the attribute loop, because moving to the
            // attributes changes what the reader reports.
            if(IsEmptyElement == true)
            {
                reader.Read();
                return;
            }
			reader.Read(); 

			// If child content follows the start tag, the whole node is skipped. Otherwise the end
			// tag is consumed.
			if (reader.LocalName != _xmlname)
			{
				reader.Skip();
				return;
			}

			reader.Read();
		}
	}
}
