/*
 * Loads a Proclarity briefing book and its pages into an in-memory model, choosing the route by
 * the import file's extension. A .xml file is parsed as the book, and each page is then read from
 * its own file named by the page's HRef. Any other file is read as text, and regular expressions
 * cut the book element and the page elements out of it before they are parsed. In both routes the
 * book is read first, because its parsed page list decides which XML goes into which page object.
 * AddConnection only touches the workbook passed to the constructor.
 */
using System;
using System.Collections.Generic;
using Model = TalmeVio.Model;
using System.IO;
using System.Text.RegularExpressions;
using System.Linq;
using TalmeVio.Xml.Serialization;
using System.Xml;
using TalmeVio.Controller;
using TalmeVio.Model.Import.Proclarity;
using TalmeVio.Data;
using BriefingBook = TalmeVio.Model.Import.Proclarity.BriefingBook;
namespace TalmeVio.Controller.Import
{
    public class ImportProclarityController
    {

        private Model.Import.Proclarity.BriefingBook _briefingBook;
        private Model.Workbook _workbook;

        public Model.Import.Proclarity.BriefingBook BriefingBook
        {
            get { return _briefingBook; }
        }

        public ImportProclarityController(string strImportFile, Model.Workbook Wb)
        {
            _briefingBook = new Model.Import.Proclarity.BriefingBook();
            _workbook = Wb;

            // The extension test ignores case, so "Book.XML" also takes the separate-files route.
            // Any other extension, or none, is treated as one text file.
            if (Path.GetExtension(strImportFile).ToLower() == ".xml")
            {
                ReadBriefingBookXML(strImportFile);
            }
            else
            {
                ReadBriefingBook(strImportFile);
            }

        }

        private void ReadBriefingBook(string strImportFile)
        {
            string strBriefingBookXML = File.ReadAllText(strImportFile);

            // ExtractXML matches greedily, so bb.Value runs from the first BriefingBook3 opening
            // tag to the last tag with that name in the file. That can take in content after the
            // book's own closing tag.
            Match bb = ExtractXML("BriefingBook3", strBriefingBookXML);

            if (bb.Success)
            {
                string briefingBook3XML = bb.Value;

                string[] parts = Regex.Split(briefingBook3XML, "</BriefingBook3>");
                // When the match holds two or more closing tags, the text is cut back to the first
                // one. For example, "<BriefingBook3>A</BriefingBook3>B</BriefingBook3>" splits
                // into three parts, and only "<BriefingBook3>A</BriefingBook3>" is kept. A single
                // closing tag at the end gives two parts, and the text stays as it is.
                if (parts.Count() > 2)
                {
                    briefingBook3XML = parts[0] + "</BriefingBook3>";
                }

                // Read the BriefingBook
                using (StringReader seatOwnedRecordStream = new StringReader(briefingBook3XML))
                {
                    using (XmlReader seatOwnedXMLReader = XmlReader.Create(seatOwnedRecordStream))
                    {
                        // The extracted text begins at the BriefingBook3 tag, so one Read puts the
                        // reader on that element before ReadXml runs.
                        seatOwnedXMLReader.Read();
                        _briefingBook.ReadXml(seatOwnedXMLReader);
                    }
                }

                // Page elements are searched in the whole file text, not only in the book
                // fragment. The lazy match stops at the nearest closing tag, so each match is one
                // page element, in file order.
                Regex regex = new Regex("<BriefingPage3(.*?)</BriefingPage3>", RegexOptions.Singleline);

                bool bHasNames = false;
                MatchCollection matches = regex.Matches(strBriefingBookXML);
                List<string> strMatchesConverted = new List<string>();
                foreach (Match match in matches)
                {
                    string iMatch = match.ToString();
                    strMatchesConverted.Add(iMatch);

                    // Find if have got a Name attribute to match to
                    if (bHasNames == false && iMatch.Contains("BriefingPage3 Name="))
                    {
                        bHasNames = true;
                    }
                }


                // Read the pages
                int intPageCount = 0;

                // Get the list of clients
                Match clients = ExtractXML("Clients", strBriefingBookXML);
                List<string> ClientMatchList = new List<string>();

                if (clients.Success)
                {
                    using (StringReader seatOwnedRecordStream = new StringReader(clients.Value))
                    {
                        using (XmlReader seatOwnedXMLReader = XmlReader.Create(seatOwnedRecordStream))
                        {
                            while (seatOwnedXMLReader.Read())
                            {
                                if (seatOwnedXMLReader.LocalName == "Client")
                                {
                                    ClientMatchList.Add(seatOwnedXMLReader.GetAttribute("CUID"));
                                }
                            }

                        }
                    }
                }

                // Order the page list by page number
                List<Page> sortedList = _briefingBook.Pages.OrderBy(page => page.PageNumber).ToList();

                // When any page element carries a Name attribute, each parsed page finds its XML
                // by Name, then by Caption. Otherwise it goes by position: the page with the n-th
                // lowest PageNumber takes the n-th page element in the file. Pages whose XML is
                // not found keep only what the book gave them.
                foreach (Page importPage in _briefingBook.Pages)
                {
                    string pageXML = null;

                    // Find the page XML
                    if (bHasNames == true)
                    {
                        pageXML = strMatchesConverted.Find(xml => xml.Contains("BriefingPage3 Name=\"" + importPage.Name + "\""));
                        if (string.IsNullOrEmpty(pageXML))
                        {
                            // The caption fallback takes the first page element with an equal
                            // Caption attribute, so two unnamed-match pages with the same caption
                            // both read that element.
                            pageXML = strMatchesConverted.Find(xml => xml.Contains(" Caption=\"" + importPage.Caption + "\""));
                        }
                    }
                    else
                    {
                        int idxClient = sortedList.IndexOf(importPage);
                        pageXML = strMatchesConverted[idxClient];
                    }

                    if (!string.IsNullOrEmpty(pageXML))
                    {
                        using (StringReader seatOwnedRecordStream = new StringReader(pageXML))
                        {
                            using (XmlReader seatOwnedXMLReader = XmlReader.Create(seatOwnedRecordStream))
                            {
                                seatOwnedXMLReader.Read();
                                importPage.ReadXml(seatOwnedXMLReader);
                            }
                        }
                        intPageCount++;
                    }

                }

            }

        }

        private Match ExtractXML(string strTag, string strStringToCheck)
        {

            // The tag name goes into the pattern as is and also names the capture group. The
            // greedy (.*) with Singleline spans line breaks and ends at the last later tag with
            // that name. Because <[\s/]* also accepts an opening tag, that last tag may be an
            // opening one. When the tag is absent the Match is unsuccessful, which callers check
            // through Success.
            Regex regex = new Regex(@"<\s*" + strTag + @"[^>]*>(?<" + strTag + @">(.*))<[\s/]*" + strTag + @"[^>]*>",
                                                RegexOptions.Singleline);
            return regex.Match(strStringToCheck);
        }

        private void ReadBriefingBookXML(string strImportFile)
        {

            using (XmlTextReader importStream = new XmlTextReader(strImportFile))
            {
                // With XmlResolver set to null the reader does not fetch external entities or DTDs
                // named in the book file.
                importStream.XmlResolver = null;
                importStream.Read();

                _briefingBook.ReadXml(importStream);
            }

            // The trailing separator makes the prefix end at a folder boundary. A page resolving
            // into a sibling folder such as "Books2" therefore does not pass as inside "Books".
            string importFolder = Path.GetFullPath(Path.GetDirectoryName(strImportFile) + "\\");

            foreach (Page importPage in _briefingBook.Pages)
            {
                string pagePath = Path.GetFullPath(Path.GetDirectoryName(strImportFile) + "\\" + importPage.HRef);
                // GetFullPath collapses ".." segments, so an HRef like "..\other.xml" resolves
                // outside the folder. The whole import then stops with InvalidDataException before
                // that file is opened. The comparison ignores case.
                if (!pagePath.StartsWith(importFolder, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Briefing page '" + importPage.HRef + "' is not inside the briefing book folder.");
                }

                using (XmlTextReader pageStream = new XmlTextReader(pagePath))
                {
                    pageStream.XmlResolver = null;
                    pageStream.Read();

                    importPage.ReadXml(pageStream);
                }
            }
        }

        public Connection AddConnection(Page page)
        {
            // Returns null when the page has no connection or its server is blank. A workbook
            // connection equal under == to the page's one is returned as is, so it is not added a
            // second time.
            if (page.Connection != null)
            {
                foreach (Connection conn in _workbook.Connections)
                {
                    if (conn == page.Connection)
                    {
                        return conn;
                    }
                }

                if (!string.IsNullOrWhiteSpace(page.Connection.Server.Value))
                {
                    int intID = _workbook.GetAvailableConnectionID();

                    // The new connection copies type, server, database and cube from the page's
                    // one. It takes the workbook's next available ID and is added to the
                    // workbook's collection before being returned.
                    Connection cabibConn = new Connection(page.Connection.Type,
                                              page.Connection.Server,
                                              page.Connection.Database,
                                              page.Connection.Cube);
                    cabibConn.Id = intID;

                    _workbook.Connections.Add(cabibConn);
                    return cabibConn;
                }

            }

            return null;

        }
    }
}
