using System.Linq;
using System.Collections.Generic;
using TalmeVio.Data;
using System;

namespace TalmeVio.Excel.UserInterface
{
	/// <summary>
	/// OLAP autocompletesource class to support locale and foreign language data sources on the server
	/// </summary>
	public abstract class OlapAutoCompleteSource : System.Windows.Forms.AutoCompleteStringCollection
	{
		/// <summary>
		/// Gets the backwards lookup items.
		/// </summary>
		/// <param name="dataEngine">The data engine.</param>
		/// <param name="connection">The connection.</param>
		/// <returns></returns>
		protected abstract IEnumerable<KeyValuePair<string, string>> GetBackwardsLookupItems (
			DataEngine dataEngine, Connection connection);

		/// <summary>
		/// Gets the backwards lookup dictionary.
		/// </summary>
		/// <value>The backwards lookup dictionary.</value>
		protected Dictionary<string, string> BackwardsLookupDictionary { get; private set; }

		/// <summary>
		/// Try to get the unique name corresponding to a caption from the cache.
		/// Will fail for stale values. Known to have issues with duplicate members.
		/// </summary>
		/// <param name="caption"></param>
		/// <param name="uniqueName"></param>
		/// <returns></returns>
		public bool TryGetUniqueNameForCaption (string caption, out string uniqueName)
		{
			// BackwardsLookupDictionary is null until Initialise has run. Lookup uses the same
			// culture-aware, case-insensitive comparer. A caption that was a duplicate only
			// matches in its resolved "caption (uniqueName)" form.
			return BackwardsLookupDictionary.TryGetValue(caption, out uniqueName);
		}
		
		/// <summary>
		/// Initialises the specified data engine.
		/// </summary>
		/// <param name="dataEngine">The data engine.</param>
		/// <param name="connection">The connection.</param>
		protected void Initialise (DataEngine dataEngine, Connection connection) {
			// Keys compare case-insensitively under the current culture, so "Sales" and "SALES"
			// count as the same caption, both when spotting duplicates and in
			// TryGetUniqueNameForCaption.
			BackwardsLookupDictionary = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
			Dictionary<string, List<KeyValuePair<string, string>>> foundDuplicates
				= new Dictionary<string, List<KeyValuePair<string, string>>>(StringComparer.CurrentCultureIgnoreCase);
			foreach (var pair in GetBackwardsLookupItems(dataEngine, connection)) {
				if (pair.Key == null) {
					continue; //We may get this for the All member
				}
				string dupeValue;
				if (BackwardsLookupDictionary.TryGetValue(pair.Key, out dupeValue)) {
					//Handle any duplicates in a second pass, as the duplicate behaviour needs to alter existing keys
					List<KeyValuePair<string, string>> dupeList;
					if (!foundDuplicates.TryGetValue(pair.Key, out dupeList)) {
						// The list is created the first time a caption repeats and is seeded with
						// the value already stored. After that it holds every item sharing the
						// caption, so three "Total" members give a list of three.
						foundDuplicates[pair.Key] = dupeList = new List<KeyValuePair<string, string>>();
						//Take the existing item out of the master list
						dupeList.Add(new KeyValuePair<string, string>(pair.Key, dupeValue));
					}
					dupeList.Add(pair);
				} else {
					BackwardsLookupDictionary[pair.Key] = pair.Value;
				}
			}
			foreach (var duplicatePair in foundDuplicates) {
				// The bare caption is removed so it no longer resolves to whichever duplicate came
				// first. Each duplicate is then re-added under its resolved caption, e.g. "Total
				// ([Acct].[Total])".
				BackwardsLookupDictionary.Remove(duplicatePair.Key);
				//Add back the dupes with modified names
				foreach (var oneDupe in duplicatePair.Value) {
					// Indexer assignment means a resolved caption that still collides overwrites
					// the earlier entry instead of throwing.
					BackwardsLookupDictionary[ResolveDuplicateCaption(dataEngine, connection, oneDupe.Key, oneDupe.Value)]
						= oneDupe.Value;
				}
			}
			// The visible list is rebuilt only after duplicates are resolved, so it never offers a
			// bare caption that has no single unique name.
			UpdateItems();
		}

		/// <summary>
		/// Resolves the duplicate caption.
		/// </summary>
		/// <param name="dataEngine">The data engine.</param>
		/// <param name="connection">The connection.</param>
		/// <param name="caption">The caption.</param>
		/// <param name="uniqueName">The unique name.</param>
		/// <returns></returns>
		protected virtual string ResolveDuplicateCaption (DataEngine dataEngine, Connection connection,
			string caption, string uniqueName) {
			//We need to ensure completing on value does not show both, so add the unique name in brackets after caption
			return caption + " (" + uniqueName + ")";
		}

		/// <summary>
		/// Updates the items.
		/// </summary>
		protected void UpdateItems () {
			// IsPairActive filters only the completion list. Inactive pairs stay in the dictionary
			// and still resolve through TryGetUniqueNameForCaption.
			Clear();
			//Only keep active items in the list
			AddRange(BackwardsLookupDictionary.Where(IsPairActive)
				.Select(pair => pair.Key).ToArray()
			);
		}

		/// <summary>
		/// Determines whether [is pair active] [the specified backwards lookup pair].
		/// </summary>
		/// <param name="backwardsLookupPair">The backwards lookup pair.</param>
		/// <returns>
		///   <c>true</c> if [is pair active] [the specified backwards lookup pair]; otherwise, <c>false</c>.
		/// </returns>
		protected virtual bool IsPairActive (KeyValuePair<string, string> backwardsLookupPair) {
			// By default every pair is offered for completion.
			return true;
		}
	}
}
