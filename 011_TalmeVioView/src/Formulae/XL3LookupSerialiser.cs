/*
 * Builds the lookup formula text from a connection id and key/value pairs, and parses such text
 * back. GenerateLookup picks the writeable, legacy or plain function name. GenerateSliceDictionary
 * splits the argument list back into pairs, stripping one character from each end of every key and
 * value. KeysToString re-keys a slice by each key's formatted value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TalmeVio.View.Formulae
{
    public class XL3LookupSerialiser
    {
        /// <summary>
        /// Writeable wins over the pair count, and more than 20 pairs selects XL3LookupLegacy. For
        /// example, connection 5 with two pairs gives =XL3Lookup(5,k1,v1,k2,v2).
        /// </summary>
        public static string GenerateLookup(int connection, Dictionary<IVariable<string>, IVariable<string>> slice, bool IsWriteable)
        {
            var lookupArguments = new StringBuilder();
            lookupArguments.Append(IsWriteable ? "=XL3LookupRW" :
                                   slice.Count > 20 ? "=XL3LookupLegacy" : "=XL3Lookup");
            lookupArguments.Append("(");
            lookupArguments.Append(connection);
            foreach (KeyValuePair<IVariable<string>, IVariable<string>> sc in slice)
            {
                lookupArguments.Append(",");
                lookupArguments.Append(sc.Key.GenerateArgumentForFormula());
                lookupArguments.Append(",");
                lookupArguments.Append(sc.Value.GenerateArgumentForFormula());
            }
            lookupArguments.Append(")");
            return lookupArguments.ToString();
        }

        public static Dictionary<string, IVariable<string>>  GenerateSliceDictionary(string formula)
        {
            Dictionary<string,IVariable<string>> sliceDictionary = new Dictionary<string, IVariable<string>>();
            if (formula.Length > 0)
            {
                // Drops the final character (the closing bracket) and splits on every comma. The
                // first piece holds the function name and connection, and item skips it.
                string[] members = formula.Remove(formula.Length - 1).Split(',');
                int item = 0;
                string key = string.Empty; 
                string val = string.Empty;

                foreach (string parsedArg in members)
                {
                    if (item > 0)
                    {
                        int len = parsedArg.Length;
                        if (string.IsNullOrEmpty(key))
                        {
                            // Removes the first and last character, so "A" in quotes becomes A. A
                            // piece of one character or none gives an empty key, so the next piece
                            // is read as a key again.
                            key = len > 1 ? parsedArg.Remove(len - 1).Substring(1, len - 2) : string.Empty;
                            val = string.Empty;
                        }
                        else if (string.IsNullOrEmpty(val))
                        {
                            val = parsedArg;
                            len = val.Length;
                            string valstr = len > 1 ? val.Remove(val.Length - 1).Substring(1, val.Length - 2) : string.Empty;
                            // Add throws if the same key appears twice in the formula.
                            sliceDictionary.Add(key, new StringVariable(valstr));
                            key = string.Empty;
                            val = string.Empty;
                        }
                    }
                    item++;
                }
            }
            return sliceDictionary;
        }

        public static Dictionary<string, IVariable<string>> KeysToString(Dictionary<IVariable<string>, IVariable<string>> parsedSlicer) {
            var sSlicer = new Dictionary<string, IVariable<string>>();
            foreach (KeyValuePair<IVariable<string>, IVariable<string>> kvp in parsedSlicer)
            {
                // Add throws if two keys format to the same text.
                sSlicer.Add(kvp.Key.FormattedValue, kvp.Value);
            }
            return sSlicer;
        }
    }


}
