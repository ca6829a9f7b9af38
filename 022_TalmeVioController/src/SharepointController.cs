/*
 * Packages report content into a zip archive and either uploads it or returns its bytes, and
 * reverses the process for downloaded reports. Each public Upload/Create pair passes a
 * CreateActions value to a private overload that fixes the entry names for a workbook or an
 * analytics book. That overload hands a list of files, given as disk paths or as byte arrays, to a
 * CreateReport variant that turns it into a callback which fills the archive. The core
 * CreateReport writes the archive to a randomly named file under the temp path given at
 * construction, uploads it through the inherited UploadFile or reads it back, and then deletes it.
 * DownloadReport and the UnZipFile overloads turn an archive into a map from entry name to
 * content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace TalmeVio.Controller
{
    /// <summary>
    /// UploadFile, DownloadFile and DownloadData are not defined here and so come from
    /// WebDavController; this class only builds and unpacks the archives.
    /// </summary>
    public class SharepointController : WebDavController
    {
        /// <summary>
        /// Directory where temporary archives are built and downloads are saved. The parameterless
        /// constructor uses the system temp folder.
        /// </summary>
        private String _tempPath;

        public SharepointController() : this(Path.GetTempPath())
        {
        }

        public SharepointController(String tempPath)
        {
            _tempPath = tempPath;
        }


        public void UploadWorkbook(string website, string destName, string destPath, string strXLSFile,
            string strXmlFile, string strCssFile, List<string> additionalFiles, string description)
        {
            CreateWorkbook(website, destName, destPath, strXLSFile, strXmlFile, strCssFile, additionalFiles, description,
                CreateActions.Upload);
        }

        public byte[] CreateWorkbook(string website, string destName, string destPath, string strXLSFile,
            string strXmlFile, string strCssFile, List<string> additionalFiles, string description)
        {
            return
                (byte[])
                    CreateWorkbook(website, destName, destPath, strXLSFile, strXmlFile, strCssFile, additionalFiles,
                        description, CreateActions.ReadFile);
        }

        /// <summary>
        /// Maps the three path arguments to fixed entry names. The spreadsheet keeps its own
        /// extension under the name workbook, so a file report.xlsx is stored as workbook.xlsx.
        /// </summary>
        private object CreateWorkbook(string website, string destName, string destPath, string strXLSFile,
            string strXmlFile, string strCssFile, List<string> additionalFiles, string description, CreateActions action)
        {
            var filePathsAndNames = new List<Tuple<string, string>>
            {
                Tuple.Create(strXLSFile, "workbook" + Path.GetExtension(strXLSFile)),
                Tuple.Create(strXmlFile, "workbook.xl3xml"),
                Tuple.Create(strCssFile, "workbook.css")
            };

            return CreateReport(website, destName, destPath, filePathsAndNames, additionalFiles, description,
                Model.PublishedFiles.FileFormats.Workbook, action);
        }


        public void UploadWorkbook(string website, string destName, string destPath, byte[] strXLSFile,
            byte[] strXmlFile, byte[] strCssFile, IEnumerable<Tuple<string, byte[]>> additionalFiles,
            string description, string excelFileExtension)
        {
            CreateWorkbook(website, destName, destPath, strXLSFile, strXmlFile, strCssFile, additionalFiles, description,
                excelFileExtension, CreateActions.Upload);
        }


        public byte[] CreateWorkbook(string website, string destName, string destPath, byte[] strXLSFile,
            byte[] strXmlFile, byte[] strCssFile, IEnumerable<Tuple<string, byte[]>> additionalFiles,
            string description, string excelFileExtension)
        {
            return
                (byte[])
                    CreateWorkbook(website, destName, destPath, strXLSFile, strXmlFile, strCssFile, additionalFiles,
                        description, excelFileExtension, CreateActions.ReadFile);
        }

        /// <summary>
        /// Byte-array counterpart of the path-based overload. The bytes carry no file name, so the
        /// spreadsheet's extension is passed in separately and needs its leading dot: ".xlsx" gives
        /// workbook.xlsx.
        /// </summary>
        private object CreateWorkbook(string website, string destName, string destPath, byte[] strXLSFile,
            byte[] strXmlFile, byte[] strCssFile, IEnumerable<Tuple<string, byte[]>> additionalFiles,
            string description, string excelFileExtension, CreateActions action)
        {
            var filePathsAndNames = new List<Tuple<byte[], string>>
            {
                Tuple.Create(strXLSFile, "workbook" + excelFileExtension),
                Tuple.Create(strXmlFile, "workbook.xl3xml"),
                Tuple.Create(strCssFile, "workbook.css")
            };

            return CreateReport(website, destName, destPath, filePathsAndNames, additionalFiles, description,
                Model.PublishedFiles.FileFormats.Workbook, action);
        }

        public void UploadAnalyticsbook(string website, string destName, string destPath, string strXmlFile,
            string description)
        {
            CreateAnalyticsbook(website, destName, destPath, strXmlFile, description, CreateActions.Upload);
        }

        public byte[] CreateAnalyticsbook(string website, string destName, string destPath, string strXmlFile,
            string description)
        {
            return
                (byte[]) CreateAnalyticsbook(website, destName, destPath, strXmlFile, description, CreateActions.ReadFile);
        }

        /// <summary>
        /// An analytics book holds only its XML, stored as analyticsbook.xl3xml, with no additional
        /// files.
        /// </summary>
        private object CreateAnalyticsbook(string website, string destName, string destPath, string strXmlFile,
            string description, CreateActions action)
        {
            var filePathsAndNames = new List<Tuple<string, string>>
            {
                Tuple.Create(strXmlFile, "analyticsbook.xl3xml")
            };

            return CreateReport(website, destName, destPath, filePathsAndNames, null, description,
                Model.PublishedFiles.FileFormats.Analyticsbook, action);
        }


        public void UploadAnalyticsbook(string website, string destName, string destPath, byte[] strXmlFile,
            string description)
        {
            CreateAnalyticsbook(website, destName, destPath, strXmlFile, description, CreateActions.Upload);
        }

        public byte[] CreateAnalyticsbook(string website, string destName, string destPath, byte[] strXmlFile,
            string description)
        {
            return
                (byte[]) CreateAnalyticsbook(website, destName, destPath, strXmlFile, description, CreateActions.ReadFile);
        }

        private object CreateAnalyticsbook(string website, string destName, string destPath, byte[] strXmlFile,
            string description, CreateActions action)
        {
            var filePathsAndNames = new List<Tuple<byte[], string>>
            {
                Tuple.Create(strXmlFile, "analyticsbook.xl3xml")
            };

            return CreateReport(website, destName, destPath, filePathsAndNames, null, description,
                Model.PublishedFiles.FileFormats.Analyticsbook, action);
        }

        /// <summary>
        /// Entries whose path is null are skipped. Additional files are stored flat under their
        /// file name only; a repeated name gets a numeric suffix so entries stay unique.
        /// </summary>
        private object CreateReport(string website, string destName, string destPath,
            List<Tuple<string, string>> filePathsAndNames, List<string> additionalFiles,
            string description, Model.PublishedFiles.FileFormats format, CreateActions action)
        {
            return CreateReport(website, destName, destPath, zip =>
            {
                foreach (
                    var filePathsAndName in filePathsAndNames.Where(filePathsAndName => filePathsAndName.Item1 != null)
                    )
                {
                    // Backslashes in entry names become forward slashes, since zip entry paths use
                    // forward slashes.
                    zip.CreateEntryFromFile( filePathsAndName.Item1,
                        filePathsAndName.Item2.Replace('\\', '/'));
                }

                if (additionalFiles != null && additionalFiles.Count > 0)
                {
                    var usedNames = new HashSet<string>();
                    foreach (
                        var file in additionalFiles)
                    {
                        var entryName = Path.GetFileName(file);
                        // For example, two additional files both named data.csv become the entries
                        // data.csv and data (2).csv, and a third becomes data (3).csv.
                        for (var i = 2; !usedNames.Add(entryName); i++)
                        {
                            entryName = Path.GetFileNameWithoutExtension(file) + " (" + i + ")" +
                                        Path.GetExtension(file);
                        }
                        zip.CreateEntryFromFile(file, entryName);
                    }
                }
            }, description, format, action);
        }


        /// <summary>
        /// Byte-based counterpart. Null contents among the fixed files are skipped, while
        /// additional files are written under the names they carry, with repeated names left as
        /// they are.
        /// </summary>
        private object CreateReport(string website, string destName, string destPath,
            List<Tuple<byte[], string>> filesAndNames, IEnumerable<Tuple<string, byte[]>> additionalFiles,
            string description, Model.PublishedFiles.FileFormats format, CreateActions action)
        {
            return CreateReport(website, destName, destPath, zip =>
            {
                foreach (var fileAndName in filesAndNames.Where(fileAndName => fileAndName.Item1 != null))
                {
                    AddEntry(zip, fileAndName.Item2, fileAndName.Item1);
                }

                if (additionalFiles != null)
                {
                    foreach (
                        var file in additionalFiles)
                    {
                        AddEntry(zip, file.Item1, file.Item2);
                    }
                }
            }, description, format, action);
        }

        /// <summary>
        /// Builds the archive once and then acts on it. Upload appends the extension for format to
        /// destName, sends the file to destPath on website and returns null; ReadFile returns the
        /// archive bytes; any other action throws. The temporary archive is deleted once the action
        /// has finished.
        /// </summary>
        private object CreateReport(string website, string destName, string destPath,
            Action<ZipArchive> addFiles, string description, Model.PublishedFiles.FileFormats format, CreateActions action)
        {
            var tempReportPath = SaveTempReport(addFiles, description);
            object result;
            switch (action)
            {
                case CreateActions.Upload:
                    destName = destName + "." + Model.PublishedFiles.FileFormat.GetFileExtension(format);
                    UploadFile(website, destPath, destName, tempReportPath);
                    result = null;
                    break;
                case CreateActions.ReadFile:
                    result = File.ReadAllBytes(tempReportPath);
                    break;
                default:
                    throw new ArgumentException();
            }
            File.Delete(tempReportPath);


            return result;
        }

        /// <summary>
        /// Creates the archive at a random file name so each build gets its own file, and lets the
        /// callback add the content entries. When a description is given, it is added as
        /// description.txt encoded as UTF-16. The archive is complete only once the using block
        /// disposes it, which is why the path is returned after that point.
        /// </summary>
        private String SaveTempReport(Action<ZipArchive> addFiles, string description)
        {
            var binDest = Path.Combine(_tempPath, Path.GetRandomFileName());

            using (var zip = ZipFile.Open(binDest, ZipArchiveMode.Create))
            {
                addFiles(zip);

                if (!String.IsNullOrEmpty(description))
                {
                    var buffer = Encoding.Unicode.GetBytes(description);
                    AddEntry(zip, "description.txt", buffer);
                }
            }

            return binDest;
        }



        /// <summary>
        /// Writes the content as a new entry in one call. The entry stream is disposed before the
        /// next entry is created, because a ZipArchive in Create mode allows only one entry stream
        /// open at a time.
        /// </summary>
        private static void AddEntry(ZipArchive zip, string entryName, byte[] content)
        {
            using (var file = zip.CreateEntry(entryName.Replace('\\', '/')).Open())
            {
                file.Write(content, 0, content.Length);
            }
        }


        /// <summary>
        /// Downloads the archive at url into the temp directory and unpacks it into memory, keyed
        /// by entry name.
        /// </summary>
        public Dictionary<String, Byte[]> DownloadReport(String url)
        {
            string tempDirectory = _tempPath + "\\";
            string strTempFile = DownloadFile(url, tempDirectory);

            return UnZipFile(strTempFile);
        }

        public Dictionary<String, Byte[]> UnZipFile(Byte[] zipContent)
        {
            using (MemoryStream streamTempZip = new MemoryStream(zipContent))
            {
                using (var zip = new ZipArchive(streamTempZip, ZipArchiveMode.Read))
                {
                    return UnZipFile(zip);
                }
            }
        }

        public Dictionary<String, Byte[]> UnZipFile(String strTempFile)
        {
            using (var zip = ZipFile.OpenRead(strTempFile))
            {
                return UnZipFile(zip);
            }
        }

        /// <summary>
        /// Reads every entry fully into memory. Keys are entry FullName values, so paths inside the
        /// archive keep their folders.
        /// </summary>
        private static Dictionary<string, byte[]> UnZipFile(ZipArchive zip)
        {
            var ret = new Dictionary<string, byte[]>();
            foreach (var entry in zip.Entries)
            {
                using (var source = entry.Open())
                using (var destination = new MemoryStream())
                {
                    source.CopyTo(destination);
                    ret.Add(entry.FullName, destination.ToArray());
                }
            }

            return ret;
        }

        /// <summary>
        /// Fetches a file's raw bytes and decodes them as UTF-8 text. Trailing slashes are trimmed
        /// from website before path is appended, so path is expected to begin with its own slash: a
        /// site ending in "/" plus "/lib/a.xml" yields the site followed by "/lib/a.xml".
        /// </summary>
        public string GetFileXml(string website, string path)
        {
            byte[] bytes = DownloadData(website.TrimEnd(new[] { '/' }) + path);
            return new UTF8Encoding().GetString(bytes);
        }

        /// <summary>
        /// Selects whether a built archive is uploaded or returned as bytes.
        /// </summary>
        private enum CreateActions
        {
            Upload,
            ReadFile
        }
    }
}
