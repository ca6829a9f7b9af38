using System.Collections.Generic;
using Newtonsoft.Json;
using TalmeVio.Model;

namespace TalmeVio.Web.Mvc.Model
{
    /// <summary>
    /// Information about the actions triggered by a user interaction.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class ActionInfo
    {
        /// <summary>
        /// Server event to raise.
        /// </summary>
        [JsonProperty]
        public string ServerEvent { get; set; }

        /// <summary>
        /// Link info of a clicked XL3 link.
        /// </summary>
        public XL3LinkInfo XL3LinkClickInfo { get; internal set; }

        /// <summary>
        /// Link info of a clicked grid.
        /// </summary>
        public GridLinkInfo GridClickInfo { get; internal set; }

        /// <summary>
        /// Link info of a clicked map layer.
        /// </summary>
        public MapLinkInfo MapLayerClickInfo { get; internal set; }

        /// <summary>
        /// Link info of a clicked small multiple.
        /// </summary>
        public SmallMultipleLinkInfo SmallMultipleClickInfo { get; internal set; }

        /// <summary>
        /// Link info of a clicked treemap.
        /// </summary>
        public TreemapLinkInfo TreemapClickInfo { get; internal set; }

        /// <summary>
        /// General link info.
        /// </summary>
        public LinkInformation LinkInfo { get; set; }

        /// <summary>
        /// The order sets priority for LinkTo: the XL3 link first, the general LinkInfo last. Null
        /// entries are yielded too.
        /// </summary>
        private IEnumerable<LinkInformation> LinkInfos
        {
            get
            {
                yield return XL3LinkClickInfo;
                yield return GridClickInfo;
                yield return MapLayerClickInfo;
                yield return SmallMultipleClickInfo;
                yield return TreemapClickInfo;
                yield return LinkInfo;
            }
        }

        /// <summary>
        /// Resets all action information.
        /// </summary>
        public void Clear()
        {
            // Resets every member, including the JSON-serialised ServerEvent, Writes and
            // ClientActions, so the next interaction starts empty.
            ServerEvent = null;
            XL3LinkClickInfo = null;
            GridClickInfo = null;
            MapLayerClickInfo = null;
            SmallMultipleClickInfo = null;
            TreemapClickInfo = null;
            LinkInfo = null;
            Writes = null;
            // The list is cleared in place, not replaced, because its setter is private.
            ClientActions.Clear();
        }

        /// <summary>
        /// The first link target found in the link infos, or null.
        /// </summary>
        public TalmeVio.Model.Range LinkTo
        {
            get
            {
                foreach (LinkInformation info in LinkInfos)
                {
                    // Entries that are null or have no target are skipped. With no target found
                    // the result is null.
                    if (info != null && info.LinkTo != null)
                        return info.LinkTo;
                }
                return null;
            }
        }

        /// <summary>
        /// Writeback transactions to perform.
        /// </summary>
        [JsonProperty]
        public List<WritebackTransaction> Writes { get; set; }

        /// <summary>
        /// Actions to run on the client.
        /// </summary>
        [JsonProperty]
        public List<object> ClientActions { get; private set; } = new List<object>();

        /// <summary>
        /// Base link information.
        /// </summary>
        public class LinkInformation
        {
            /// <summary>
            /// Initialises a new instance of the <see cref="LinkInformation"/> class.
            /// </summary>
            public LinkInformation(TalmeVio.Model.Range linkTo)
            {
                LinkTo = linkTo;
            }

            /// <summary>
            /// Target of the link.
            /// </summary>
            public TalmeVio.Model.Range LinkTo { get; private set; }
        }

        /// <summary>
        /// Link information of an XL3 link.
        /// </summary>
        public class XL3LinkInfo : LinkInformation
        {
            /// <summary>
            /// Location of the link.
            /// </summary>
            public TalmeVio.Model.Range LinkLocation { get; private set; }

            /// <summary>
            /// The link.
            /// </summary>
            public TalmeVio.Model.SpreadsheetFunctions.Link Link { get; private set; }

            /// <summary>
            /// True if the link was activated on the server.
            /// </summary>
            public bool ActivatedOnServer { get; set; }

            internal XL3LinkInfo(TalmeVio.Model.Range linkLocation, TalmeVio.Model.Range linkTo, TalmeVio.Model.SpreadsheetFunctions.Link link)
                : base(linkTo)
            {
                LinkLocation = linkLocation;
                Link = link;
                // A new link always starts as not activated on the server.
                ActivatedOnServer = false;
            }
        }

        /// <summary>
        /// Link information of a grid.
        /// </summary>
        public class GridLinkInfo : LinkInformation
        {
            internal GridLinkInfo(TalmeVio.Model.Range linkTo)
                : base(linkTo)
            {
            }
        }

        /// <summary>
        /// Link information of a map layer.
        /// </summary>
        public class MapLinkInfo : LinkInformation
        {
            internal MapLinkInfo(TalmeVio.Model.Range linkTo)
                : base(linkTo)
            {
            }
        }

        /// <summary>
        /// Link information of a small multiple.
        /// </summary>
        public class SmallMultipleLinkInfo : LinkInformation
        {
            internal SmallMultipleLinkInfo(TalmeVio.Model.Range linkTo)
                : base(linkTo)
            {
                // A range target means no legend entry is highlighted (-1).
                LegendToHighlight = -1;
            }

            internal SmallMultipleLinkInfo(int legendToHighlight)
                : base(null)
            {
                // This constructor has no link target, so LinkTo is null and the highlight index
                // carries the action.
                LegendToHighlight = legendToHighlight;
            }

            /// <summary>
            /// Index of the legend entry to highlight, -1 for none.
            /// </summary>
            public int LegendToHighlight { get; private set; }
        }

        /// <summary>
        /// Link information of a treemap.
        /// </summary>
        public class TreemapLinkInfo : LinkInformation
        {
            internal TreemapLinkInfo(TalmeVio.Model.Range linkTo)
                : base(linkTo)
            {
            }
        }
    }
}
