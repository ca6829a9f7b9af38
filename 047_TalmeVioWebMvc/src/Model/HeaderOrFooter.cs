/*
 * Models the picture settings for the six page header and footer slots and serialises each one as
 * a "headerfooter" element inside a "headerfooters" collection. Numeric attributes are written and
 * parsed with the invariant culture, so a file reads the same on any locale. The position is
 * stored as a two-letter code, and the image goes in as the text of a child "img" element. The
 * collection indexer finds a slot by its position.
 */
using TalmeVio.Model;
using TalmeVio.Xml.Serialization;
using System.Linq;
using System.Xml.Serialization;
using System;
using System.Xml;
using System.Globalization;

namespace TalmeVio.Web.Mvc.Model
{
	public class HeadersAndFooterCollection : SerialisableObjectCollection<HeaderOrFooter>
	{
		public HeadersAndFooterCollection()
			: base( "headerfooters" )
		{

		}

		/// <summary>
		/// Returns the first entry with that position, or null when there is none; if several
		/// entries share a position, the earliest one wins.
		/// </summary>
		public HeaderOrFooter this[ HeaderOrFooter.Positions pos ]
		{
			get
			{
				return this.FirstOrDefault( hf => hf.Position == pos );
			}
		}
	};

	public class HeaderOrFooter : SerialisableObject
	{
		/// <summary>
		/// Serialisation uses the letter codes from StringFromPosition, not the underlying
		/// integers, so reordering these members does not change the XML.
		/// </summary>
		public enum Positions
		{
			LeftHeader,
			CenterHeader,
			RightHeader,

			LeftFooter,
			CenterFooter,
			RightFooter,

		}
		public Positions Position { get; set; }

		public string Image { get; set; }
		public float Brightness { get; set; }
		public ColorTypes ColorType { get; set; }
		public float Contrast { get; set; }

		public float CropLeft { get; set; }
		public float CropRight { get; set; }
		public float CropTop { get; set; }
		public float CropBottom { get; set; }
		public float Height { get; set; }
		public float Width { get; set; }
		public bool LockAspectRatio { get; set; }


		public override void WriteXml( XmlWriter writer )
		{
			writer.WriteStartElement( "headerfooter" );

			writer.WriteAttributeString( "pos", StringFromPosition( Position ) );

			writer.WriteAttributeString( "brightness", Brightness.ToString( CultureInfo.InvariantCulture ) );
			// The colour type is stored as its integer value, and ReadXml casts the parsed integer
			// straight back to ColorTypes.
			writer.WriteAttributeString( "colourtype", ( ( int )ColorType ).ToString( CultureInfo.InvariantCulture ) );
			writer.WriteAttributeString( "contrast", Contrast.ToString( CultureInfo.InvariantCulture ) );
			writer.WriteAttributeString( "cropleft", CropLeft.ToString( CultureInfo.InvariantCulture ) );
			writer.WriteAttributeString( "cropright", CropRight.ToString( CultureInfo.InvariantCulture ) );
			writer.WriteAttributeString( "croptop", CropTop.ToString( CultureInfo.InvariantCulture ) );
			writer.WriteAttributeString( "cropbottom", CropBottom.ToString( CultureInfo.InvariantCulture ) );
			writer.WriteAttributeString( "height", Height.ToString( CultureInfo.InvariantCulture ) );
			writer.WriteAttributeString( "width", Width.ToString( CultureInfo.InvariantCulture ) );
			writer.WriteAttributeString( "lockaspectratio", BoolToString( LockAspectRatio ) );

			writer.WriteElementString( "img", Image );

			writer.WriteEndElement();
		}


		public override void ReadXml( XmlReader reader )
		{
			if ( reader.LocalName != "headerfooter" )
				throw new Exception( "Unexpected Node" );

			// This is captured before the attribute loop, because MoveToNextAttribute leaves the
			// reader on an attribute node.
			var empty = reader.IsEmptyElement;

			while ( reader.MoveToNextAttribute() )
			{
				switch ( reader.Name )
				{
					case "pos":
						Position = PositionFromString( reader.Value );
						break;
					case "brightness":
						// float.Parse throws on a malformed value, so one bad attribute stops the
						// whole read. Attributes that are absent keep their current values.
						Brightness = float.Parse( reader.Value, CultureInfo.InvariantCulture );
						break;
					case "colourtype":
						ColorType = ( ColorTypes )int.Parse( reader.Value, CultureInfo.InvariantCulture );
						break;
					case "contrast":
						Contrast = float.Parse( reader.Value, CultureInfo.InvariantCulture );
						break;
					case "cropleft":
						CropLeft = float.Parse( reader.Value, CultureInfo.InvariantCulture );
						break;
					case "cropright":
						CropRight = float.Parse( reader.Value, CultureInfo.InvariantCulture );
						break;
					case "croptop":
						CropTop = float.Parse( reader.Value, CultureInfo.InvariantCulture );
						break;
					case "cropbottom":
						CropBottom = float.Parse( reader.Value, CultureInfo.InvariantCulture );
						break;
					case "height":
						Height = float.Parse( reader.Value, CultureInfo.InvariantCulture );
						break;
					case "width":
						Width = float.Parse( reader.Value, CultureInfo.InvariantCulture );
						break;
					case "lockaspectratio":
						LockAspectRatio = IsTrue( reader.Value );
						break;
				}
			}

			if ( empty )
			{
				reader.Read();
				return;
			}

			// Moves from the attribute to the first child node, then loops until the closing
			// headerfooter tag is reached.
			reader.Read();

			while ( true )
			{
				switch ( reader.LocalName )
				{
					case "headerfooter":
						reader.Read();
						return;
					case "img":
						// ReadElementContentAsString consumes the whole img element, end tag
						// included, so the loop goes on from the next node with no extra Read.
						Image = reader.ReadElementContentAsString();
						break;
					default:
						// Whitespace and unknown elements are passed over here.
						reader.Skip();
						break;
				}
			}

		}

		/// <summary>
		/// Maps a two-letter code back to a position; for example, "CF" gives CenterFooter. Any
		/// other text, including lower case such as "cf", throws ArgumentException.
		/// </summary>
		private static Positions PositionFromString( string s )
		{
			switch ( s )
			{
				case "LH":
					return Positions.LeftHeader;
				case "CH":
					return Positions.CenterHeader;
				case "RH":
					return Positions.RightHeader;
				case "LF":
					return Positions.LeftFooter;
				case "CF":
					return Positions.CenterFooter;
				case "RF":
					return Positions.RightFooter;
				default:
					throw new ArgumentException();
			}
		}

		/// <summary>
		/// This is the inverse of PositionFromString. The default branch is reached only by an
		/// integer cast to Positions that lies outside the six members.
		/// </summary>
		private static string StringFromPosition( Positions p )
		{
			switch ( p )
			{
				case Positions.LeftHeader:
					return "LH";
				case Positions.CenterHeader:
					return "CH";
				case Positions.RightHeader:
					return "RH";
				case Positions.LeftFooter:
					return "LF";
				case Positions.CenterFooter:
					return "CF";
				case Positions.RightFooter:
					return "RF";
				default:
					throw new ArgumentException();
			}
		}

	}

}
