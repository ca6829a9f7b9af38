/*
 * List entry for a favourite, captioned with its publication name and holding the published grid
 * that OnFavouriteSelected loads.
 */
namespace TalmeVio.ViewModel.ReportDefinition
{
	using TalmeVio.Data;
	using TalmeVio.Data.ReportDefinition;
	using TalmeVio.Model.PublishedFiles;
	using TalmeVio.Model;
	public class PublishedGridViewModel : ListItemViewModelBase
	{


		public PublishedGridViewModel(ApplicationContext ctx, PublishedGrid publishedgrid)
			: base(ctx, publishedgrid.PublicationInfo.Name, (string)null)
		{
            this.PublishedGrid = publishedgrid;
        }

		public PublishedGrid PublishedGrid
		{
			get;
			private set;
		}

    }
}
