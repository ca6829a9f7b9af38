/*
 * Edits a picture link whose target is held as a variable while editing and is written back to the
 * link only on AcceptEdit. The constructor chooses the variable form: a non-empty LinkToUrl
 * becomes a StringVariable, and otherwise the LinkTo range is wrapped in a StringRangeVariable.
 * LinkToRange's callback replaces that variable as the user edits. The tooltip, link type and
 * UseLinkToValue flag are written to the PictureLink as soon as they change.
 */
using System.Drawing;
using System.Xml.Serialization;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.View;
using System.Windows;
namespace TalmeVio.ViewModel
{
    public class PictureLinkEditorViewModel : SerialisableObjectViewModelBase
    {
        private IVariable _linkTo;
        private System.Drawing.Image _image;
        private RangeViewModel _linkToRange;
		private RangeViewModel _tooltipRange;
        private bool _isNew;

        public override string HelpUrl => "https://help.example/picture-links";

        public PictureLink PictureLink { get; private set; }

        public PictureLinkEditorViewModel(ApplicationContext ctx, PictureLink pictureLink)
		  : base(ctx)
        {
            EditingObject = PictureLink = pictureLink;

            // When both are set, the URL takes precedence over the range.
            if (!string.IsNullOrEmpty(pictureLink.LinkToUrl))
            {
				_linkTo = new StringVariable(pictureLink.LinkToUrl);
            }
            else
            {
				_linkTo = new TalmeVio.Model.StringRangeVariable(pictureLink.LinkTo);
            }

			LinkToRange = new RangeViewModel(_ctx, _linkTo, true, (v)=> { _linkTo = v; }, false);
			LinkToRange.AllowNull = true;
			
			// Each output parameter of the link is wrapped in a ViewportOutputViewModel, and
			// vm.Output maps a view model back to its parameter.
			Outputs = new SyncedSerialisableObservableCollection<OutputParameter, ViewportOutputViewModel>(
						PictureLink.Parameters, 
						m => new ViewportOutputViewModel(_ctx, m),
						vm => vm.Output);

			// Tooltip edits go straight to pictureLink.Tooltip through this callback, unlike the
			// link target, which waits for AcceptEdit.
			TooltipRange = new RangeViewModel(_ctx, (IVariable)pictureLink.Tooltip, true, v => pictureLink.Tooltip = v as IVariable<string>, false);
			TooltipRange.AllowNull = true;
        }

		public override void AcceptEdit()
		{
			base.AcceptEdit();

			// A URL variable clears the range and a range variable clears the URL, so only one
			// target is stored; a null variable clears both.
			if(_linkTo is StringVariable)
			{
				PictureLink.LinkTo = null;
				PictureLink.LinkToUrl = ((StringVariable)_linkTo).Value;
			}
			else if(_linkTo is RangeVariable)
			{
				PictureLink.LinkTo = ((RangeVariable)_linkTo).Range;
				PictureLink.LinkToUrl = null;
			}
			else if(_linkTo == null)
			{
				PictureLink.LinkTo = null;
				PictureLink.LinkToUrl = null;
			}
		}
		
		public SyncedSerialisableObservableCollection<OutputParameter, ViewportOutputViewModel> Outputs { get; private set; }

		public System.Drawing.Image Image
		{
			get => _image;
			set
			{
				if (_image != value)
				{
					_image = value;
					OnPropertyChanged(nameof(Image));
				}
			}
		}

		public RangeViewModel LinkToRange
		{
			get => _linkToRange;
			set
			{
				if (_linkToRange != value)
				{
					_linkToRange = value;
					OnPropertyChanged(nameof(LinkToRange));
				}
			}
		}
		
		public RangeViewModel TooltipRange
		{
			get => _tooltipRange;
			set
			{
				CompareAndUpdate(ref _tooltipRange, value);
			}
		}
		
		public bool IsSubmit
		{
			// The getter treats a missing link as not submit; the setter maps false to Navigate.
			get => PictureLink?.LinkType == PictureLinkType.Submit;
			set
			{
				var newValue = value ? PictureLinkType.Submit : PictureLinkType.Navigate;
				if (PictureLink.LinkType != newValue)
				{
					PictureLink.LinkType = newValue;
					OnPropertyChanged(nameof(IsSubmit));
				}
			}
		}

		public bool UseLinkToValue
		{
			get => PictureLink.UseLinkToValue;
			set
			{
				if (PictureLink.UseLinkToValue != value)
				{
					PictureLink.UseLinkToValue = value;
					OnPropertyChanged(nameof(UseLinkToValue));
				}
			}
		}
		public bool IsNew
		{
			get => _isNew;
			set
			{
				if (_isNew != value)
				{
					_isNew = value;
					OnPropertyChanged(nameof(IsNew));
				}
			}
		}
	}
}
