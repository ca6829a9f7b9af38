using System;
using System.Globalization;
using System.Text;
using System.Collections.Generic;

namespace TalmeVio.Data.AnalysisServices.LocalCubes
{
    public class SapHanaDataAccessor : OdboDataAccessor
    {
        public SapHanaDataAccessor(CultureInfo currentCulture) :  base(currentCulture)
        {
        }

        protected override BrateVia.DataAccessor CreateAccessor()
        {
            return new BrateVia.SapHanaDataAccessor(_ident, m_Sessions, CreateMetadataDictionary, this.Aliases, ReRegisterMdxObjects);
        }

        protected override void AddStandardConnectionProperties(Connection Conn, StringBuilder sb)
        {
            // The base properties are added first, and these provider-specific ones are added
            // after them.
            base.AddStandardConnectionProperties(Conn, sb);

            TryAddPropToConnectionString(Conn, sb, "Provider" , "SAPNewDBMDXProvider");
            TryAddPropToConnectionString(Conn, sb, "Location", "");
            TryAddPropToConnectionString(Conn, sb, "Integrated Security", "");
            TryAddPropToConnectionString(Conn, sb, "Persist Security Info", "True");
            TryAddPropToConnectionString(Conn, sb, "Impersonation Level", "Anonymous");
            TryAddPropToConnectionString(Conn, sb, "Mode", "Read");
            TryAddPropToConnectionString(Conn, sb, "Protection Level", "None");
            // The provider is given the two-letter language of the current culture in upper case,
            // so "en-GB" becomes "EN".
            TryAddPropToConnectionString(Conn, sb, "SFC_LANGUAGE", CurrentCulture.TwoLetterISOLanguageName.ToUpper());
        }

        public override string GetMemberUniqueNameFromCaptionOrKey(Connection Conn, string Hierarchy, string CaptionOrKey)
        {
            bool CacheUpdated; //Not actually needed but there to keep the indenting down and others happy

            // The cache is checked first; a hit returns at once without checking whether the text
            // is a unique name or querying the server.
            if (TryGetMemberUniqueNameFromCaptionOrKeyFromCache(Conn, Hierarchy, CaptionOrKey, out string UniqueName, out CacheUpdated))
                return UniqueName;

            //And now we have to do the search..
            //Check to see if it is a real memberUname - and just return it if so
            if (IsMemberUniqueName(CaptionOrKey))
                return CaptionOrKey;

            //Try and use the (faster) MDSchema_Members Rowset to get the stuff to find it
            try
            {
                // Errors from the rowset lookup are swallowed on purpose so that the manual search
                // below still runs; an empty result also falls through to it.
                UniqueName = base.GetMemberUniqueNameFromCaptionOrKey(Conn, Hierarchy, CaptionOrKey);
                if (!string.IsNullOrEmpty(UniqueName))
                {
                    TryCacheMemberUniqueNameFromCaptionOrKey(Conn, Hierarchy, CaptionOrKey, UniqueName);
                    return UniqueName;
                }
            }
            catch
            { } // Dont worry it will fall over because SAP have implemented it slightly differently

            //Otherwise get the Members manually and find the member that with the Caption
            UniqueName = this.SearchForMemberUniqueNameFromCaptionOrKey(Conn, Hierarchy, CaptionOrKey);
            if (UniqueName != null)
            {
                TryCacheMemberUniqueNameFromCaptionOrKey(Conn, Hierarchy, CaptionOrKey, UniqueName);
                return UniqueName;
            }

            // Null means none of the cache, the rowset or the manual search found a match, and
            // nothing is cached for it.
            return null;
        }

        protected override void FixMetadata( Connection Conn, Guid Schema, List<Dictionary<string, string>> Rowset )
        {
            // Only the Levels rowset is patched, and it is patched before the base class runs so
            // the base already sees the filled-in column.
            if (Schema == Access.Schemas.Levels)
            {
                FixLevelsRowset(Conn, Rowset);
            }

            base.FixMetadata(Conn, Schema, Rowset);
        }

        private void FixLevelsRowset(Connection Conn, List<Dictionary<string, string>> Rowset)
        {
            foreach (Dictionary<string, string> row in Rowset)
            {
                //  The levels.rowset for SAP (impl suspect) doesn't contain this restriction
                // This may not be the only restriction it doesn't include - but it is the only one
                //  that we have come across in our testing
                if (!row.ContainsKey("LEVEL_ORIGIN"))
                {
                    // Rows that lack LEVEL_ORIGIN get it filled with "1" so later metadata
                    // handling always finds the key; rows that already have it are left untouched.
                    row["LEVEL_ORIGIN"] = 1.ToString(CultureInfo.InvariantCulture);
                }
            }
        }
    }
}
