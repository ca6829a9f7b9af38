/*
 * Produces recoloured pattern images from monochrome .bmp files in the repository's Patterns image
 * folder. RegisterPattern maps a spreadsheet pattern to a pattern type, writes a PNG named from
 * type and colour unless it is already known or on disk, and returns its virtual path. GetPattern
 * recolours in memory instead. In both cases black source pixels take the requested colour and
 * every other pixel becomes transparent.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using TalmeVio.Security;
using TalmeVio.Web.Repository;
using TalmeVio.Web.SpreadsheetFunctions;

namespace TalmeVio.Web.Mvc.View.ExcelCompatibility {
	public class RangeCompatibility {
		public static void RegisterPatterns(int[] patternTypes, string[] colours) {
			// The arrays pair by index, so differing lengths throw before anything is written.
			if (patternTypes.Length != colours.Length) {
				throw new ArgumentException();
			}
			for (int i = 0; i < patternTypes.Length; i++) {
				RegisterPatternImpl(patternTypes[i], colours[i]);
			}
		}

		public static string RegisterPattern(SpreadsheetGear.Pattern pattern, SpreadsheetGear.Color colour) {
			// A pattern of -1, or a lookup entry of -1, has no image, and null is returned.
			if ((int)pattern == -1) {
				return null;
			}
			int patternType = _patternLookup[(int)pattern];
			if (patternType == -1) {
				return null;
			}
			string hexColour = System.Drawing.ColorTranslator.ToHtml(colour.ToNetColor());
			return RegisterPatternImpl(patternType, hexColour);
		}

		/// <summary>
		/// Cache of file names already written or found, shared by all calls; the two directory
		/// paths are resolved once on first use.
		/// </summary>
		private static HashSet<string> _knownPatterns = new HashSet<string>();
		private static string _pattPhysDir = null;
		private static string _pattVirtDir = null;

		private static int[] _patternLookup = new int[] {
			-1,
			-1,
			-4125,
			-4126,
			-4124,
			-4128,
			-4166,
			-4121,
			-4162,
			9, 10, 11, 12, 13, 14, 15, 16, 17, 18
		};

		private static string PatternDirectory {
			get {
				if (_pattPhysDir == null) {
					_pattPhysDir = System.IO.Path.Combine(new Repository.Repository().ImageDirectoryMapped, "Patterns");
				}
				return _pattPhysDir;
			}
		}
		private static string PatternDirectoryMapped {
			get {
				if (_pattVirtDir == null) {
					_pattVirtDir = Path.CombinePath("/Repository/__Images__/Patterns");
				}
				return _pattVirtDir;
			}
		}

		private static string RegisterPatternImpl(int patternType, string colour) {

			// Type 9 with colour "#FF0000" gives "9_FF0000.png" before sanitising.
			string fileName = patternType.ToString() + colour.Replace('#', '_') + ".png";
			fileName = Sanitisation.SanitiseFileName(fileName);
			string physFileName = System.IO.Path.Combine(PatternDirectory, fileName);
			if (!(_knownPatterns.Contains(fileName) || System.IO.File.Exists(physFileName))) {
				string srcFileName = System.IO.Path.Combine(PatternDirectory, patternType.ToString() + ".bmp");
				WriteImage(patternType, colour, srcFileName, physFileName);
			}
			// Added even when the file already existed, so later calls skip the disk check.
			_knownPatterns.Add(fileName);
			return Path.CombinePath(PatternDirectoryMapped, fileName);
		}

		private static void WriteImage(int pattern, string colour, string src, string desc) {
			Color c1 = ColorTranslator.FromHtml(colour);
			// The contrast colour fills every non-black pixel and is then made transparent,
			// leaving only the pattern in c1.
			Color c2 = IsBlack(c1) ? Color.White : Color.Black; // if main colour is black, use white, otherwise use black.

			using (Bitmap bmp = new Bitmap(src)) { //Use 'using' statement to dispose of bitmap when we're done
				using (Bitmap bm = new Bitmap(bmp.Width, bmp.Height)) { //Use 'using' statement to dispose of bitmap when we're done
					for (int y = 0; y < bmp.Height; y++) {
						for (int x = 0; x < bmp.Width; x++) {
							bm.SetPixel(x, y, IsBlack(bmp.GetPixel(x, y)) ? c1 : c2);
						}
					}
					bm.MakeTransparent(c2);
					bm.Save(desc, System.Drawing.Imaging.ImageFormat.Png);
				}
			}
		}

		/// <summary>
		/// Returns null when no .bmp exists for the pattern; the caller owns the returned bitmap
		/// and must dispose it.
		/// </summary>
		public static Bitmap GetPattern(TalmeVio.Model.Patterns pattern, Color color) {
			string fileName = System.IO.Path.Combine(PatternDirectory, ((int)pattern).ToString(CultureInfo.InvariantCulture) + ".bmp");
			if (!System.IO.File.Exists(fileName)) {
				return null;
			}
			Color transcolor = IsBlack(color) ? Color.White : Color.Black; // if main colour is black, use white, otherwise use black.

			using (Bitmap src = new Bitmap(fileName)) {
				return RecolourBitmap(src, color, transcolor);
			}
		}

		public static Bitmap RecolourBitmap(Bitmap bmp, Color color, Color transcolor) {
			Bitmap dest = new Bitmap(bmp.Width, bmp.Height);
			for (int y = 0; y < bmp.Height; y++) {
				for (int x = 0; x < bmp.Width; x++) {
					dest.SetPixel(x, y, IsBlack(bmp.GetPixel(x, y)) ? color : transcolor);
				}
			}
			dest.MakeTransparent(transcolor);
			return dest;
		}

		/// <summary>
		/// Only pure black (R + G + B of 0) counts; alpha is ignored.
		/// </summary>
		private static bool IsBlack(Color c) => (c.R + c.G + c.B) == 0;
	}
}
