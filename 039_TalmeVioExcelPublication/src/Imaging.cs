/*
 * Saves the image on the Windows clipboard to a file without writing the same picture twice.
 * SaveImageFromClipboard takes the first GIF or PNG clipboard format present, in an order set from
 * the workbook's publication options. If neither is present it falls back to the clipboard bitmap,
 * which SaveImage crops to the requested size around its centre. CheckAndSaveImage hashes the
 * encoded image and keeps a map from hash to file name for the life of the instance, so a repeat
 * gets the earlier name instead of a new file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
namespace TalmeVio.Excel.Publication
{

internal class Imaging
{
    private System.Collections.Generic.Dictionary<string, string> m_PublishedImages;

    private TalmeVio.Model.Workbook _workbook;

    private System.Collections.Generic.List<string> _fmts;

    public Imaging(TalmeVio.Model.Workbook workbook)
    {
        _workbook = workbook;

        m_PublishedImages = new System.Collections.Generic.Dictionary<string, string>();

        _fmts = new System.Collections.Generic.List<string>();
        if (_workbook.PublicationOptions.PreferAliasedImages)
        {
            _fmts.Add("GIF");
            _fmts.Add("PNG");
        }
        else
        {
            _fmts.Add("PNG");
            _fmts.Add("GIF");
        }
    }

    /// <summary>
    /// Returns true only when a new file was written; false means no image, an empty crop or a
    /// duplicate, and foundDuplicate marks the last case. Width and Height are passed by value
    /// here, so any clamping in SaveImage is not seen by the caller. clipImageSize is the size
    /// before cropping.
    /// </summary>
    public bool SaveImageFromClipboard(string savePath, ref string FileName, System.Drawing.Imaging.ImageFormat picFormat, int Width, int Height, ref bool foundDuplicate, ref System.Drawing.Size clipImageSize)
    {
        var dataObject = System.Windows.Forms.Clipboard.GetDataObject();
        string[] Formats = Information.IsNothing(dataObject) ? null : dataObject.GetFormats(true);

        if (Information.IsNothing(Formats) == false)
        {
            foreach (string fmt in _fmts)
            {
                if (Formats.Contains(fmt))
                {
                    using (System.IO.MemoryStream memoryStream = (System.IO.MemoryStream)dataObject.GetData(fmt))
                    {
                        using (System.Drawing.Image clipImage = System.Drawing.Image.FromStream(memoryStream))
                        {
                            if (clipImage != null)
                                clipImageSize = clipImage.Size;
                            return SaveImage(savePath, ref FileName, picFormat, ref Width, ref Height, clipImage, false, ref foundDuplicate);
                            //do not resize as will be bad quality as already processed to screen
                        }
                    }
                }
            }

        }
        if (System.Windows.Forms.Clipboard.ContainsImage())
        {
            using (System.Drawing.Image clipImage = System.Windows.Forms.Clipboard.GetImage())
            {
                if (clipImage != null)
                    clipImageSize = clipImage.Size;
                return SaveImage(savePath, ref FileName, picFormat, ref Width, ref Height, clipImage, true, ref foundDuplicate);
                //Need to resize as will not be as bad
            }
        }
        else
        {
            return false;
        }
    }

    private bool SaveImage(string savePath, ref string FileName, System.Drawing.Imaging.ImageFormat picFormat, ref int Width, ref int Height, System.Drawing.Image clipImage, bool resize, ref bool foundDuplicate)
    {
        bool SaveImageRet = default;
        if (clipImage is null)
        {
            System.Windows.Forms.Clipboard.Clear();
            SaveImageRet = false;
        }
        else if (resize & (clipImage.Width != Width | clipImage.Height != Height))
        {
            // Centres the crop: a 110x60 image with a 100x50 request gives offsets 5 and 5. A
            // smaller image gets offset 0 and a clamped size, so a 90-wide image with a 100
            // request gives width 90.
            int xOffset = clipImage.Width - Width;
            xOffset = Conversions.ToInteger(Interaction.IIf(xOffset > 0, xOffset / 2d, 0));
            if (Width + xOffset > clipImage.Width)
                Width = clipImage.Width - xOffset;

            int yOffset = clipImage.Height - Height;
            yOffset = Conversions.ToInteger(Interaction.IIf(yOffset > 0, yOffset / 2d, 0));
            if (Height + yOffset > clipImage.Height)
                Height = clipImage.Height - yOffset;

            var TargetRect = new System.Drawing.Rectangle(xOffset, yOffset, Width, Height);
            // A zero or negative requested size returns false and leaves foundDuplicate as the
            // caller passed it.
            if (TargetRect.Width <= 0 || TargetRect.Height <= 0)
            {
                SaveImageRet = false;
            }
            else
            {
                using (System.Drawing.Image newImage = CropImage(clipImage, TargetRect))
                {
                    return CheckAndSaveImage(savePath, ref FileName, picFormat, newImage, ref foundDuplicate);
                }
            }
        }
        else
        {
            return CheckAndSaveImage(savePath, ref FileName, picFormat, clipImage, ref foundDuplicate);
        }

        return SaveImageRet;


    }

    private static System.Drawing.Image CropImage(System.Drawing.Image img, System.Drawing.Rectangle cropArea)
    {
        System.Drawing.Image CropImageRet;
        // The image is copied into a new Bitmap so Clone can take a region; the copy is disposed
        // and the clone is returned for the caller to dispose.
        using (System.Drawing.Bitmap bmpImage = new System.Drawing.Bitmap(img))
        {
            CropImageRet = bmpImage.Clone(cropArea, bmpImage.PixelFormat);
        }
        return CropImageRet;
    }

    private bool CheckAndSaveImage(string savePath, ref string FileName, System.Drawing.Imaging.ImageFormat picFormat, System.Drawing.Image clipImage, ref bool foundDuplicate)
    {
        byte[] BytesInHash;
        using (var sha = System.Security.Cryptography.SHA256.Create())
        {
            using (var ms = new System.IO.MemoryStream())
            {
                // The hash covers the bytes encoded in picFormat, so the same picture in another
                // format gets a different key.
                clipImage.Save(ms, picFormat);
                BytesInHash = sha.ComputeHash(ms.ToArray());       // This is the way to getting a sha hash from a stream
            }
        };

        {
            string FilenameHash = "";
            string Sep = "";
            // The key is each hash byte in decimal joined by '|', for example "12|0|255|...".
            foreach (byte b in BytesInHash)
            {
                FilenameHash += Sep;
                FilenameHash += b.ToString();
                Sep = "|";
            }

            string found = null;
            if (m_PublishedImages.TryGetValue(FilenameHash, out found) == true)
            {
                // use the existing image saved under its original name
                FileName = found;
                foundDuplicate = true;
                return false;
            }

            // The image is encoded again for the file, and the hash is recorded only after Save
            // returns, so a failed save leaves no entry.
            clipImage.Save(savePath, picFormat);
            // The name stored is the FileName passed in, not savePath, and later duplicates
            // receive this name.
            m_PublishedImages.Add(FilenameHash, FileName);
            foundDuplicate = false;

            return true;
        }
    }
}

}
