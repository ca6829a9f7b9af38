/*
 * Reads assembly metadata, finds and caches the entry program's path, and builds hyphen-separated
 * six-group codes for the licensing class. Each code generator takes six flags. For a set flag it
 * appends hex digits taken from the UTF-16 bytes of a value returned by a helper method. For a
 * cleared flag it derives filler digits from the bytes of the code built so far. When asked to use
 * a stored code of at least 29 characters, the generators instead copy four-character groups from
 * it through CalculateDispatcher, and all of them lock the shared _Writer object while they work.
 */
using System;
using System.ComponentModel;
using System.IO;

namespace TalmeVio.Common
{
    internal partial class Account : LicenseProvider
    {
        private string InstantiateDispatcher(System.Reflection.Assembly assembly, Type attributeType)
        {
            try
            {
                System.Reflection.AssemblyCompanyAttribute company;
                if (attributeType == typeof(System.Reflection.AssemblyCompanyAttribute))
                {
                    // Indexing [0] throws when the assembly lacks this attribute; the catch below
                    // turns that into an empty string rather than a failure.
                    company = (System.Reflection.AssemblyCompanyAttribute)assembly.GetCustomAttributes(attributeType, false)[0];
                    return company.Company.ToString();
                }
                System.Reflection.AssemblyCopyrightAttribute copyright;
                if (attributeType == typeof(System.Reflection.AssemblyCopyrightAttribute))
                {
                    copyright = (System.Reflection.AssemblyCopyrightAttribute)assembly.GetCustomAttributes(attributeType, false)[0];
                    return copyright.Copyright.ToString();
                }
                System.Reflection.AssemblyDescriptionAttribute description;
                if (attributeType == typeof(System.Reflection.AssemblyDescriptionAttribute))
                {
                    description = (System.Reflection.AssemblyDescriptionAttribute)assembly.GetCustomAttributes(attributeType, false)[0];
                    return description.Description.ToString();
                }
                System.Reflection.AssemblyProductAttribute product;
                if (attributeType == typeof(System.Reflection.AssemblyProductAttribute))
                {
                    product = (System.Reflection.AssemblyProductAttribute)assembly.GetCustomAttributes(attributeType, false)[0];
                    return product.Product.ToString();
                }
                System.Reflection.AssemblyTitleAttribute title;
                if (attributeType == typeof(System.Reflection.AssemblyTitleAttribute))
                {
                    title = (System.Reflection.AssemblyTitleAttribute)assembly.GetCustomAttributes(attributeType, false)[0];
                    return title.Title.ToString();
                }
                System.Reflection.AssemblyTrademarkAttribute trademark;
                if (attributeType == typeof(System.Reflection.AssemblyTrademarkAttribute))
                {
                    trademark = (System.Reflection.AssemblyTrademarkAttribute)assembly.GetCustomAttributes(attributeType, false)[0];
                    return trademark.Trademark.ToString();
                }
                Version version;
                if (attributeType == typeof(Version))
                {
                    version = assembly.GetName().Version;
                    return version.ToString().Replace(".","").Replace("0", "");
                }
                if (attributeType == typeof(string))
                {
                    return assembly.GetName().Name;
                }
            }
            catch
            {
                // Any exception from the lookups yields "", the same value returned when no type
                // matches.
                return "";//Not found
            }
            return "";
        }

        internal static void ShowMessage(string message)
        {
        }

        internal static void CloneDispatcher(string fileName)
        {
        }

        /// <summary>
        /// Returns the entry program's location, computing it once and caching it in the static
        /// _Repository so later calls return the stored value; a failure returns "" and leaves the
        /// cache unset, so the next call tries again.
        /// </summary>
        static string OrderDispatcher()
        {
            try
            {
                if (_Repository == null)
                {
                    System.Reflection.Assembly entryAssembly = System.Reflection.Assembly.GetEntryAssembly();
                    // GetEntryAssembly returns null when the process was not started from a
                    // managed executable, so the path is requested from RunDispatcher instead.
                    if (entryAssembly == null)
                    {
                        try
                        {
                            // A 260-character buffer is passed together with its capacity so the
                            // callee knows how much it may write; the text is then turned into a
                            // full path.
                            System.Text.StringBuilder buffer = new System.Text.StringBuilder(260);
                            RunDispatcher(IntPtr.Zero, buffer, buffer.Capacity);
                            _Repository = Path.GetFullPath(buffer.ToString());
                        }
                        catch
                        {
                            string codeBase = entryAssembly.EscapedCodeBase;
                            Uri uri = new Uri(codeBase);
                            if (uri.Scheme == "file")
                                _Repository = RegisterDispatcher(codeBase);
                            else
                                _Repository = uri.ToString();
                        }
                    }
                    else
                    {
                        // A local file URI is turned into a plain path through RegisterDispatcher;
                        // any other scheme is kept as the URI string.
                        string codeBase = entryAssembly.EscapedCodeBase;
                        Uri uri = new Uri(codeBase);
                        if (uri.Scheme == "file")
                            _Repository = RegisterDispatcher(codeBase);
                        else
                            _Repository = uri.ToString();
                    }
                }
                return _Repository;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Converts a file URI into a local path; Uri.LocalPath leaves out any fragment, so
        /// appending Fragment keeps text that followed a '#' in the original path.
        /// </summary>
        internal static string RegisterDispatcher(string codeBase)
        {
            Uri uri = new Uri(codeBase);
            return uri.LocalPath + uri.Fragment;
        }

        /// <summary>
        /// Builds a six-group code in the same way as RemoveDispatcher, but it may reuse the stored
        /// m_Client code and takes the fifth group from SetGetter. The flag named first is the
        /// fifth argument, so positional callers pass flags in the order second, third, fourth,
        /// fifth, first, sixth.
        /// </summary>
        internal static string StopDispatcher(bool second, bool third, bool fourth, bool fifth, bool first, bool sixth, bool useStored)
        {

            // Locking _Writer makes reading the stored code and computing the result one step with
            // respect to any other code that locks the same object.
            lock (_Writer)
            {

                // A stored code is reused only when it has at least 29 characters, which is six
                // four-character groups joined by five hyphens; CalculateDispatcher relies on that
                // length for its Substring offsets.
                if (useStored == true && m_Client != null && m_Client.Length >= 29)
                    return CalculateDispatcher(m_Client, second, third, fourth, fifth, first, sixth);
                else
                {

                    string result = "";

                    if (first == true)
                    {
                        // Encoding.Unicode is UTF-16 little-endian with two bytes per character,
                        // so bytes[3] and bytes[11] are the high bytes of characters 1 and 5
                        // (counting from zero). The source string needs at least six characters or
                        // indexing throws, and for ASCII text these bytes are zero, giving "0".
                        byte[] bytes = System.Text.Encoding.Unicode.GetBytes(RevertDispatcher());
                        // Formatting with "x" drops leading zeros, so each byte yields one or two
                        // hex digits and groups built here need not be four characters wide.
                        result = bytes[3].ToString("x");
                        result = result + bytes[11].ToString("x") + "-";
                    }
                    else
                        result = "----";

                    if (second == true)
                    {
                        DateTime now = System.DateTime.Now;
                        bool later = System.DateTime.Now > now;
                        byte[] bytes = System.Text.Encoding.Unicode.GetBytes(InsertDispatcher());
                        result += bytes[3].ToString("x");
                        result = result + bytes[11].ToString("x") + "-";
                    }
                    else
                    {
                        // Filler comes from the code so far, and bytes[7] needs at least four
                        // characters. Starting from "----", bytes[6] is 0x2D and bytes[7] is 0,
                        // giving "2d" and "0" and the result "----2d0-".
                        byte[] bytes = System.Text.Encoding.Unicode.GetBytes(result);
                        result += bytes[6].ToString("x");
                        result = result + bytes[7].ToString("x") + "-";
                    }

                    if (third == true)
                    {
                        byte[] bytes = System.Text.Encoding.Unicode.GetBytes(StartDispatcher());
                        result += bytes[3].ToString("x");
                        result = result + bytes[11].ToString("x") + "-";
                    }
                    else
                    {
                        // Continuing with every flag cleared, "----2d0-" gives bytes[15] = 0 and
                        // bytes[7] = 0, so the code becomes "----2d0-00-".
                        byte[] bytes = System.Text.Encoding.Unicode.GetBytes(result);
                        result += bytes[15].ToString("x");
                        result = result + bytes[7].ToString("x") + "-";
                    }

                    if (fourth == true)
                    {
                        byte[] bytes = System.Text.Encoding.Unicode.GetBytes(InterruptDispatcher());
                        result += bytes[3].ToString("x");
                        result = result + bytes[11].ToString("x") + "-";
                    }
                    else
                    {
                        // bytes[2] and bytes[14] are the low bytes of characters 1 and 7; from
                        // "----2d0-00-" these are 0x2D and 0x30, giving "----2d0-00-2d30-".
                        byte[] bytes = System.Text.Encoding.Unicode.GetBytes(result);
                        result += bytes[2].ToString("x");
                        result = result + bytes[14].ToString("x") + "-";
                    }

                    if (fifth == true)
                    {
                        byte[] bytes = System.Text.Encoding.Unicode.GetBytes(SetGetter());
                        result += bytes[3].ToString("x");
                        result = result + bytes[11].ToString("x") + "-";
                    }
                    else
                    {
                        // bytes[1] and bytes[9] are high bytes, which are zero for ASCII text, so
                        // the all-cleared trace continues to "----2d0-00-2d30-00-".
                        byte[] bytes = System.Text.Encoding.Unicode.GetBytes(result);
                        result += bytes[1].ToString("x");
                        result = result + bytes[9].ToString("x") + "-";
                    }

                    if (sixth == true)
                    {
                        // The last group gets no trailing hyphen, so a finished code has five
                        // hyphens separating six groups.
                        byte[] bytes = System.Text.Encoding.Unicode.GetBytes(ExcludeGetter());
                        result += bytes[3].ToString("x");
                        result += bytes[11].ToString("x");
                    }
                    else
                    {
                        // These are the low bytes of characters 3 and 4; the all-cleared trace
                        // ends as "----2d0-00-2d30-00-2d32", which CalculateDispatcher also
                        // produces when every flag is false.
                        byte[] bytes = System.Text.Encoding.Unicode.GetBytes(result);
                        result += bytes[6].ToString("x");
                        result += bytes[8].ToString("x");
                    }

                    return result;

                }
            }
        }

        /// <summary>
        /// The reported license kind is fixed as "Trial".
        /// </summary>
        internal static string PostDispatcher()
        {
            return "Trial";
        }

        internal static string CheckDispatcher() //Returns @ if not machine-dependent
        {
            return "@";
        }

        /// <summary>
        /// Because CheckDispatcher returns "@", this always delegates to RemoveDispatcher with the
        /// stored _Collection code allowed; ChangeDispatcher is reached only if CheckDispatcher
        /// returns something else.
        /// </summary>
        internal static string NewDispatcher(bool second, bool third, bool fourth, bool fifth, bool first, bool sixth)
        {
            if (CheckDispatcher() == "@")
                return RemoveDispatcher(second, third, fourth, fifth, first, sixth, true);
            else
                return ChangeDispatcher(second, third, fourth, fifth, first, sixth, true);
        }

        /// <summary>
        /// Builds the six-group code from RevertDispatcher, InsertDispatcher, StartDispatcher,
        /// InterruptDispatcher, ValidateGetter and ExcludeGetter, or reuses _Collection. Cleared
        /// flags use the same byte positions for filler as StopDispatcher.
        /// </summary>
        internal static string RemoveDispatcher(bool second, bool third, bool fourth, bool fifth, bool first, bool sixth, bool useStored)
        {

            lock (_Writer)
            {

                // A null or shorter _Collection falls through to computing the code afresh from
                // the helper values.
                if (useStored == true && _Collection != null && _Collection.Length >= 29)
                    return CalculateDispatcher(_Collection, second, third, fourth, fifth, first, sixth);
                else
                {


                    string result = "";

                    if (first == true)
                    {
                        byte[] bytes = System.Text.Encoding.Unicode.GetBytes(RevertDispatcher());
                        result = bytes[3].ToString("x");
                        result = result + bytes[11].ToString("x") + "-";
                    }
                    else
                        result = "----";

                    if (second == true)
                    {
                        byte[] bytes = System.Text.Encoding.Unicode.GetBytes(InsertDispatcher());
                        result += bytes[3].ToString("x");
                        result = result + bytes[11].ToString("x") + "-";
                    }
                    else
                    {
                        byte[] bytes = System.Text.Encoding.Unicode.GetBytes(result);
                        result += bytes[6].ToString("x");
                        result = result + bytes[7].ToString("x") + "-";
                    }

                    if (third == true)
                    {
                        byte[] bytes = System.Text.Encoding.Unicode.GetBytes(StartDispatcher());
                        result += bytes[3].ToString("x");
                        result = result + bytes[11].ToString("x") + "-";
                    }
                    else
                    {
                        byte[] bytes = System.Text.Encoding.Unicode.GetBytes(result);
                        result += bytes[15].ToString("x");
                        result = result + bytes[7].ToString("x") + "-";
                    }

                    if (fourth == true)
                    {
                        byte[] bytes = System.Text.Encoding.Unicode.GetBytes(InterruptDispatcher());
                        result += bytes[3].ToString("x");
                        result = result + bytes[11].ToString("x") + "-";
                    }
                    else
                    {
                        byte[] bytes = System.Text.Encoding.Unicode.GetBytes(result);
                        result += bytes[2].ToString("x");
                        result = result + bytes[14].ToString("x") + "-";
                    }

                    if (fifth == true)
                    {
                        byte[] bytes = System.Text.Encoding.Unicode.GetBytes(ValidateGetter());
                        result += bytes[3].ToString("x");
                        result = result + bytes[11].ToString("x") + "-";
                    }
                    else
                    {
                        byte[] bytes = System.Text.Encoding.Unicode.GetBytes(result);
                        result += bytes[1].ToString("x");
                        result = result + bytes[9].ToString("x") + "-";
                    }

                    if (sixth == true)
                    {
                        byte[] bytes = System.Text.Encoding.Unicode.GetBytes(ExcludeGetter());
                        result += bytes[3].ToString("x");
                        result += bytes[11].ToString("x");
                    }
                    else
                    {
                        byte[] bytes = System.Text.Encoding.Unicode.GetBytes(result);
                        result += bytes[6].ToString("x");
                        result += bytes[8].ToString("x");
                    }

                    return result;
                }
            }
        }

        /// <summary>
        /// Cuts a stored code into four-character groups at offsets 0, 5, 10, 15, 20 and 25,
        /// skipping the hyphens at 4, 9, 14, 19 and 24. A group is kept only when its flag is set,
        /// and cleared flags get the same filler as the generators. For
        /// "ABCD-EFGH-IJKL-MNOP-QRST-UVWX" with only first set, the result begins "ABCD-", then the
        /// second group is filled from the bytes of that prefix.
        /// </summary>
        internal static string CalculateDispatcher(string code, bool second, bool third, bool fourth, bool fifth, bool first, bool sixth)
        {


            string result = "";

            // Substring throws if code is shorter than the offset plus four; the callers in this
            // class pass only codes of at least 29 characters.
            if (first == true)   result = code.Substring(0, 4) + "-";
            else                 result = "----";
            if (second == true)  result = result + code.Substring(5, 4) + "-";
            else                 { byte[] bytes = System.Text.Encoding.Unicode.GetBytes(result); result += bytes[6].ToString("x"); result = result + bytes[7].ToString("x") + "-"; }
            if (third == true)   result = result + code.Substring(10, 4) + "-";
            else                 { byte[] bytes = System.Text.Encoding.Unicode.GetBytes(result); result += bytes[15].ToString("x"); result = result + bytes[7].ToString("x") + "-"; }
            if (fourth == true)  result = result + code.Substring(15, 4) + "-";
            else                 { byte[] bytes = System.Text.Encoding.Unicode.GetBytes(result); result += bytes[2].ToString("x"); result = result + bytes[14].ToString("x") + "-"; }
            if (fifth == true)   result = result + code.Substring(20, 4) + "-";
            else                 { byte[] bytes = System.Text.Encoding.Unicode.GetBytes(result); result += bytes[1].ToString("x"); result = result + bytes[9].ToString("x") + "-"; }
            if (sixth == true)   result += code.Substring(25, 4);
            else                 { byte[] bytes = System.Text.Encoding.Unicode.GetBytes(result); result += bytes[6].ToString("x"); result += bytes[8].ToString("x"); }
            return result;

        }

        /// <summary>
        /// Follows the same scheme as RemoveDispatcher, but it reuses _Test and takes the third
        /// group from UpdateDispatcher and the fifth from SortGetter.
        /// </summary>
        internal static string ChangeDispatcher(bool second, bool third, bool fourth, bool fifth, bool first, bool sixth, bool useStored)
        {
            lock (_Writer)
            {

                // This early return means the generation below runs only when reuse is off or
                // _Test is null or shorter than 29 characters.
                if (useStored == true && _Test != null && _Test.Length >= 29)
                    return CalculateDispatcher(_Test, second, third, fourth, fifth, first, sixth);

                string result = "";
                if (first == true)
                {
                    byte[] bytes = System.Text.Encoding.Unicode.GetBytes(RevertDispatcher());
                    result = bytes[3].ToString("x");
                    result = result + bytes[11].ToString("x") + "-";
                }
                else
                    result = "----";

                if (second == true)
                {
                    byte[] bytes = System.Text.Encoding.Unicode.GetBytes(InsertDispatcher());
                    result += bytes[3].ToString("x");
                    result = result + bytes[11].ToString("x") + "-";
                }
                else
                {
                    byte[] bytes = System.Text.Encoding.Unicode.GetBytes(result);
                    result += bytes[6].ToString("x");
                    result = result + bytes[7].ToString("x") + "-";
                }

                if (third == true)
                {
                    byte[] bytes = System.Text.Encoding.Unicode.GetBytes(UpdateDispatcher());
                    result += bytes[3].ToString("x");
                    result = result + bytes[11].ToString("x") + "-";
                }
                else
                {
                    byte[] bytes = System.Text.Encoding.Unicode.GetBytes(result);
                    result += bytes[15].ToString("x");
                    result = result + bytes[7].ToString("x") + "-";
                }

                if (fourth == true)
                {
                    byte[] bytes = System.Text.Encoding.Unicode.GetBytes(InterruptDispatcher());
                    result += bytes[3].ToString("x");
                    result = result + bytes[11].ToString("x") + "-";
                }
                else
                {
                    byte[] bytes = System.Text.Encoding.Unicode.GetBytes(result);
                    result += bytes[2].ToString("x");
                    result = result + bytes[14].ToString("x") + "-";
                }

                if (fifth == true)
                {
                    byte[] bytes = System.Text.Encoding.Unicode.GetBytes(SortGetter());
                    result += bytes[3].ToString("x");
                    result = result + bytes[11].ToString("x") + "-";
                }
                else
                {
                    byte[] bytes = System.Text.Encoding.Unicode.GetBytes(result);
                    result += bytes[1].ToString("x");
                    result = result + bytes[9].ToString("x") + "-";
                }

                if (sixth == true)
                {
                    byte[] bytes = System.Text.Encoding.Unicode.GetBytes(ExcludeGetter());
                    result += bytes[3].ToString("x");
                    result += bytes[11].ToString("x");
                }
                else
                {
                    byte[] bytes = System.Text.Encoding.Unicode.GetBytes(result);
                    result += bytes[6].ToString("x");
                    result += bytes[8].ToString("x");
                }
                return result;
            }
        }

    }
}
