/*
 * Loads images from the assembly's Resources folder by name, with the .png extension as the
 * default. Each image is cached in a static dictionary keyed by file name plus extension, so later
 * requests reuse the same ImageSource.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace TalmeVio.Excel.UserInterface.Wpf.Controls
{
public static class Images
{
private static Dictionary<string, ImageSource> _images = new Dictionary<string, ImageSource>();
public static ImageSource Get(string file)
{
return Get(file, ".png");
}
public static ImageSource Get(string file, string extension)
{
ImageSource image = null;
string fullName = file + extension;
if(!_images.TryGetValue(fullName, out image))
{
image = new BitmapImage( new Uri("/TalmeVio.Excel.UserInterface.Wpf;component/Resources/" + fullName, UriKind.Relative));
_images.Add(fullName, image);
}
return image;
}
}
}
