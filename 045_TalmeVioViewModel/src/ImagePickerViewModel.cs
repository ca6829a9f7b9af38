/*
 * Searches a remote icon service for a term and fills SearchResults with one download URL per icon
 * found, each tinted with the chosen Colour. It can also download one of those results as bytes.
 * Each search and each download creates its own CancellationTokenSource and keeps it in a field
 * while it runs, so OnCancelSearch can stop whichever is in flight. IsSearching drives whether the
 * Search and CancelSearch commands are enabled. Changing Colour can start a new search so the URLs
 * carry the new tint.
 */
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;
using TalmeVio.Extensions;
using Color = System.Drawing.Color;

namespace TalmeVio.ViewModel
{
	public class ImagePickerViewModel : ViewModelBase
	{
		const string authtoken = "&auth-id=YOUR_ICONS8_AUTH_ID";
		public ImagePickerViewModel(ApplicationContext ctx) : base(ctx)
		{
			SearchResults = new ObservableCollection<String>();
			// Search can run only while no search is active, and CancelSearch only while one is.
			// Both follow IsSearching.
			Search = new RelayCommand(async _ => await OnSearch(), _ => !IsSearching);
			CancelSearch = new RelayCommand(_ => OnCancelSearch(), _ => IsSearching);
			Colour = Color.FromArgb(77, 130, 184);
		}

		bool _isDropdownOpen;
		public bool IsDropdownOpen
		{
			get { return _isDropdownOpen; }
			set
			{
				if (_isDropdownOpen != value)
				{
					_isDropdownOpen = value;
					OnPropertyChanged("IsDropdownOpen");
				}
			}
		}

		private string _selectedName;
		public string SelectedName
		{
			get { return _selectedName; }
			set
			{
				if (_selectedName != value)
				{
					_selectedName = value;
					OnPropertyChanged("SelectedName");
				}
			}
		}

		private bool _isSearching;
		public bool IsSearching
		{
			get { return _isSearching; } set
			{
				if (_isSearching != value)
				{
					_isSearching = value;
					OnPropertyChanged("IsSearching");
				}
			}
		}


		CancellationTokenSource _cancelSearch;
		async Task OnSearch()
		{
			var cts = new CancellationTokenSource();
			try
			{
				// The source is published in _cancelSearch for OnCancelSearch, and it is disposed
				// when this block ends.
				using (_cancelSearch = cts)
				{
					IsSearching = true;
					SearchResults.Clear();
					string srchUrl = "https://api.icons8.com/api/iconsets/search?term=" +
						WebUtility.UrlEncode(SearchText) +
						"&amount=&offset=&platform=&auth-id=YOUR_ICONS8_AUTH_ID";
					var request = WebRequest.Create(srchUrl) as HttpWebRequest;
					request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
					if (_ctx.Settings.UseProxyDefaultCredentials)
						request.UseDefaultCredentials = true;
					using (var response = await Net.GetResponseAsync(request,cts.Token))
					{
						if (!cts.Token.IsCancellationRequested)
						{
							// This tint is used only when Colour is empty. Otherwise the colour is
							// written as six hex digits; the default (77, 130, 184) becomes
							// "4D82B8".
							string colour = "FF0000";
							if (!Colour.IsEmpty)
							{
								colour = Colour.R.ToString("X2") + Colour.G.ToString("X2") + Colour.B.ToString("X2");
							}

							using (Stream s = response.GetResponseStream())
							{
								using (var sr = new StreamReader(s))
								{
									var root = XDocument.Parse(sr.ReadToEnd()).Root;
									// Each icon element needs an id attribute; if one is missing
									// the read throws and the search ends.
									foreach (var id in root.Descendants("icon").Select(i => i.Attribute("id").Value))
									{
										string uri = "https://api.icons8.com/api/iconsets/download?id=" + id + 
											"&format=png&size=128&color=" + colour + authtoken;
										SearchResults.Add(uri);
									}
								}
							}
						}
					}
				}
			}
			catch (Exception)
			{
				// Any failure, including a cancelled request, ends the search quietly with
				// whatever results were added so far. The finally block still runs.
				return;
			}
			finally
			{
				// The field is cleared only if it still holds this search's source, so one that
				// another call has put in the field is left alone.
				if (_cancelSearch == cts)
					_cancelSearch = null;
				IsSearching = false;
				// SearchFinished is raised after every search, whether it succeeded, failed or was
				// cancelled.
				SearchFinished?.Invoke(this, EventArgs.Empty);
			}
		}
		public event EventHandler SearchFinished;

		CancellationTokenSource _cancelDownload;
		/// <summary>
		/// Fetches the image at the given position in SearchResults and returns its bytes. It
		/// returns null if the request is cancelled or anything throws, including an index outside
		/// the list.
		/// </summary>
		public async Task<byte[]> DownloadImage(int index)
		{
			var cts = new CancellationTokenSource();
			try
			{
				// Has its own cancellation source, which CancelSearch also cancels, so
				// CancelSearch also stops a download.
				using (_cancelDownload = cts)
				{
					HttpWebRequest req = (HttpWebRequest)WebRequest.Create(SearchResults[index]);
					req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
					if (_ctx.Settings.UseProxyDefaultCredentials)
						req.UseDefaultCredentials = true;

					using (var response = await Net.GetResponseAsync(req, cts.Token))
					{
						if (!cts.Token.IsCancellationRequested)
						{
							using (MemoryStream ms = new MemoryStream())
							{
								response.GetResponseStream().CopyTo(ms);
								return ms.ToArray();
							}
						}
					}
				}
			}
			catch { }
			finally
			{
				if (_cancelDownload == cts)
					_cancelDownload = null;
			}
			return null;
		}

		/// <summary>
		/// Cancels both the running search and the running download, whichever exist.
		/// </summary>
		public void OnCancelSearch()
		{
			if (_cancelSearch != null)
				_cancelSearch.Cancel();
			if (_cancelDownload != null)
				_cancelDownload.Cancel();
		}
		public ICommand Search { get; set; }
		public ICommand CancelSearch { get; set; }

		ImageSource _selectedImage;
		public ImageSource SelectedImage
		{
			get
			{
				return _selectedImage;
			}
			set
			{
				// Choosing a non-null image closes the dropdown. Clearing the image leaves the
				// dropdown as it is.
				if (value != null)
				{
					IsDropdownOpen = false;
				}
				_selectedImage = value;
				OnPropertyChanged("SelectedImage");
			}
		}

		Color _colour;
		public Color Colour
		{
			get { return _colour; }
			set
			{
				if (_colour != value)
				{
					_colour = value;
					OnPropertyChanged("Colour");
					OnPropertyChanged("BackgroundColour");
					// Because the tint is part of every result URL, the search is run again, but
					// only when there are at least two results.
					if (SearchResults.Count > 1)
						Search.Execute(null);
				}
			}
		}

		public System.Windows.Media.Brush BackgroundColour
		{
			get
			{
				// With a white icon colour the backdrop is light grey (219, 219, 219) instead of
				// white, so the icons stay visible.
				return new SolidColorBrush(Colour.ToArgb() == Color.White.ToArgb()
					? System.Windows.Media.Color.FromRgb(219, 219, 219)
					: Colors.White);
			}
		}

		string _searchText;
		public string SearchText
		{
			get { return _searchText; }
			set
			{
				if (_searchText != value)
				{
					_searchText = value;
					OnPropertyChanged("SearchText");
				}
			}
		}

		public ObservableCollection<String> SearchResults { get; set; }
	}
}
