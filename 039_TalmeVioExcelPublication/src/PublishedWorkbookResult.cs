/*
 * Holds the paths of an xls, xml, css and backup file together with images, patterns and
 * connections, and cleans up when disposed. Dispose clears each image's byte array and deletes the
 * four files, skipping paths that are empty or no longer exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using TalmeVio.Model;
using static TalmeVio.Excel.Publication.Styling;

namespace TalmeVio.Excel.Publication
{
	public class PublishedWorkbookResult : IDisposable
	{
		private bool _isXlsx;
		private string _xlsFilePath;
		private string _xmlFilePath;
		private string _cssFilePath;
		private List<Pattern> _patterns;
		private List<Image> _images;
		private IEnumerable<TalmeVio.Model.PublishedFiles.PublishedPowerPivotConnection> _powerPivotConnections;
		private string _ExcelFileBackup;

		public PublishedWorkbookResult()
		{
			disposedValue = false;
			// Images starts as an empty list, while Patterns and PowerPivotConnections stay null
			// until assigned.
			_images = new List<Image>();
		}

		public bool IsXlsx
		{
			get { return _isXlsx; }
			set { _isXlsx = value; }
		}

		public string XlsFilePath
		{
			get { return _xlsFilePath; }
			set { _xlsFilePath = value; }
		}

		public string XmlFilePath
		{
			get { return _xmlFilePath; }
			set { _xmlFilePath = value; }
		}

		public string CssFilePath
		{
			get { return _cssFilePath; }
			set { _cssFilePath = value; }
		}

		public List<Pattern> Patterns
		{
			get { return _patterns; }
			internal set { _patterns = value; }
		}

		public List<Image> Images
		{
			get { return _images; }
			internal set { _images = value; }
		}

		public IEnumerable<TalmeVio.Model.PublishedFiles.PublishedPowerPivotConnection> PowerPivotConnections
		{
			get { return _powerPivotConnections; }
			internal set { _powerPivotConnections = value; }
		}


		public string ExcelFileBackup
		{
			get { return _ExcelFileBackup; }
			set { _ExcelFileBackup = value; }
		}

		#region IDisposable Support
		private bool disposedValue;        // To detect redundant calls

		// IDisposable
		protected virtual void Dispose(bool disposing)
		{
            
			// A second Dispose call does nothing, since disposedValue is set at the end either
			// way.
			if (!disposedValue)
			{
				if (disposing)
				{
                    //For functionality changed in .Net 4.8, need to release the images to release handles or they will linger on the file after this is removed.
                    for (int i = 0; i < Images.Count; i++)
                    {
                        // Image is a struct, so the list returns a copy; the cleared copy must be
                        // stored back, or the list still references the bytes.
                        Image image = Images[i];
                        image.Bitmap = null;
                        Images[i] = image;
                    }
                }

                // Files are deleted even when disposing is false; Patterns and
                // PowerPivotConnections are left as they are.
                DeleteFile(this.XlsFilePath);
                DeleteFile(this.XmlFilePath);
                DeleteFile(this.CssFilePath);
                DeleteFile(this.ExcelFileBackup);


            }
			disposedValue = true;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion

		private void DeleteFile(string path)
		{
			// Deletes only when the path is non-empty and the file exists, so unset or already
			// removed paths are skipped.
			if (!string.IsNullOrEmpty(path) ? File.Exists(path) : false)
			{
				File.Delete(path);
			}
		}

	}



	/// <summary>
	/// A value type holding a name, a byte array and a rotation; copying it copies the array
	/// reference, not the bytes.
	/// </summary>
	public struct Image
	{
		private string _name;
		private byte[] _bitmap;
		private float _rotation;

		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}

        public byte[] Bitmap
        {
			get { return _bitmap; }
            set { _bitmap = value; }
        }

		public float Rotation
		{
			get { return _rotation; }
			set { _rotation = value; }
		}
	}
}
