/*
 * Opens an .xlsx package read-only and walks each worksheet listed in the workbook part, handing
 * each sheet to a callback that collects results into a caller-owned list. Two ReadWorkbook
 * overloads form the shared path. The inner one finds the workbook through the package root's
 * officeDocument relationship and resolves each sheet by its relationship id. The outer one also
 * loads the sheet as XML. Public methods gather header and footer images from the legacy VML
 * drawing, gather background pictures, or list sheets whose raw bytes contain a function marker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Text;
using System.Xml;


namespace TalmeVio.Excel.Publication
{
    public class XlsxParser
    {
        private const string documentRelationshipType = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument";
        private const string worksheetSchema = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private const string sharedStringSchema = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private const string vmlSchema = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/vmlDrawing";
        private const string vmlVmlSchema = "urn:schemas-microsoft-com:vml";
        private const string vmlOfficeSchema = "urn:schemas-microsoft-com:office:office";
        private const string vmlExcelSchema = "urn:schemas-microsoft-com:office:excel";

        /// <summary>
        /// There are two name tables, each with its own namespace manager. One binds d and s for
        /// workbook and sheet queries, and the other binds v, o and x for VML drawing queries;
        /// every XPath query depends on these prefixes.
        /// </summary>
        private NameTable ntManager;
        private NameTable ntVmlMan;
        private XmlNamespaceManager nsManager;
        private XmlNamespaceManager nsVmlMan;

        /// <summary>
        /// GetEncoding fills this on its first call, and every later call on this instance reuses
        /// it.
        /// </summary>
        private Encoding encoding;
        public XlsxParser()
        {
            ntManager = new NameTable();
            nsManager = new XmlNamespaceManager(ntManager);
            nsManager.AddNamespace("d", worksheetSchema);
            nsManager.AddNamespace("s", sharedStringSchema);

            ntVmlMan = new NameTable();
            nsVmlMan = new XmlNamespaceManager(ntVmlMan);
            nsVmlMan.AddNamespace("v", vmlVmlSchema);
            nsVmlMan.AddNamespace("o", vmlOfficeSchema);
            nsVmlMan.AddNamespace("x", vmlExcelSchema);
        }
        /// <summary>
        /// Returns one (sheet name, shape id, image) entry per header or footer image. The list is
        /// empty when the file has no workbook part or no sheet has such images.
        /// </summary>
        public List<Tuple<String, String, Image>> GetHeaderAndFooterImages(String path)
        {
            List<Tuple<String, String, Image>> ret = new List<Tuple<String, String, Image>>();

            ReadWorkbook(path, (p, pp, x, sn) =>
            {
                AddHeadFootImages(p, pp, x, sn, ret);
            });

            return ret;
        }

        private void AddHeadFootImages(Package xlPackage, PackagePart sheetPart, XmlDocument sheetDoc, string sheetName, List<Tuple<String, String, Image>> ret)
        {
            // A sheet without this element has no header/footer drawing and adds nothing to the
            // list.
            var hfEl = (XmlElement)sheetDoc.DocumentElement.SelectSingleNode("d:legacyDrawingHF", nsManager); // Header Footer Legacy Drawing

            if (hfEl != null)
            {
                var relId = hfEl.GetAttribute("r:id"); ;

                if (!string.IsNullOrEmpty(relId))
                {
                    PackagePart vmlPart = FollowRelationship(xlPackage, sheetPart, relId);

                    // Only the direct v:shape children of the VML root element are inspected
                    // below.
                    XmlDocument vmlDoc = new XmlDocument(ntManager);
                    vmlDoc.Load(vmlPart.GetStream());

                    foreach (XmlElement shape in vmlDoc.DocumentElement.SelectNodes("v:shape", nsVmlMan))
                    {
                        var shapeId = shape.GetAttribute("id");
                        // Only these six shape ids are kept, covering the left, center and right
                        // positions of the header (H) and footer (F).
                        if (shapeId == "LH" || shapeId == "CH" || shapeId == "RH" || shapeId == "LF" || shapeId == "CF" || shapeId == "RF")
                        {
                            var imageVml = (XmlElement)shape.SelectSingleNode("v:imagedata", nsVmlMan);
                            if (imageVml != null)
                            {
                                // The image relationship id is on v:imagedata in the office
                                // namespace. It is resolved against the VML part, not the sheet.
                                var imageRelId = imageVml.GetAttribute("o:relid");

                                if (!string.IsNullOrEmpty(imageRelId))
                                {
                                    PackagePart imagePart = FollowRelationship(xlPackage, vmlPart, imageRelId);
                                    byte[] bytes;

                                    // The bytes are copied fully into memory, so the image
                                    // outlives the package, which is disposed when ReadWorkbook
                                    // returns.
                                    using (System.IO.Stream s = imagePart.GetStream())
                                    {
                                        using (var ms = new MemoryStream())
                                        {
                                            s.CopyTo(ms);
                                            bytes = ms.ToArray();
                                        }
                                    }

                                    // The name is a fresh GUID plus the part's extension. For
                                    // example, /xl/media/image1.png gives a name ending in .png,
                                    // so images from parts with the same file name still get
                                    // distinct names.
                                    Image image = new Image
                                    {
                                        Name = Guid.NewGuid().ToString() + Path.GetExtension(imagePart.Uri.ToString()),
                                        Bitmap = bytes
                                    };

                                    ret.Add(Tuple.Create(sheetName, shape.GetAttribute("id"), image));
                                }
                            }
                        }
                    }
                }

            }
        }
        /// <summary>
        /// Returns one (sheet name, image) pair per sheet that has a background picture.
        /// </summary>
        public List<Tuple<String, Image>> GetBackgroundImages(String path)
        {
            List<Tuple<String, Image>> ret = new List<Tuple<String, Image>>();

            ReadWorkbook(path, (p, pp, x, sn) => {
                AddBackgroundImages(p, pp, x, sn, ret);
            });

            return ret;
        }

        /// <summary>
        /// Searches the raw bytes of each sheet part instead of parsing it as XML. Sheets are added
        /// in workbook order, and the Contains check adds each sheet name at most once.
        /// </summary>
        public List<string> GetSingleFunctionSheets(string path)
        {
            List<string> sheets = new List<string>();
            ReadWorkbook(path, (p, pp, sn) =>
            {
                // A result above -1 counts as a match. The package's detected encoding is passed
                // along for the search.
                if (StreamExtensions.Seek(pp.GetStream(), "_xlfn.SINGLE", GetEncoding(p)) > -1)
                {
                    if (!sheets.Contains(sn))
                        sheets.Add(sn);
                }
            });
            return sheets;
        }

        /// <summary>
        /// SelectSingleNode takes at most one d:picture element per sheet. Its r:id points from the
        /// sheet to the background image part.
        /// </summary>
        private void AddBackgroundImages(Package xlPackage, PackagePart sheetPart, XmlDocument sheetDoc, string sheetName, List<Tuple<String, Image>> ret)
        {
            //PICTURE
            var picEl = (XmlElement)sheetDoc.DocumentElement.SelectSingleNode("d:picture", nsManager); // Background

            if (picEl != null)
            {
                var relId = picEl.GetAttribute("r:id");

                if (!string.IsNullOrEmpty(relId))
                {
                    PackagePart pp = FollowRelationship(xlPackage, sheetPart, relId);

                    byte[] bytes;

                    using (System.IO.Stream s = pp.GetStream())
                    {
                        using (var ms = new MemoryStream())
                        {
                            s.CopyTo(ms);
                            bytes = ms.ToArray();
                        }
                    }
                    var image = new Image
                    {
                        Name = Guid.NewGuid().ToString() + Path.GetExtension(pp.Uri.ToString()),
                        Bitmap = bytes
                    };
                    ret.Add(Tuple.Create(sheetName, image));
                }
            }
        }
        /// <summary>
        /// Loads each sheet part into an XmlDocument that shares ntManager, then invokes the
        /// action, so callers' XPath queries run on a parsed document.
        /// </summary>
        private void ReadWorkbook(String path, Action<Package, PackagePart, XmlDocument, string> action)
        {
            ReadWorkbook(path, (p, pp, sn) =>
            {
                XmlDocument sheetDoc = new XmlDocument(ntManager);
                sheetDoc.Load(pp.GetStream());

                action(p, pp, sheetDoc, sn);
            });
        }

        /// <summary>
        /// The package is disposed when the sheet loop ends, so each action must finish with its
        /// parts before returning.
        /// </summary>
        private void ReadWorkbook(String path, Action<Package, PackagePart, string> action)
        {
            using (var pk = Package.Open(path, FileMode.Open, FileAccess.Read))
            {
                PackagePart xlWorkbook = null;
                Uri xlWorkbookUri = null;
                //Search for a relationship from the package root to a part of type "officeDocument"
                foreach (PackageRelationship relationship in pk.GetRelationshipsByType(documentRelationshipType))
                {
                    //Get part URI
                    xlWorkbookUri = PackUriHelper.ResolvePartUri(new Uri("/", UriKind.Relative), relationship.TargetUri);
                    // The target is relative to the package root, so "/" is the base. For example,
                    // target xl/workbook.xml resolves to /xl/workbook.xml.
                    xlWorkbook = pk.GetPart(xlWorkbookUri);

                    break;//Workbook only have one "officeDocument" relationship
                }

                // With no officeDocument relationship, no sheet is visited and callers return
                // their empty lists.
                if (xlWorkbook == null)
                    return;

                XmlDocument xlWorkbookDoc = new XmlDocument();
                xlWorkbookDoc.Load(xlWorkbook.GetStream());

                // Sheets are visited in the order the workbook lists them. The name attribute is
                // the tab name passed to the action.
                foreach (XmlElement xlSheet in xlWorkbookDoc.SelectNodes("//d:sheet", nsManager))
                {
                    //get sheet name
                    var sheetName = xlSheet.GetAttribute("name");
                    //get sheet rel id
                    var sheetRelId = xlSheet.GetAttribute("r:id");
                    //follow rel id
                    PackagePart sheet = FollowRelationship(pk, xlWorkbook, sheetRelId);

                    action(pk, sheet, sheetName);
                }
            }
        }
        /// <summary>
        /// Returns the encoding reported by the first part that can be read as XML, and falls back
        /// to UTF-8 when no part gives one.
        /// </summary>
        private Encoding GetEncoding(Package p)
        {
            if (encoding == null)
            {
                // we have to check all parts for their encoding declaration.  It is not enough to check 
                // just a few of them since someone could have hand created the package and added the part
                // with the encoding as the last part we read. This iterates over all parts, but likely
                // will only read the first one since it is going to have the encoding (if any).
                foreach (var part in p.GetParts())
                {
                    // Parts that cannot be read as XML throw, and the empty catch skips them.
                    try
                    {
                        using (var xtr = new XmlTextReader(part.GetStream()))
                        {
                            // With a null resolver, the reader does not fetch external DTDs or
                            // entities.
                            xtr.XmlResolver = null;
                            // Moving to the content reads past the XML declaration, so Encoding
                            // reflects what the part declares or what was detected.
                            xtr.MoveToContent();
                            // pull off the encoding specified from the part.
                            encoding = xtr.Encoding;

                            if (encoding != null)
                            {
                                break;
                            }
                        }
                    }
                    catch { }
                }

                // just make encoding "something", UTF8 is a good default.
                if (encoding == null)
                    encoding = Encoding.UTF8;  // our default
            }
            return encoding;
        }

        /// <summary>
        /// Looks up relId on the source part and resolves its target relative to that part's URI.
        /// For example, from /xl/workbook.xml the target worksheets/sheet1.xml becomes
        /// /xl/worksheets/sheet1.xml.
        /// </summary>
        private PackagePart FollowRelationship(Package pk, PackagePart from, string relId)
        {
            var rel = from.GetRelationship(relId);

            //get sheet URI
            var sheetUri = PackUriHelper.ResolvePartUri(from.Uri, rel.TargetUri);
            //get sheet (part)
            return pk.GetPart(sheetUri);
        }
    }
}
