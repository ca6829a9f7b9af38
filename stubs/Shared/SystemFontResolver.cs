// Shared by the GemBox stand-ins that write PDF through PDFsharp: PDFsharp finds no fonts by itself off Windows, so this
// resolver hands it the TrueType files installed on the machine (a family's file by name, else DejaVu Sans).
using System;
using System.IO;
using System.Linq;
using PdfSharp.Fonts;

namespace GemBox
{
	class SystemFontResolver : IFontResolver
	{
		static readonly string[] Files = new[] { Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "/usr/share/fonts", "/usr/local/share/fonts" }
			.Where(d => d.Length > 0 && Directory.Exists(d)).SelectMany(d => Directory.GetFiles(d, "*.ttf", SearchOption.AllDirectories)).ToArray();

		/// <summary>Sets this resolver unless one is set already.</summary>
		public static void Ensure()
		{
			if (GlobalFontSettings.FontResolver == null) GlobalFontSettings.FontResolver = new SystemFontResolver();
		}

		public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
		{
			string Find(string family)
			{
				var style = (bold ? "Bold" : "") + (italic ? "Oblique" : "");
				var candidates = Files.Where(f => Path.GetFileNameWithoutExtension(f).Replace("-", "").StartsWith(family.Replace(" ", ""), StringComparison.OrdinalIgnoreCase)).ToList();
				return candidates.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Replace("-", "").Equals(family.Replace(" ", "") + style, StringComparison.OrdinalIgnoreCase))
					?? candidates.OrderBy(f => f.Length).FirstOrDefault();
			}
			var file = Find(familyName) ?? Find("DejaVu Sans") ?? Files.FirstOrDefault() ?? throw new FileNotFoundException("No TrueType font is installed.");
			return new FontResolverInfo(file);
		}

		public byte[] GetFont(string faceName) => File.ReadAllBytes(faceName);
	}
}
