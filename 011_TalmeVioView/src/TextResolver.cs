/*
 * Expands %reference% placeholders in text through a caller-supplied resolver, and formats numbers
 * with a culture and a format string converted from Excel or OLAP notation.
 * ResolveExcelPlaceholders joins these for a workbook: it makes a fresh resolver of the same kind,
 * evaluates each placeholder as a range on the active sheet, and substitutes the range's text.
 * HtmlTextResolver HTML-encodes substituted values and can extract a document's body content.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using TalmeVio.Model;
using TalmeVio.Resources;

namespace TalmeVio.View
{
    public class TextResolver
    {
        /// <summary>
        /// When true, FormatNumber uses format strings as .NET format strings without converting
        /// them.
        /// </summary>
        public bool FormatStringsConvertedToDotNet {
            get; 
            set; 
        }

        public TextResolver(CultureInfo currentCulture,
            DataSourceTypes fmtSource)
        {
            _currentCulture = currentCulture;
            _fmtSource = fmtSource;
            FormatStringsConvertedToDotNet = false;
        }

        /// <summary>
        /// This is virtual so that ResolveExcelPlaceholders creates a resolver of the caller's own
        /// subclass and keeps its substitution override.
        /// </summary>
        protected virtual TextResolver New(CultureInfo currentCulture,
                        DataSourceTypes fmtSource)
        {
            return new TextResolver(currentCulture, fmtSource);
        }

        /// <summary>
        /// The resolver receives the whole text and one candidate such as %A1%. It returns the
        /// whole new text, or null when the candidate is not a placeholder.
        /// </summary>
        public String ResolvePlaceholders(String txt, Func<String, String, String> resolver)
        {
            if (String.IsNullOrEmpty(txt))
                return txt;

            int oldLength = txt.Length;
            int firstchar = txt.IndexOf('%');
            if (firstchar > -1)
            {
                int lastchar = txt.IndexOf('%', firstchar + 1);
                while (lastchar > -1)
                {
                    String findstr = txt.Substring(firstchar, lastchar - firstchar + 1);
                    String repl = resolver.Invoke(txt, findstr);
                    // On a null result, the closing % becomes the opening of the next candidate.
                    // In '50% of %A1%', the pair '% of %' is rejected and %A1% is tried next.
                    if (repl != null)
                    {
                        txt = repl;
                        int newLength = txt.Length;
                        // Searching resumes just after the replaced text, shifted by the change in
                        // length. In 'x %A1% y %B2%', replacing %A1% by 42 shortens the text by 2,
                        // so the search resumes at index 4 and finds %B2% at index 7.
                        int nextfirst = Math.Max(lastchar + newLength - oldLength, firstchar - 1);
                        firstchar = nextfirst < txt.Length ? txt.IndexOf('%', nextfirst + 1) : -1;
                        oldLength = newLength;
                    }
                    else                    
                        firstchar = lastchar;
                    
                    lastchar = firstchar == -1 ? -1 : txt.IndexOf('%', firstchar + 1);
                }
            }
            return txt;
        }


        /// <summary>
        /// If find is directly followed by {format}, that .NET format is applied and the braces are
        /// replaced too. In 'Total %V%{N2}' with 1234.5, all of '%V%{N2}' becomes 1,234.50 under an
        /// English culture. Otherwise defaultFormat goes through FormatNumber.
        /// </summary>
        public string ReplacePlaceholder(String txt, string find, double? val, String defaultFormat)
        {
            int i = txt.IndexOf(find);
            if (i == -1)
                return txt;

            String repl = null;
            if (txt.Length > i + find.Length && txt[i + find.Length] == '{')
            {
                int i2 = txt.IndexOf('}', i + find.Length);
                if (i2 != -1)
                {
                    String formatstr = txt.Substring(i + find.Length + 1, i2 - i - find.Length - 1);
                    find = txt.Substring(i, i2 - i + 1);
                    // A null value gives null here and falls back to FormatNumber below.
                    repl = val?.ToString(formatstr, _currentCulture);
                }
            }
            if (repl == null)
            {
                repl = FormatNumber(val, defaultFormat);
            }
            return ReplacePlaceholder(txt, find, repl);
        }

        public virtual String ReplacePlaceholder(String txt, string find, string replace)
        {
            // A null replacement leaves the text unchanged; String.Replace substitutes every
            // occurrence of find.
            return replace == null ? txt : txt.Replace(find, replace);
        }

        public String ResolveExcelPlaceholders(Workbook book, String text, String textType)
        {
            var res = New(book.CurrentCulture, DataSourceTypes.Range);
            return res.ResolvePlaceholders(text, (string txt, string reference) =>
            {
                // A reference that does not evaluate to a range returns null, which leaves this
                // placeholder in the text.
                var rangeValue = EvalRange(book, reference, textType)?.Text;
                if (rangeValue != null)
                {
                    return res.ReplacePlaceholder(txt, reference, rangeValue);
                }
                return null;
            });
        }

        public Model.Range EvalRange(Workbook book, String reference, String textType)
        {
            try
            {
                // Drops the surrounding % characters.
                reference = reference.Substring(1, reference.Length - 2);
                var range = book.ActiveWorksheet.EvaluateRange(reference);
               
                if (range == null)
                {
                    var backup = reference;
                    // Markup in formatted text can split a reference, so the code retries without
                    // it. For HTML, tags are removed and entities decoded; for RTF, control-word
                    // groups matching the pattern are removed. A second evaluation runs only if
                    // the reference changed.
                    if (textType == "HTML")
                    {
                        if (reference.Contains("<", StringComparison.Ordinal))
                            reference = Regex.Replace(reference, "<[^>]+>", "");
                        reference = HttpUtility.HtmlDecode(reference);
                    }
                    else if (textType == "RTF")
                    {
                        reference = Regex.Replace(reference, @"\}\{(\\[a-z0-9]+)+ ", "");
                    }
                    if (reference != backup)
                    {
                        range = book.ActiveWorksheet.EvaluateRange(reference);
                    }
                }
                return range;
            }
            catch
            {
                // Any exception during evaluation counts as no range.
                return null;
            }
        }

        private String FormatNumber(double? num, String fmt)
        {
            // A null number becomes a localized resource string rather than empty text.
            if (num == null)
                return TextResources.GetString("null");
            if (String.IsNullOrEmpty(fmt))
                return num.Value.ToString(_currentCulture);


            // Cube sources use OLAP format notation and all other sources use Excel notation,
            // unless the strings are already flagged as .NET.
            String dotnetfmt = FormatStringsConvertedToDotNet ? fmt :
                            _fmtSource == DataSourceTypes.Cube ? NumberFormatConvertor.ConvertOlapFormatStringToDotNet(fmt, _currentCulture) :
                            NumberFormatConvertor.ConvertExcelFormatStringToDotNet(fmt, _currentCulture);

            return num.Value.ToString(dotnetfmt, _currentCulture);
        }

        private CultureInfo _currentCulture;
        private DataSourceTypes _fmtSource;
        
    }

    public class HtmlTextResolver : TextResolver
    {
        public bool AllowHtmlColon
        {
            get;
            set;
        }

        public HtmlTextResolver(CultureInfo currentCulture,
            DataSourceTypes fmtSource) : base(currentCulture, fmtSource)
        {
        }

        /// <summary>
        /// AllowHtmlColon is copied so that the resolver made for workbook placeholders behaves
        /// like this one.
        /// </summary>
        protected override TextResolver New(CultureInfo currentCulture, DataSourceTypes fmtSource)
        {
            return new HtmlTextResolver(currentCulture, fmtSource) { AllowHtmlColon = AllowHtmlColon };
        }

        public override String ReplacePlaceholder(String txt, string find, string replace)
        {
            // With AllowHtmlColon set, a value prefixed HTML: is inserted as raw markup without
            // the prefix. Any other value is HTML-encoded.
            if (AllowHtmlColon && replace != null && replace.StartsWith("HTML:"))
                replace = replace.Substring("HTML:".Length);
            else
                replace = HttpUtility.HtmlEncode(replace);
            return base.ReplacePlaceholder(txt, find, replace);
        }

        /// <summary>
        /// Returns the content between the end of the opening body tag and the last closing body
        /// tag, so '&lt;body class=x&gt;Hi&lt;/body&gt;' gives Hi. The tag search is
        /// case-sensitive, and the whole input comes back when either tag is missing or they are
        /// out of order.
        /// </summary>
        public string GetBodyHtml(string html)
        {
            const string body = "<body";
            int bodystart = html.IndexOf(body);
            if (bodystart == -1)
                return html;

            bodystart = html.IndexOf(">", bodystart);
            if (bodystart == -1)
                return html;

            const string endBody = "</body>";
            int bodyEnd = html.LastIndexOf(endBody);
            if (bodyEnd < bodystart + 1)
                return html;
            
            return html.Substring(bodystart + 1, bodyEnd - (bodystart + 1));

        }
    }


}
