namespace TalmeVio.Web.Site.UserControl
{
    /// <summary>
    /// Describes one page tab for RenderTabs. The fields are public and mutable, and no constructor
    /// validates them.
    /// </summary>
    public class Tab
    {
        #region Fields and Properties
        /// <summary>
        /// The label on the tab (can also be a label, will be interpreted via the resources). 
        /// </summary>
        public string Title;

        /// <summary>
        /// The identifier of the tab panel (div) with the content of the tab (ensure this is local to the page and unique). 
        /// This must also be assigned to the div as the Id property (see <see cref="TalmeVio.Web.Site.UserControl.UserControlBase.RenderTabs"/> for an example).
        /// </summary>
        public string TabID;

        /// <summary>
        /// This is an optional fixed width in pixels to apply to the tab (bypasses the automatic sizing to the text)
        /// </summary>
        public int Width;

        /// <summary>
        /// This is an optional set of attributes that you wish to add onto the tab (bypasss the default use of tab name and TabID).
        /// </summary>
        public string[] Attributes;

        #endregion Fields and Properties

        /// <summary>
        /// Creates a tab that can be used to create the tabs markup via <see cref="TalmeVio.Web.Site.UserControl.UserControlBase.RenderTabs"/>
        /// </summary>
        /// <param name="Title">The label on the tab (can also be a label, will be interpreted via the resources).</param>
        /// <param name="TabID">The identifier of the tab panel (div) with the content of the tab (ensure this is local to the page and unique). 
        /// This must also be assigned to the div as the Id property (see <see cref="TalmeVio.Web.Site.UserControl.UserControlBase.RenderTabs"/> for an example).</param>
        /// <param name="Width">This is an optional fixed width in pixels to apply to the tab (bypasses the automatic sizing to the text)</param>
        /// <param name="Attributes">This is an optional set of attributes that you wish to add onto the tab (bypasss the default use of tab name and TabID).</param>
        public Tab(string Title, string TabID, int Width, string[] Attributes)
        {
            this.Title = Title;
            this.TabID = TabID;
            this.Width = Width;
            this.Attributes = Attributes;
        }

        /// <summary>
        /// Creates a tab that can be used to create the tabs markup via <see cref="TalmeVio.Web.Site.UserControl.UserControlBase.RenderTabs"/>
        /// </summary>
        /// <param name="Title">The label on the tab (can also be a label, will be interpreted via the resources).</param>
        /// <param name="TabID">The identifier of the tab panel (div) with the content of the tab (ensure this is local to the page and unique). 
        /// This must also be assigned to the div as the Id property (see <see cref="TalmeVio.Web.Site.UserControl.UserControlBase.RenderTabs"/> for an example).</param>
        /// <param name="Width">This is an optional fixed width in pixels to apply to the tab (bypasses the automatic sizing to the text)</param>
        public Tab(string Title, string TabID, int Width)
        {
            // Attributes is left null here, so callers that read it must allow for a missing set.
            this.Title = Title;
            this.TabID = TabID;
            this.Width = Width;
        }

        /// <summary>
        /// Creates a tab that can be used to create the tabs markup via <see cref="TalmeVio.Web.Site.UserControl.UserControlBase.RenderTabs"/>
        /// </summary>
        /// <param name="Title">The label on the tab (can also be a label, will be interpreted via the resources).</param>
        /// <param name="TabID">The identifier of the tab panel (div) with the content of the tab (ensure this is local to the page and unique). 
        /// This must also be assigned to the div as the Id property (see <see cref="TalmeVio.Web.Site.UserControl.UserControlBase.RenderTabs"/> for an example).</param>
        /// <param name="Attributes">This is an optional set of attributes that you wish to add onto the tab (bypasss the default use of tab name and TabID).</param>
        public Tab(string Title, string TabID, string[] Attributes)
        {
            // Width keeps its default of zero here. Treat zero as "no fixed width" when reading
            // it.
            this.Title = Title;
            this.TabID = TabID;
            this.Attributes = Attributes;
        }

        /// <summary>
        /// Creates a tab that can be used to create the tabs markup via <see cref="TalmeVio.Web.Site.UserControl.UserControlBase.RenderTabs"/>
        /// </summary>
        /// <param name="Title">The label on the tab (can also be a label, will be interpreted via the resources).</param>
        /// <param name="TabID">The identifier of the tab panel (div) with the content of the tab (ensure this is local to the page and unique). 
        /// This must also be assigned to the div as the Id property (see <see cref="TalmeVio.Web.Site.UserControl.UserControlBase.RenderTabs"/> for an example).</param>
        public Tab(string Title, string TabID)
        {
            // Width stays zero and Attributes stays null. Only the title and panel identifier are
            // set.
            this.Title = Title;
            this.TabID = TabID;
        }

        /// <summary>
        /// Creates a tab that can be used to create the tabs markup via <see cref="TalmeVio.Web.Site.UserControl.UserControlBase.RenderTabs"/>
        /// </summary>
        public Tab()
        {
        }
    }
}
