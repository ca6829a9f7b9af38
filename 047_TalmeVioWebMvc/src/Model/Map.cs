/*
 * Extends the shared Map model with the z-order, bounds and rendered flag used by floating web
 * objects. It also declares the web-side interfaces that marker creators and info windows
 * implement. MapCollection makes deserialisation produce this web Map type.
 */
using System.Collections.Generic;
using TalmeVio.Model;
using System.Drawing;
using TalmeVio.ViewModel;
using TalmeVio.Controller;
using TalmeVio.View;
using TalmeVio.Data;
using System.Xml.Serialization;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Web.Mvc.Model
{
	public class Map : TalmeVio.Model.Map, IFloatingWebObject
	{
		public int ZIndex
		{
			get;
			set;
		}

		public RectangleF BoundingRectangle
		{
			get;
			set;
		}

		public bool EverRendered
		{
			get;
			set;
		}

		/// <summary>
		/// Hands extensions the current HTTP context and culture when they create markers or render
		/// an info window.
		/// </summary>
		public interface IMapExtensionContext
		{
			System.Web.HttpContext Context { get; }
			System.Globalization.CultureInfo CurrentCulture { get; }
		}

		public interface IWebMarkerCreator : TalmeVio.Model.Map.IMarkerCreator, ISerialisableObject
		{
			void CreateMarker(IMapExtensionContext context, TalmeVio.Model.Map.MemberMarker member, IList<IList<string>> RowTuples, IList<double?> Values);
		}

		public interface IWebInfoWindow : IInfoWindow
		{
			object RenderWindow(IMapExtensionContext context, DataEngine de, Connection conn);
		}
	}

	public class MapCollection : TalmeVio.Model.MapCollection
	{
		protected override TalmeVio.Model.Map New(System.Xml.XmlReader reader)
		{
			// The reader is not inspected, so every map element becomes this type.
			return new TalmeVio.Web.Mvc.Model.Map();
		}
	}
}
