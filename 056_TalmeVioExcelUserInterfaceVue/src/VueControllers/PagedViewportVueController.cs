/*
 * Lets a browser-based Vue editor read and change a paged viewport through the routes registered
 * in the constructor. Each route reads its query parameters or JSON body, changes the editor view
 * model and returns a JSON string, which is "ok" for every route except the two that return data.
 * The read route sends the paged viewport, its overlays (with images as base64 PNG) and its linked
 * viewports. Write routes parse JSON back onto the same view model. The controller owns an image
 * picker and a child viewport controller, and it re-raises their events and the view model's
 * overlay changes so the host can refresh.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using TalmeVio.Excel.UserInterface.Wpf.Convertors;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.VueControllers;
using Clipboard = System.Windows.Clipboard;
using ImageSource = System.Windows.Media.ImageSource;

namespace TalmeVio.Excel.UserInterface.Vue.VueControllers {
    public class PagedViewportVueController : TalmeVio.ViewModel.VueControllers.VueController {

        /// <summary>
        /// Each route key maps to a lambda that gets the parsed query dictionary (parms) and the
        /// request body (incomingJson). Only /getimagedata is asynchronous, because it awaits a
        /// download. ViewModel is set first so its PropertyChanged is hooked before any route can
        /// run. The child viewport controller starts with no view model until SelectViewport gives
        /// it one.
        /// </summary>
        public PagedViewportVueController(ApplicationContext ctx, PagedViewportEditorViewModel vm) : base(ctx, new VueController(ctx)) {
            ViewModel = vm;
            ImagePicker = new ImagePickerViewModel(ctx);
            ImagePicker.SearchFinished += ImagePicker_SearchFinished;
            Handlers.Add("/getpagedviewportdef", args => GetPagedViewportDef());
            Handlers.Add("/imagesearch", args => ImageSearch(args.parms));
            Handlers.Add("/imagesearchcancel", args => ImageSearchCancel());
            Handlers.Add("/setimage", args => SetImage(args.parms));
            Handlers.Add("/selectoverlay", args => SelectOverlay(args.parms));
            Handlers.Add("/openimage", args => OpenImage(args.parms));
            Handlers.Add("/pasteimage", args => PasteImage(args.parms));
            Handlers.Add("/editoverlaylabel", args => EditOverlayLabel(args.parms));
            Handlers.Add("/setoverlay", args => SetOverlayDef(args.parms, args.incomingJson));
            Handlers.Add("/setoverlaywidth", args => SetOverlayWidth(args.parms));
            Handlers.Add("/addoverlay", args => AddOverlay());
            Handlers.Add("/deleteoverlay", args => DeleteOverlay());
            Handlers.Add("/selectviewport", args => SelectViewport(args.parms));
            Handlers.Add("/addviewport", args => AddViewport());
            Handlers.Add("/deleteviewport", args => DeleteViewport());
            Handlers.Add("/setpagedviewportdef", args => SetPagedViewportDef(args.incomingJson));
            AsyncHandlers.Add("/getimagedata", args => GetImageData(args.parms));
            _viewportCtrl = new ViewportVueController(ctx, null, null);
            Controllers.Add(_viewportCtrl);
        }

        /// <summary>
        /// Used in two ways: GetLinkedViewportDef serializes linked viewports through it, and
        /// SelectViewport points it at the chosen viewport.
        /// </summary>
        private ViewportVueController _viewportCtrl;

        private PagedViewportEditorViewModel _vm;

        public PagedViewportEditorViewModel ViewModel {
            get { return _vm; }
            // Assigning the view model also subscribes to its PropertyChanged, which drives
            // OverlaySelected and the per-overlay size tracking.
            set {
                _vm = value;
                _vm.PropertyChanged += ViewModel_PropertyChanged;
            }
        }

        /// <summary>
        /// The anonymous member names become the JSON keys the front end reads. Colours go through
        /// ColorTranslator.ToHtml, so a named colour gives its name and any other colour gives
        /// "#RRGGBB" with alpha dropped. For example, ARGB(255, 0x33, 0x66, 0x99) becomes
        /// "#336699". Placement is an enum, which Json.NET writes as its integer by default,
        /// matching the integer cast in SetPagedViewportDef.
        /// </summary>
        private string GetPagedViewportDef() {
            var def = new {
                overlays = ViewModel.Overlays.Select(GetOverlayDef),
                viewports = ViewModel.ViewPorts.Select(GetLinkedViewportDef),
                name = ViewModel.PagedViewport.Name,
                outputOverlayRange = GetRangeVariableJson(ViewModel.PagedViewport.OutputOverlayRange),
                borderColor = ColorTranslator.ToHtml(ViewModel.PagedViewport.BorderColor),
                borderWidth = ViewModel.PagedViewport.BorderWidth,
                borderRadius = ViewModel.PagedViewport.BorderRadius,
                backgroundColor = ColorTranslator.ToHtml(ViewModel.PagedViewport.BackgroundColor),
                placement = ViewModel.PagedViewport.Placement,
                PrintObject = ViewModel.PagedViewport.PrintObject
            };

            return JsonConvert.SerializeObject(def);
        }

        private string SetPagedViewportDef(string json) {
            // The body is read as a dynamic JSON object, and each field is cast explicitly, so
            // each must be present and of the expected JSON type. The output range is applied only
            // when CheckRange produces a range.
            dynamic vpDef = JsonConvert.DeserializeObject(json);

            ViewModel.PagedViewport.Name = (string)vpDef.name;
            if (CheckRange(vpDef.outputOverlay, out RangeViewModel oRange))
                ViewModel.PagedViewport.OutputOverlayRange.SetRange(oRange.Range);

            ViewModel.PagedViewport.BorderColor = ColorTranslator.FromHtml((string)vpDef.borderColor);
            ViewModel.PagedViewport.BorderWidth = (int)vpDef.borderWidth;
            ViewModel.PagedViewport.BorderRadius = (int)vpDef.borderRadius;
            ViewModel.PagedViewport.BackgroundColor = ColorTranslator.FromHtml((string)vpDef.backgroundColor);
            // The integer is cast straight to the enum with no range check.
            ViewModel.PagedViewport.Placement = (FloatingObjectPlacement)(int)vpDef.placement;
            ViewModel.PagedViewport.PrintObject = (bool)vpDef.printObject;
            return JsonConvert.SerializeObject("ok");
        }

        public event EventHandler OverlaySelected;

        /// <summary>
        /// Detaching and then attaching the handler keeps one subscription when the same overlay is
        /// selected again. Overlays selected earlier keep their handler after the selection moves
        /// on.
        /// </summary>
        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            if (e.PropertyName == nameof(PagedViewportEditorViewModel.SelectedOverlay)) {
                OverlaySelected?.Invoke(this, e);
                if (ViewModel.SelectedOverlay != null) {
                    ViewModel.SelectedOverlay.PropertyChanged -= SelectedOverlay_PropertyChanged;
                    ViewModel.SelectedOverlay.PropertyChanged += SelectedOverlay_PropertyChanged;
                }
            }
        }

        public event EventHandler UpdateRequested;

        /// <summary>
        /// Only the six size and margin properties raise UpdateRequested; changes to name, action,
        /// outputs and so on do not.
        /// </summary>
        private void SelectedOverlay_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            if (e.PropertyName == nameof(ViewportOverlayViewModel.Width)
                || e.PropertyName == nameof(ViewportOverlayViewModel.Height)
                || e.PropertyName == nameof(ViewportOverlayViewModel.LeftMargin)
                || e.PropertyName == nameof(ViewportOverlayViewModel.RightMargin)
                || e.PropertyName == nameof(ViewportOverlayViewModel.TopMargin)
                || e.PropertyName == nameof(ViewportOverlayViewModel.BottomMargin))
                UpdateRequested?.Invoke(this, e);
        }

        public ImagePickerViewModel ImagePicker { get; private set; }

        /// <summary>
        /// Builds one entry of the overlays array. The url always carries the PNG data-URI prefix;
        /// when there is no image, concatenating null leaves the bare prefix. An overlay with no
        /// name is shown as the untitled prefix with trailing dashes trimmed. linkedViewport is
        /// null when no viewport is linked.
        /// </summary>
        private object GetOverlayDef(ViewportOverlayViewModel o) {
            return new {
                guid = o.Overlay.Guid,
                isImage = o.IsImage,
                isImageRange = o.IsImageRange,
                imageRange = GetRangeVariableJson(o.ImageRange),
                url = "data:image/png;base64," + GetBase64Image(o),
                label = o.Label.Html,
                tooltip = GetRangeVariableJson(o.Tooltip),
                name = o.Name ?? TextResources.GetString("sessCalcUntitledPrefix").TrimEnd('-'),
                action = o.Action,
                linkedViewport = o.LinkedViewport?.Viewport.Guid.ToString(),
                linkToRange = GetRangeVariableJson(o.LinkToRange),
                outputs = o.Outputs.Select(output =>
                    new {
                        range = GetRangeVariableJson(output.OutputRange),
                        value = GetRangeVariableJson(output.OutputValue)
                    }),
                top = o.TopMargin,
                left = o.LeftMargin,
                right = o.RightMargin,
                bottom = o.BottomMargin,
                width = o.Width,
                height = o.Height,
                halign = o.HAlignment,
                valign = o.VAlignment,
                keepRatio = o.KeepRatio
            };
        }

        /// <summary>
        /// An image-range overlay whose range is valid is rendered from the range's bitmap.
        /// Otherwise the stored Image is used. Either way the image is encoded as PNG and then
        /// base64. The method returns null when there is no image.
        /// </summary>
        private string GetBase64Image(ViewportOverlayViewModel o) {
            string base64Image = null;
            var image = o.Overlay.IsImageRange && (o.Overlay.ImageRange?.IsValid ?? false)
                ? o.Overlay.ImageRange.GetBitmap()
                : o.Overlay.Image;
            if (image != null) {
                using (var ms = new MemoryStream()) {
                    image.Save(ms, ImageFormat.Png);
                    base64Image = Convert.ToBase64String(ms.ToArray());
                }
            }
            return base64Image;
        }


        /// <summary>
        /// The overlay guid comes from the query and the fields come from the JSON body. A missing
        /// "guid" key throws from the dictionary indexer. An unparsable or unknown guid changes
        /// nothing, yet the route still answers "ok". Width is not set here; /setoverlaywidth
        /// handles it separately.
        /// </summary>
        private string SetOverlayDef(Dictionary<string, string> query, string json) {
            dynamic def = JsonConvert.DeserializeObject(json);

            if (Guid.TryParse(query["guid"], out var overlayId)) {
                var overlay = ViewModel.Overlays.FirstOrDefault(o => o.Overlay.Guid.Equals(overlayId));
                if (overlay != null) {
                    // isImageRange true forces IsImage on as well. False leaves both image flags
                    // as they were, so switching back to a plain image goes through the image
                    // routes.
                    if ((bool)def.isImageRange) {
                        overlay.IsImage = true;
                        overlay.IsImageRange = true;
                        if (CheckRange(def.imageRange, out RangeViewModel iRange))
                            overlay.ImageRange.SetRange(iRange.Range);
                    }

                    overlay.Overlay.Tooltip = GetRangeVariableFromJson<IVariable<string>>(def.tooltip);
                    overlay.Name = (string)def.name;
                    overlay.Action = Enum.ParseEnum<PagedViewportOverlayAction>((string)def.action);
                    // Only the link field that matches the chosen action is applied; the other
                    // keeps its previous value.
                    if (overlay.Action == PagedViewportOverlayAction.LinkToViewport) {
                        // An empty linkedViewport keeps the current link. A guid that matches no
                        // viewport sets the link to null through FirstOrDefault.
                        if (!string.IsNullOrEmpty((string)def.linkedViewport)) {
                            overlay.LinkedViewport = ViewModel.ViewPorts.FirstOrDefault(v => v.Viewport.Guid.ToString() == (string)def.linkedViewport);
                        }
                    }
                    else if (overlay.Action == PagedViewportOverlayAction.UpdateRange) {
                        if (CheckRange(def.linkToRange, out RangeViewModel lRange))
                            overlay.LinkToRange.SetRange(lRange.Range);
                    }

                    // Outputs are replaced as a whole. Entries whose range fails CheckRange or
                    // whose value is null are dropped without notice.
                    overlay.Outputs.Clear();
                    foreach (var output in def.outputs) {
                        if (CheckRange(output.range, out RangeViewModel range) && output.value != null) {
                            IVariable<string> value = GetRangeVariableFromJson<IVariable<string>>(output.value);
                            overlay.Outputs.Add(new TalmeVio.Model.OutputParameter(range.Range, value));
                        }
                    }

                    // Null margins and height become 0 through CheckNullValue.
                    overlay.TopMargin = CheckNullValue(def.top);
                    overlay.BottomMargin = CheckNullValue(def.bottom);
                    overlay.LeftMargin = CheckNullValue(def.left);
                    overlay.RightMargin = CheckNullValue(def.right);
                    overlay.KeepRatio = (bool)def.keepRatio;

                    overlay.Height = CheckNullValue(def.height);
                    // The alignment integers are cast to their enums with no range check.
                    overlay.VAlignment = (PagedViewportOverlayVerticalAlignment)(int)def.valign;
                    overlay.HAlignment = (PagedViewportOverlayHorizontalAlignment)(int)def.halign;
                }
            }
            return JsonConvert.SerializeObject("ok");
        }

        /// <summary>
        /// Width travels as a query string, and double.Parse throws FormatException if it is not a
        /// number.
        /// </summary>
        private string SetOverlayWidth(Dictionary<string, string> query) {
            if (Guid.TryParse(query["guid"], out var overlayId)) {
                var overlay = ViewModel.Overlays.FirstOrDefault(o => o.Overlay.Guid.Equals(overlayId));
                if (overlay != null) overlay.Width = double.Parse(query["width"]);
            }

            return JsonConvert.SerializeObject("ok");
        }



        /// <summary>
        /// Turns a dynamic JSON value into a double, treating null as 0. For example, JSON 12 gives
        /// 12.0.
        /// </summary>
        private static double CheckNullValue(dynamic value) {

            if (value == null) { return 0d; }

            return (double)value;

        }

        /// <summary>
        /// The last overlay is taken as the new one, so this relies on the AddOverlay command
        /// appending. Setting SelectedOverlay then raises OverlaySelected through
        /// ViewModel_PropertyChanged.
        /// </summary>
        private string AddOverlay() {
            ViewModel.AddOverlay.Execute(null);
            var newOverlay = ViewModel.Overlays.Last();
            newOverlay.Name = GetNextUntitledCaption();
            ViewModel.SelectedOverlay = newOverlay;
            return JsonConvert.SerializeObject("ok");
        }

        private string DeleteOverlay() {
            ViewModel.DeleteOverlay.Execute(null);
            return JsonConvert.SerializeObject("ok");
        }

        /// <summary>
        /// The previous results are always cleared. Empty search text stops there, so the call just
        /// clears the list. The colour is parsed from an HTML colour string.
        /// </summary>
        private string ImageSearch(Dictionary<string, string> query) {

            var searchText = query["searchText"];
            var color = query["color"];
            ImagePicker.SearchResults.Clear();
            if (!string.IsNullOrEmpty(searchText)) {
                ImagePicker.SearchText = searchText;
                ImagePicker.Colour = ColorTranslator.FromHtml(color);
                ImagePicker.Search.Execute(null);
            }

            return JsonConvert.SerializeObject("ok");

        }

        private string ImageSearchCancel() {
            ImagePicker.CancelSearch.Execute(null);
            return JsonConvert.SerializeObject("ok");
        }

        public event EventHandler SearchFinished;

        private void ImagePicker_SearchFinished(object sender, EventArgs e) {
            SearchFinished?.Invoke(this, e);
        }

        /// <summary>
        /// index is parsed with int.Parse from the query. The downloaded bytes are sent back as a
        /// single base64 JSON string.
        /// </summary>
        private async Task<string> GetImageData(Dictionary<string, string> query) {
            var index = int.Parse(query["index"]);
            var imageData = await ImagePicker.DownloadImage(index);
            return JsonConvert.SerializeObject(Convert.ToBase64String(imageData));
        }

        private string SetImage(Dictionary<string, string> query) {
            if (Guid.TryParse(query["guid"], out var overlayId)) {
                var overlay = ViewModel.Overlays.FirstOrDefault(o => o.Overlay.Guid.Equals(overlayId));
                if (overlay != null) {
                    // The "url" parameter is raw base64 with no data-URI prefix. GDI+ needs the
                    // stream of Image.FromStream kept open, so a copy that owns its pixels is kept.
                    using (var ms = new MemoryStream(Convert.FromBase64String(query["url"])))
                    using (var loaded = Image.FromStream(ms)) {
                        // Unlike SetOverlayImageFromPicker, this leaves IsImageRange as it was.
                        overlay.Image = new Bitmap(loaded);
                        overlay.IsImage = true;
                    }
                }
            }

            return JsonConvert.SerializeObject("ok");
        }

        private string SelectOverlay(Dictionary<string, string> query) {
            if (Guid.TryParse(query["guid"], out var overlayId)) {
                var overlay = ViewModel.Overlays.FirstOrDefault(o => o.Overlay.Guid.Equals(overlayId));
                if (overlay != null) ViewModel.SelectedOverlay = overlay;
            }

            return JsonConvert.SerializeObject("ok");
        }

        /// <summary>
        /// The dialog result is not passed back, so a cancelled dialog still applies whatever image
        /// the picker already held.
        /// </summary>
        private string OpenImage(Dictionary<string, string> query) {
            if (Guid.TryParse(query["guid"], out var overlayId)) {
                var overlay = ViewModel.Overlays.FirstOrDefault(o => o.Overlay.Guid.Equals(overlayId));
                if (overlay != null) {
                    OnOpen();
                    SetOverlayImageFromPicker(overlay);
                }
            }
            return JsonConvert.SerializeObject("ok");
        }

        private void OnOpen() {

            // A modal file dialog. The picker image is replaced only when the user confirms a
            // file.
            var dlg = new OpenFileDialog();
            var result = dlg.ShowDialog();
            if (result == true) {
                ImagePicker.SelectedImage = new System.Windows.Media.Imaging.BitmapImage(new Uri(dlg.FileName));
            }
        }

        private string PasteImage(Dictionary<string, string> query) {
            if (Guid.TryParse(query["guid"], out var overlayId)) {
                var overlay = ViewModel.Overlays.FirstOrDefault(o => o.Overlay.Guid.Equals(overlayId));
                if (overlay != null) {
                    OnPaste();
                    SetOverlayImageFromPicker(overlay);
                }
            }
            return JsonConvert.SerializeObject("ok");
        }

        /// <summary>
        /// When the clipboard holds no image, the picker keeps its previous image, and PasteImage
        /// still applies that image to the overlay.
        /// </summary>
        private void OnPaste() {
            if (Clipboard.ContainsImage()) {
                ImagePicker.SelectedImage = Clipboard.GetImage();
            }
        }

        private void SetOverlayImageFromPicker(ViewportOverlayViewModel overlay) {
            // If the picker image is not a BitmapSource, or the conversion result is not a Bitmap,
            // the as-casts give null. Clearing IsImageRange makes GetBase64Image use this stored
            // image instead of a range.
            overlay.Image = Imagesource.ConvertImageSource(ImagePicker.SelectedImage as System.Windows.Media.Imaging.BitmapSource) as Bitmap;
            overlay.IsImage = true;
            overlay.IsImageRange = false;
        }

        private string EditOverlayLabel(Dictionary<string, string> query) {
            if (Guid.TryParse(query["guid"], out var overlayId)) {
                var overlay = ViewModel.Overlays.FirstOrDefault(o => o.Overlay.Guid.Equals(overlayId));
                if (overlay != null) {
                    // Runs the label's own edit command, then marks the overlay as a label
                    // overlay.
                    overlay.Label.Edit.Execute(null);
                    overlay.IsLabel = true;
                }
            }
            return JsonConvert.SerializeObject("ok");
        }

        /// <summary>
        /// Finds the highest integer after the prefix among names that start with it
        /// (case-insensitive) and adds one. For example, names prefix+"2", prefix+"7" and
        /// prefix+"x" give prefix+"8". Gaps are not reused, and with no numbered name the result is
        /// prefix+"1".
        /// </summary>
        private string GetNextUntitledCaption() {
            string prefix = TextResources.GetString("sessCalcUntitledPrefix");
            var captions = new List<int>();

            foreach (var ov in ViewModel.Overlays) {
                string name = ov.Name;
                if (name?.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) == true) {
                    if (int.TryParse(name.Remove(0, prefix.Length), out int number)) {
                        captions.Add(number);
                    }
                }
            }

            if (captions.Count == 0) {
                return prefix + "1";
            }
            else {
                return prefix + (captions.Max() + 1).ToString("0", System.Globalization.CultureInfo.CurrentCulture);
            }
        }

        private object GetLinkedViewportDef(ViewportViewModel v) {

            // A null entry in ViewPorts becomes null in the JSON viewports array.
            if (v == null)
                return null;
            return _viewportCtrl.GetViewportJson(v);
        }


        /// <summary>
        /// Updates the editor selection and points the child controller at the same viewport, so
        /// the child's routes then work on it.
        /// </summary>
        private string SelectViewport(Dictionary<string, string> query) {
            if (Guid.TryParse(query["guid"], out var vpId)) {
                var vp = ViewModel.ViewPorts.FirstOrDefault(v => v.Viewport.Guid.Equals(vpId));
                if (vp != null) {
                    ViewModel.SelectedViewPort = vp;
                    _viewportCtrl.ViewModel = vp;
                }
            }
            return JsonConvert.SerializeObject("ok");
        }

        private string AddViewport() {
            // The viewport is created through the model's viewport collection and marked Linked.
            // ViewPorts.Add returns its view model, which becomes the selection. UpdateRequested
            // is raised with null event args.
            var viewport = ViewModel.PagedViewport.PagedViewport.Viewports.NewViewport();
            viewport.Type = TalmeVio.Model.Viewport.Types.Linked;
            ViewModel.SelectedViewPort = ViewModel.ViewPorts.Add(viewport);
            UpdateRequested?.Invoke(this, null);

            return JsonConvert.SerializeObject("ok");
        }

        private string DeleteViewport() {
            // Which viewport is removed is decided by the view model's Delete command.
            ViewModel.Delete.Execute(null);
            return JsonConvert.SerializeObject("ok");
        }

    }
}
