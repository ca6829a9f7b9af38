/*
 * Copies an Excel 2003 XML spreadsheet into a new file. Inside each open Data or ss:Data element,
 * the text is replaced by its character count, text inside QueryTable elements is copied
 * unchanged, and all other text between tags is dropped. ConvertExcelXml reads the input in
 * 1024-character blocks and passes each character through a state machine whose flags live in
 * fields, so a tag split across two blocks is still handled. BeginReadTag, BeginReadContent and
 * EndReadContent switch between collecting a tag name and collecting content. m_Nest records each
 * tag name's last open or closed state, which decides how content is treated.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
namespace TalmeVio.Excel.Publication
{

///<summary>Helper class to process the Excel 2003 XML, writing the length of cell data in place of the data</summary>
public class ExcelXmlHelper
{
    /// <summary>
    /// True only while a tag name is being collected; after the name ends, the attributes are
    /// echoed with both this flag and m_ReadingContent false.
    /// </summary>
    private bool m_ReadingTag;
    private bool m_TagIsClose;
    private bool m_ReadingContent;
    private StringBuilder m_TagName;
    private StringBuilder m_Content;
    private ContentHandling m_Handling;
    /// <summary>
    /// None drops content, Count writes only its length, Text copies it as read.
    /// </summary>
    private enum ContentHandling
    {
        None,
        Count,
        Text
    }
    /// <summary>
    /// Holds the latest open (true) or closed (false) state per tag name, not a depth count, so
    /// repeated nesting of the same name is not tracked.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, bool> m_Nest;

    private const int BlockSize = 1024;
    public ExcelXmlHelper()
    {
    }

    /// <summary>
    /// Runs at the start of each conversion so one instance can convert several files; m_TagName
    /// stays null until the first '&lt;' starts a tag.
    /// </summary>
    private void ResetVars()
    {
        m_ReadingTag = false;
        m_TagIsClose = false;
        m_ReadingContent = false;
        m_TagName = null;
        m_Content = null;
        m_Handling = ContentHandling.None;
        m_Nest = new System.Collections.Generic.Dictionary<string, bool>();
    }

    public void ConvertExcelXml(string InputFile, string OutputFile)
    {

        char fChar = Convert.ToChar(0);
        char TheChar = Convert.ToChar(0);
        // Set at the first '<' and never cleared, so anything before the first tag is not written
        // and everything after it is echoed unless the content branch turns echo off.
        bool inTag = false;
        bool writeChar = false;


        ResetVars();

        char[] buffer = new char[BlockSize + 1];
        int count;
        using (StreamReader fIn = new StreamReader(InputFile))
        {
            using (StreamWriter fOut = new StreamWriter(OutputFile, false))
            {
                count = fIn.Read(buffer, 0, BlockSize);
                while (count > 0)
                {
                    for (int i = 0, loopTo = count - 1; i <= loopTo; i++)
                    {
                        TheChar = buffer[i];

                        writeChar = inTag;
                        if (m_ReadingTag)
                        {
                            if (TheChar == '>')
                            {
                                // A name ended directly by '>': '<Row>' marks Row open, '</Row>'
                                // marks Row closed, then content reading starts.
                                m_Nest[m_TagName.ToString()] = !m_TagIsClose;
                                m_ReadingTag = false;
                                BeginReadContent();
                            }
                            else if (TheChar == '/')
                            {
                                // A '/' straight after '<' marks a close tag. Anywhere else it
                                // marks a self-closing tag, which is recorded as closed here, and
                                // the rest of that tag is echoed as is.
                                if (Conversions.ToString(fChar).CompareTo("<") == 0)
                                {
                                    m_TagIsClose = true;
                                }
                                else
                                {
                                    m_ReadingTag = false;                                   //not a close tag
                                    m_Nest[m_TagName.ToString()] = false;       //is a self-closing tag
                                }
                            }
                            else if (Char.IsWhiteSpace(TheChar))
                            {
                                // Whitespace ends the name, so '<Data ss:Type="String">' marks
                                // Data open and the attributes are echoed through the last branch
                                // below until '>'.
                                m_ReadingTag = false;
                                m_Nest[m_TagName.ToString()] = true;
                            }
                            else
                            {
                                m_TagName.Append(TheChar);
                            }
                        }
                        else if (m_ReadingContent)
                        {
                            // The '<' that ends content first flushes the collected result and
                            // then begins the next tag, and the caller echoes the '<' afterwards,
                            // so '<Data>Hello</Data>' becomes '<Data>5</Data>'.
                            if (Conversions.ToString(TheChar).CompareTo("<") == 0)
                            {
                                EndReadContent(fOut);
                            }
                            else
                            {
                                if (m_Handling == ContentHandling.Text || m_Handling == ContentHandling.Count)
                                    m_Content.Append(TheChar);     //Store the contents
                                // Content is never echoed directly, so whitespace between tags is
                                // dropped along with other untracked text.
                                writeChar = false;
                            }
                        }
                        else
                        {
                            switch (TheChar)
                            {
                                case '<':
                                    {
                                        BeginReadTag();
                                        if (!inTag)
                                        {
                                            inTag = true;
                                            writeChar = true;
                                        }

                                        break;
                                    }
                                case '>':
                                    {
                                        // A '/>' after attributes, as in '<Cell ss:Index="2"/>',
                                        // leaves Cell marked closed before content reading starts.
                                        if (fChar == '/')
                                            m_Nest[m_TagName.ToString()] = false;
                                        BeginReadContent();
                                        break;
                                    }
                                default:
                                    {
                                        break;
                                    }
                            }
                        }
                        if (writeChar)
                        {
                            fOut.Write(TheChar);
                        }
                        fChar = TheChar;
                    }
                    // Field state and fChar carry over to the next block, so nothing is reset
                    // between reads.
                    count = fIn.Read(buffer, 0, BlockSize);
                }
            }
        }

    }

    private void BeginReadTag()
    {
        m_ReadingContent = false;
        m_ReadingTag = true;
        m_TagIsClose = false;
        m_TagName = new StringBuilder();
    }
    private void BeginReadContent()
    {
        m_ReadingContent = true;

        // Data is checked before QueryTable, so content in an open Data is counted even within a
        // QueryTable, while content of any other tag nested in an open QueryTable is copied as
        // text.
        if (InTag("Data") | InTag("ss:Data"))
        {
            m_Handling = ContentHandling.Count;
            m_Content = new StringBuilder();
        }
        else if (InTag("QueryTable"))
        {
            m_Handling = ContentHandling.Text;
            m_Content = new StringBuilder();
        }
        else
        {
            m_Handling = ContentHandling.None;
        }


    }
    private void EndReadContent(StreamWriter fOut)
    {
        // Empty Data content writes nothing rather than "0". For example, "A&amp;B" is unescaped
        // to "A&B" and written as "3", if the helper decodes entities. If unescaping throws, the
        // raw escaped length is used.
        if (m_Handling == ContentHandling.Count && m_Content != null && m_Content.Length > 0)
        {
            string CheckString;
            try
            {
                CheckString = Xml.Validation.UnescapeUnicode(m_Content.ToString());
            }
            catch (Exception ex)
            {
                CheckString = m_Content.ToString();
            }

            fOut.Write(CheckString.Length.ToString());
        }
        else if (m_Handling == ContentHandling.Text)
        {
            // Text content is written exactly as read, entities included.
            fOut.Write(m_Content.ToString());
        }
        // Content reading ends only at '<', so a new tag begins here; text after the last '>' in
        // the file never reaches this point and is not written.
        BeginReadTag();
    }

    private bool InTag(string s)
    {
        if (m_Nest.TryGetValue(s, out bool InTag))
        {
            return InTag;
        }
        else
        {
            return false;
        }
    }
}




}
