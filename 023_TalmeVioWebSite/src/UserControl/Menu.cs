/*
 * Holds a menu's item collection, which both constructors create so Items is set from the start,
 * plus an optional Id.
 */
using TalmeVio.Data;
using TalmeVio.Web.Site.UserControl;

namespace TalmeVio.Web.Site.UserControl
{
    public class Menu
    {
        public MenuItemCollection Items;
        public string Id;
        public Menu()
        {
            Items = new MenuItemCollection();
        }

        public Menu(string id)
        {
            this.Items = new MenuItemCollection();
            this.Id = id;
        }
    }
}
