using System;
using System.Xml;

using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.ReportDefinition
{
	/// <summary>
	/// Holds both client calculations and Pareto members and builds the right type from the element
	/// name when reading.
	/// </summary>
	public class ClientCalculatedMemberCollection : SerialisableAbstractObjectCollection<ILinkedCalculation>
	{
		#region Constructor

		public ClientCalculatedMemberCollection(string XmlNodeName) : base(XmlNodeName)
		{
		}

		#region ISerialisableCollection

		/// <summary>
		/// Make a new ILinkedResource item for this collection for a given reader
		/// The reader must be pointing to an item that this collection can make
		/// </summary>
		/// <param name="reader">A reader as defined in ReadXml</param>
		/// <returns>A new client calculation or pareto member</returns>
		protected override ILinkedCalculation New(XmlReader reader)
		{
			switch (reader.LocalName)
			{
				case "clientcalculation":
					return new ClientCalculatedMember();

				case "clientpareto":
					return new ClientParetoMember();

				default:
					throw new NotImplementedException("'" + reader.LocalName +
						"' is not a recognised ILinkedCalculation.");
			}
		}

		#endregion ISerialisableCollection

		#endregion Constructor

		#region Implement IOlapObjectC

		public ILinkedCalculation this[string UniqueName]
			=> OlapObjectCollectionMethods.Get(this, UniqueName);

		#endregion Implement IOlapObjectC

		#region Implement IList<ILinkedCalculation>

		/// <summary>
		/// Dependants are repinned before removal, while the removed calculation's own links can
		/// still be read.
		/// </summary>
		public void Remove(ILinkedCalculation calcToRemove)
		{
			RepinDependantCalculations(calcToRemove);
			base.Remove(calcToRemove);
		}

		#endregion Implement IList<ILinkedCalculation>

		#region Implement IPinCollection

		public void RepinDependantCalculations(ILinkedCalculation calcToRemove)
		{
			// repin this dimension for any other calcs linked to it (Special case of Top/Bottom)
			foreach (ILinkedCalculation calc in this)
				RepinSingleCalculation(calcToRemove, calc, true);
		}

		/// <summary>
		/// A calculation pinned to pinToRemove is moved onto the member pinToRemove itself was
		/// pinned to in the same dimension, or loses that pin if there is none.
		/// </summary>
		public void RepinSingleCalculation(ILinkedCalculation pinToRemove, ILinkedCalculation calcToModify, bool repinFormula)
		{
			if (calcToModify.LinkedMembers != null)
			{
				// process backwards as we may delete any entry
				for (int i = calcToModify.LinkedMembers.Count - 1; i >= 0; i--)
				{
					// The member and dimension lists are matched by index, so a pin only counts
					// when it has a dimension at the same index.
					if (calcToModify.LinkedMembers[i] == pinToRemove.UniqueName &&
							calcToModify.LinkedDimensions.Count > i)
					{
						// look for corresponding dimension pin
						int dimPos = pinToRemove.LinkedDimensions.IndexOf(calcToModify.LinkedDimensions[i]);

						// If there is a corresponding dimension pin, use that as pin for the calculation
						if (dimPos >= 0)
						{
							calcToModify.LinkedMembers[i] = pinToRemove.LinkedMembers[dimPos];
							if (repinFormula && calcToModify is ClientCalculatedMember cl)
								cl.Formula = cl.Formula.Replace(pinToRemove.UniqueName, pinToRemove.LinkedMembers[dimPos]);
						}
						else // otherwise remove the pin entirely
						{
							// Both lists lose the same index so that they stay aligned.
							calcToModify.LinkedMembers.RemoveAt(i);
							calcToModify.LinkedDimensions.RemoveAt(i);
						}
					}
				}
			}
		}

		#endregion Implement IPinCollection
	}
}
