// Stand-in for the Qlik Sense .NET SDK client API (Qlik.Sense.Client), which no registry serves: the pivot table
// visualisation's properties and layout, and client-side id generation.
using System;
using System.Collections.Generic;
using System.Linq;
using Qlik.Engine;

namespace Qlik.Sense.Client
{
	public static class ClientExtension
	{
		private static readonly Random Random = new Random();

		/// <summary>A new client-side id for a dimension or measure definition.</summary>
		public static string GetCid()
		{
			const string chars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
			lock (Random) return new string(Enumerable.Range(0, 7).Select(_ => chars[Random.Next(chars.Length)]).ToArray());
		}
	}
}

namespace Qlik.Sense.Client.Visualizations
{
	public class PivotTableHyperCubeDef : HyperCubeDef { }

	public class PivottableProperties : GenericObjectProperties
	{
		public string Visualization { get; set; }
		public bool ShowTitles { get; set; }
		public PivotTableHyperCubeDef HyperCubeDef { get; set; }
	}

	public class PivottableLayout
	{
		public HyperCube HyperCube { get; set; }
	}

	public interface IPivottable
	{
		PivottableLayout Layout { get; }
		/// <summary>While held, changes to the object are made as one batch before it lays out again.</summary>
		IDisposable SuspendedLayout { get; }
		PivottableProperties GetProperties();
		IEnumerable<NxPivotPage> GetHyperCubePivotData(string path, IEnumerable<NxPage> pages);
		void ClearSelections();
	}
}
