/*
 * Gathers machine-identifying values from WMI queries and the IP helper API, and defines an inner
 * record that converts a fixed set of named fields to and from an encrypted text form. Each
 * hardware lookup stores its result in a static field and sets a static flag before querying, so
 * later calls return the cached value, even if the first attempt failed and left it empty.
 * SortGetter also fills the static m_Config table with short keys derived from adapter
 * descriptions, and ComputeGetter tests keys against that table, so SortGetter must run first.
 * TagRecordRecord.ManageGetter writes the record's fields as name and value pairs and encrypts
 * them; QueryGetter decrypts such text and reads the pairs back by name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Management;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using TalmeVio.Excel.Licensing.States;
using TalmeVio.Excel.Licensing.Instances;
using TalmeVio.Excel.Licensing.Annotations;
namespace TalmeVio.Common
{
    partial class Account : LicenseProvider
    {
        /// <summary>
        /// Holds the field names and other strings this class uses, each read once from
        /// SchemaParamsStatus.FlushMessage when the type is first used. The twelve names from
        /// _MessageDispatcher through _RecordDispatcher are the keys TagRecordRecord writes and
        /// matches, so writer and reader agree only while both refer to these same members.
        /// </summary>
        internal class DefinitionModelWrapper
        {
            internal static string m_Method = SchemaParamsStatus.FlushMessage(5682);
            internal static string @base = SchemaParamsStatus.FlushMessage(5728);
            internal static string _Instance = SchemaParamsStatus.FlushMessage(5744);
            internal static string _Customer = SchemaParamsStatus.FlushMessage(5794);
            internal static string rule = SchemaParamsStatus.FlushMessage(5834);
            internal static string m_Interceptor = SchemaParamsStatus.FlushMessage(5872);
            internal static string reader = SchemaParamsStatus.FlushMessage(5904);
            internal static string _Specification = SchemaParamsStatus.FlushMessage(5942);
            internal static string _Initializer = SchemaParamsStatus.FlushMessage(5984);
            internal static string _Tokenizer = SchemaParamsStatus.FlushMessage(6026);
            internal static string _Reponse = SchemaParamsStatus.FlushMessage(6064);
            internal static string m_Utils = SchemaParamsStatus.FlushMessage(6102);
            internal static string _Importer = SchemaParamsStatus.FlushMessage(6148);
            internal static string _Publisher = SchemaParamsStatus.FlushMessage(6182);
            internal static string _Service = SchemaParamsStatus.FlushMessage(6244);
            internal static string val = SchemaParamsStatus.FlushMessage(6276);
            internal static string @class = SchemaParamsStatus.FlushMessage(6302);
            internal static string _Connection = SchemaParamsStatus.FlushMessage(6332);
            internal static string _Token = SchemaParamsStatus.FlushMessage(6356);
            internal static string _Watcher = SchemaParamsStatus.FlushMessage(6394);
            internal static string _Attribute = SchemaParamsStatus.FlushMessage(6426);
            internal static string _Manager = SchemaParamsStatus.FlushMessage(6468);
            internal static string producer = SchemaParamsStatus.FlushMessage(6504);
            internal static string info = SchemaParamsStatus.FlushMessage(6542);
            internal static string m_Comparator = SchemaParamsStatus.FlushMessage(6576);
            internal static string _Proc = SchemaParamsStatus.FlushMessage(6612);
            internal static string _MessageDispatcher = SchemaParamsStatus.FlushMessage(6640);
            internal static string dispatcherDispatcher = SchemaParamsStatus.FlushMessage(6646);
            internal static string getterDispatcher = SchemaParamsStatus.FlushMessage(6652);
            internal static string m_ModelDispatcher = SchemaParamsStatus.FlushMessage(6658);
            internal static string singletonDispatcher = SchemaParamsStatus.FlushMessage(6664);
            internal static string serializerDispatcher = SchemaParamsStatus.FlushMessage(6670);
            internal static string _StructDispatcher = SchemaParamsStatus.FlushMessage(6676);
            internal static string m_PrototypeDispatcher = SchemaParamsStatus.FlushMessage(6682);
            internal static string _CodeDispatcher = SchemaParamsStatus.FlushMessage(6688);
            internal static string m_PropertyDispatcher = SchemaParamsStatus.FlushMessage(6694);
            internal static string _ThreadDispatcher = SchemaParamsStatus.FlushMessage(6700);
            internal static string _RecordDispatcher = SchemaParamsStatus.FlushMessage(6706);
            internal static string m_AdapterDispatcher = SchemaParamsStatus.FlushMessage(6712);
            internal static string visitorDispatcher = SchemaParamsStatus.FlushMessage(6720);
        }
        /// <summary>
        /// Each string and bool pair below is a cache and its "already tried" flag for one hardware
        /// lookup. The flag is set before the lookup runs, so a failed lookup leaves an empty
        /// string that is returned from then on.
        /// </summary>
        static string _Proccesor = "";
        static bool _Indexer = false;
        static string interpreter = "";
        static bool _Value = false;
        static string identifier = "";
        static bool _Wrapper = false;
        /// <summary>
        /// Keys built by SortGetter from hashed adapter descriptions, each stored with itself as
        /// the value; ComputeGetter tests membership here.
        /// </summary>
        static Hashtable m_Config = new Hashtable();
        static string _Descriptor = "";
        static bool page = false;
        static string _Dic = "";
        static bool _Facade = false;
        private uint printer = 1;
        /// <summary>
        /// A record of counters, dates, a number, a flag and three strings that travels as
        /// encrypted text. Fields keep their initial values (for example workerDispatcher 1,
        /// paramsDispatcher in year 1700, _ParameterDispatcher true) unless QueryGetter finds a
        /// matching name in the decrypted text.
        /// </summary>
        internal class TagRecordRecord {
            internal DateTime _ItemDispatcher = DateTime.Now;
            internal DateTime regDispatcher = DateTime.Now;
            internal DateTime paramsDispatcher = new DateTime(1700, 1, 1);
            internal int m_StubDispatcher = 0;
            internal int _RegistryDispatcher = 0;
            internal int workerDispatcher = 1;
            internal ulong issuerDispatcher = 0;
            internal int m_RulesDispatcher = 0;
            internal string _PoolDispatcher = "";
            internal bool _ParameterDispatcher = true;
            internal string iteratorDispatcher = "";
            internal string invocationDispatcher = "";
            private string algoDispatcher = "";
            /// <summary>
            /// Decrypts base64 text with the given key and IV and loads the fields it names. Base64
            /// and decryption errors are raised before the try block, so they reach the caller as
            /// exceptions; only a parse error in the name and value pairs returns false, and fields
            /// already assigned by then keep their new values.
            /// </summary>
            internal bool QueryGetter(string data, byte[] key, byte[] iv) {
                byte[] cipherBytes = Convert.FromBase64String(data);
                // The cipher comes from SchemaParamsStatus.NewMessage and is set to CBC, matching
                // the mode ManageGetter encrypts with; a different mode or key would make
                // decryption fail or yield unreadable text.
                SymmetricAlgorithm algorithm = SchemaParamsStatus.NewMessage();
                algorithm.Mode = CipherMode.CBC;
                ICryptoTransform decryptor = algorithm.CreateDecryptor(key, iv);
                MemoryStream output = new MemoryStream();
                CryptoStream crypto = new CryptoStream(output, decryptor, CryptoStreamMode.Write);
                crypto.Write(cipherBytes, 0, cipherBytes.Length);
                crypto.FlushFinalBlock();
                byte[] plainBytes = output.ToArray();
                output.Close();
                crypto.Close();
                // The plaintext is decoded as UTF-16, the same encoding ManageGetter uses when it
                // turns its text into bytes.
                data = Encoding.Unicode.GetString(plainBytes, 0, plainBytes.Length);
                string[] parts;
                int index;
                try {
                    // The text alternates name, value, name, value, so part 2i is a name and part
                    // 2i+1 its value. With 5 parts only 2 pairs are read and the last part is
                    // ignored; names that match no key are skipped, and a repeated name means the
                    // later value wins.
                    parts = data.Split('|');
                    for (index = 0; index < (parts.Length / 2); index++) {
                        // Pairs are matched by name, not by position, so their order in the text
                        // does not matter.
                        if (parts[(index * 2) + 0] == DefinitionModelWrapper._MessageDispatcher) {
                            m_StubDispatcher = PrintGetter(parts[(index * 2) + 1]);
                        } else if (parts[(index * 2) + 0] == DefinitionModelWrapper.dispatcherDispatcher) {
                            _RegistryDispatcher = PrintGetter(parts[(index * 2) + 1]);
                        } else if (parts[(index * 2) + 0] == DefinitionModelWrapper.getterDispatcher) {
                            workerDispatcher = PrintGetter(parts[(index * 2) + 1]);
                        } else if (parts[(index * 2) + 0] == DefinitionModelWrapper.m_ModelDispatcher) {
                            m_RulesDispatcher = PrintGetter(parts[(index * 2) + 1]);
                        } else if (parts[(index * 2) + 0] == DefinitionModelWrapper.singletonDispatcher) {
                            issuerDispatcher = TestGetter(parts[(index * 2) + 1]);
                        } else if (parts[(index * 2) + 0] == DefinitionModelWrapper.serializerDispatcher) {
                            _ItemDispatcher = CompareGetter(parts[(index * 2) + 1]);
                        } else if (parts[(index * 2) + 0] == DefinitionModelWrapper._StructDispatcher) {
                            regDispatcher = CompareGetter(parts[(index * 2) + 1]);
                        } else if (parts[(index * 2) + 0] == DefinitionModelWrapper._CodeDispatcher) {
                            paramsDispatcher = CompareGetter(parts[(index * 2) + 1]);
                        } else if (parts[(index * 2) + 0] == DefinitionModelWrapper.m_PropertyDispatcher) {
                            _ParameterDispatcher = DisableGetter(parts[(index * 2) + 1]);
                        } else if (parts[(index * 2) + 0] == DefinitionModelWrapper.m_PrototypeDispatcher) {
                            _PoolDispatcher = parts[(index * 2) + 1];
                        } else if (parts[(index * 2) + 0] == DefinitionModelWrapper._ThreadDispatcher) {
                            iteratorDispatcher = parts[(index * 2) + 1];
                        } else if (parts[(index * 2) + 0] == DefinitionModelWrapper._RecordDispatcher) {
                            invocationDispatcher = parts[(index * 2) + 1];
                        }
                    }
                } catch {
                    // Any FormatException, OverflowException or ArgumentOutOfRangeException from
                    // the value converters ends parsing here with false.
                    return false;
                }
                return true;
            }
            /// <summary>
            /// Returns true only for an exact, case-sensitive match with FlushMessage(1104), the
            /// same string FillGetter writes for true; any other text, including the string written
            /// for false, gives false.
            /// </summary>
            internal bool DisableGetter(string value) {
                if (value == SchemaParamsStatus.FlushMessage(1104))
                {
                    return true;
                }
                return false;
            }
            /// <summary>
            /// Convert.ToInt32 throws on non-numeric or out-of-range text, which QueryGetter turns
            /// into a false result.
            /// </summary>
            internal int PrintGetter(string value) {
                return (Convert.ToInt32(value));
            }
            internal ulong TestGetter(string value) {
                return (Convert.ToUInt64(value));
            }
            /// <summary>
            /// Reads a date from fixed positions: characters 0 to 3 are the year, 4 and 5 the
            /// month, 6 and 7 the day, and when the value is longer than 8 characters, 8 and 9 the
            /// hour and 10 and 11 the minute. An 8-character value keeps the default hour and
            /// minute strings; a value of 9 to 11 characters, or fewer than 8, makes Substring
            /// throw.
            /// </summary>
            internal DateTime CompareGetter(string value) {
                string year = value.Substring(0, 4);
                string month = value.Substring(4, 2);
                string day = value.Substring(6, 2);
                string hour = SchemaParamsStatus.FlushMessage(1098);
                string minute = SchemaParamsStatus.FlushMessage(1104);
                bool isUtc;
                // Any length over 8 reads hour and minute, so a 12-character value plus a trailing
                // suffix is still read the same way.
                if (value.Length > 8) {
                    hour = value.Substring(8, 2);
                    minute = value.Substring(10, 2);
                }
                // A value ending in this suffix is built as UTC and converted to local time; any
                // other value is built with an unspecified kind and no conversion.
                isUtc = value.EndsWith(SchemaParamsStatus.FlushMessage(6726));
                if (isUtc) {
                    return new DateTime(Convert.ToInt32(year), Convert.ToInt32(month), Convert.ToInt32(day), Convert.ToInt32(hour), Convert.ToInt32(minute), 0, DateTimeKind.Utc).ToLocalTime();
                } else {
                    return new DateTime(Convert.ToInt32(year), Convert.ToInt32(month), Convert.ToInt32(day), Convert.ToInt32(hour), Convert.ToInt32(minute), 0);
                }
            }
            /// <summary>
            /// Rebuilds the text in a fixed order of twelve name and value pairs, then encrypts it
            /// with CBC under the given key and IV and returns base64. The result is also kept in
            /// algoDispatcher. Every field is written, including ones still at their initial
            /// values, so QueryGetter can restore all twelve.
            /// </summary>
            internal string ManageGetter(byte[] key, byte[] iv) {
                // The buffer is cleared first because GetGetter and FillGetter only append, and a
                // previous call's output would otherwise be extended.
                algoDispatcher = "";
                GetGetter(DefinitionModelWrapper._MessageDispatcher);
                FillGetter(m_StubDispatcher);
                GetGetter(DefinitionModelWrapper.dispatcherDispatcher);
                FillGetter(_RegistryDispatcher);
                GetGetter(DefinitionModelWrapper.getterDispatcher);
                FillGetter(workerDispatcher);
                GetGetter(DefinitionModelWrapper.m_ModelDispatcher);
                FillGetter(m_RulesDispatcher);
                GetGetter(DefinitionModelWrapper.singletonDispatcher);
                FillGetter(issuerDispatcher);
                GetGetter(DefinitionModelWrapper.serializerDispatcher);
                FillGetter(_ItemDispatcher);
                GetGetter(DefinitionModelWrapper._StructDispatcher);
                FillGetter(regDispatcher);
                GetGetter(DefinitionModelWrapper._CodeDispatcher);
                FillGetter(paramsDispatcher);
                GetGetter(DefinitionModelWrapper.m_PropertyDispatcher);
                FillGetter(_ParameterDispatcher);
                GetGetter(DefinitionModelWrapper.m_PrototypeDispatcher);
                FillGetter(_PoolDispatcher);
                GetGetter(DefinitionModelWrapper._ThreadDispatcher);
                FillGetter(iteratorDispatcher);
                GetGetter(DefinitionModelWrapper._RecordDispatcher);
                FillGetter(invocationDispatcher);
                // Encoded as UTF-16 to match the decoding in QueryGetter.
                byte[] plainBytes = Encoding.Unicode.GetBytes(algoDispatcher);
                SymmetricAlgorithm algorithm = SchemaParamsStatus.NewMessage();
                algorithm.Mode = CipherMode.CBC;
                ICryptoTransform encryptor = algorithm.CreateEncryptor(key, iv);
                MemoryStream output = new MemoryStream();
                CryptoStream crypto = new CryptoStream(output, encryptor, CryptoStreamMode.Write);
                crypto.Write(plainBytes, 0, plainBytes.Length);
                crypto.FlushFinalBlock();
                byte[] cipherBytes = output.ToArray();
                output.Close();
                crypto.Close();
                // The same field that collected the plaintext now holds the base64 result, so the
                // plaintext is not kept after this call.
                algoDispatcher = Convert.ToBase64String(cipherBytes);
                return algoDispatcher;
            }
            /// <summary>
            /// Appends a field name, preceded by the separator unless the buffer is still empty, so
            /// the text never starts with a separator. QueryGetter splits on '|', so this output
            /// reads back only if the separator is that character.
            /// </summary>
            internal void GetGetter(string name) {
                if (algoDispatcher.Length > 0) {
                    algoDispatcher += SchemaParamsStatus.FlushMessage(6736);
                }
                algoDispatcher += name;
            }
            /// <summary>
            /// Appends the separator and then the value as text, giving name, separator, value
            /// after each GetGetter call. Supported types are int, DateTime, ulong, string and
            /// bool; any other type throws, and ManageGetter does not catch it.
            /// </summary>
            internal void FillGetter(object value) {
                algoDispatcher += SchemaParamsStatus.FlushMessage(6736);
                if (value is int) {
                    algoDispatcher += ((int)value).ToString();
                } else if (value is DateTime) {
                    // Year, month, day, hour and minute are joined with no separators, without
                    // seconds or a UTC marker. CompareGetter reads fixed widths of 4, 2, 2, 2 and
                    // 2 characters, so these formats must pad to those widths for the value to
                    // read back, and it returns with an unspecified kind rather than UTC.
                    algoDispatcher += ((DateTime)value).Year.ToString(SchemaParamsStatus.FlushMessage(6742)) + ((DateTime)value).Month.ToString(SchemaParamsStatus.FlushMessage(6750)) + ((DateTime)value).Day.ToString(SchemaParamsStatus.FlushMessage(6750)) + ((DateTime)value).Hour.ToString(SchemaParamsStatus.FlushMessage(6750)) + ((DateTime)value).Minute.ToString(SchemaParamsStatus.FlushMessage(6750));
                } else if (value is ulong) {
                    algoDispatcher += ((ulong)value).ToString();
                } else if (value is string) {
                    algoDispatcher += ((string)value).ToString();
                } else if (value is bool) {
                    // True and false are written as FlushMessage(1104) and FlushMessage(1098);
                    // DisableGetter accepts only the first as true.
                    if ((bool)value) {
                        algoDispatcher += SchemaParamsStatus.FlushMessage(1104);
                    } else {
                        algoDispatcher += SchemaParamsStatus.FlushMessage(1098);
                    }
                } else {
                    // Reached for a null value as well, since a null matches none of the type
                    // tests above.
                    throw new Exception(SchemaParamsStatus.FlushMessage(6758));
                }
            }
        }
        public Account() {
        }
        /// <summary>
        /// Returns a constant; ConcatGetter, SelectGetter and PopGetter always return true, and
        /// SearchGetter, ConnectGetter and RateGetter always return false.
        /// </summary>
        static internal bool ConcatGetter() {
            return true;
        }
        static internal bool SearchGetter() {
            return false;
        }
        /// <summary>
        /// Binds to the Windows GetAdaptersInfo function; it fills the buffer and writes the
        /// required size back through size when the buffer is too small.
        /// </summary>
        [DllImport("iphlpapi.dll", EntryPoint = "GetAdaptersInfo", CharSet = CharSet.Ansi)]
        static extern internal int CallGetter(IntPtr buffer, ref long size);
        /// <summary>
        /// Returns the named property of the first object in the collection whose property reads
        /// and converts to a non-empty string. An object whose property is null or missing throws
        /// inside the inner try and the loop moves on; an error while enumerating returns an empty
        /// string.
        /// </summary>
        static internal string SetupDispatcher(ManagementObjectCollection items, string property) {
            string result = "";
            try {
                foreach (ManagementObject item in items) {
                    // Once result is non-empty the loop breaks, so this test only lets a later
                    // object be tried after an earlier one failed or gave an empty string.
                    if (result == "") {
                        try {
                            result = item[property].ToString();
                            break;
                        } catch {
                            result = "";
                        }
                    }
                }
            } catch {
                result = "";
            }
            return result;
        }
        /// <summary>
        /// Returns every instance of the named WMI class; a bad class name or query failure throws
        /// to the caller.
        /// </summary>
        static internal ManagementObjectCollection ForgotDispatcher(string className) {
            ManagementClass managementClass = new ManagementClass(className);
            ManagementObjectCollection instances = managementClass.GetInstances();
            return instances;
        }
        /// <summary>
        /// Joins four properties of the first usable instance of one WMI class into one string,
        /// computed on the first call only. Each part is looked up separately, so a missing
        /// property adds nothing instead of failing the whole value.
        /// </summary>
        static string RevertDispatcher() {
            if (!_Indexer) {
                try {
                    // The flag is set before querying so a failure is not retried; the empty value
                    // set in the catch is then returned on every call.
                    _Indexer = true;
                    ManagementObjectCollection processors = ForgotDispatcher(SchemaParamsStatus.FlushMessage(5136));
                    _Proccesor = SetupDispatcher(processors, SchemaParamsStatus.FlushMessage(4674)) + SetupDispatcher(processors, SchemaParamsStatus.FlushMessage(5160))
                     + SetupDispatcher(processors, SchemaParamsStatus.FlushMessage(5198)) + SetupDispatcher(processors, SchemaParamsStatus.FlushMessage(5224));
                } catch {
                    _Proccesor = "";
                }
            }
            return _Proccesor;
        }
        static internal bool ConnectGetter() {
            return false;
        }
        /// <summary>
        /// Caches the result of LogoutDispatcher for the given pair of arguments on the first call;
        /// an exception leaves an empty string that is returned from then on.
        /// </summary>
        static string ExcludeGetter() {
            if (!_Value) {
                try {
                    _Value = true;
                    interpreter = LogoutDispatcher(SchemaParamsStatus.FlushMessage(5242), SchemaParamsStatus.FlushMessage(4702));
                } catch {
                    interpreter = "";
                }
            }
            return interpreter;
        }
        /// <summary>
        /// Finds the description of the first network adapter, in the order of the first query,
        /// that passes the filter and has a usable description, trimmed. The result is cached on
        /// the first call; if nothing is found it returns an empty string and keeps returning it.
        /// </summary>
        static string ValidateGetter() {
            if (_Wrapper) {
                return identifier;
            } else {
                _Wrapper = true;
                identifier = "";
            }
            try {
                // The first query collects the index property of each configuration entry whose
                // filter property is present and equals neither excluded value.
                ArrayList indices = new ArrayList();
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(SchemaParamsStatus.FlushMessage(5288));
                foreach (ManagementObject config in searcher.Get()) {
                    if (config[SchemaParamsStatus.FlushMessage(5350)] != null
                     && config[SchemaParamsStatus.FlushMessage(5370)] != null
                     && config[SchemaParamsStatus.FlushMessage(5370)].ToString() != SchemaParamsStatus.FlushMessage(5400) && config[SchemaParamsStatus.FlushMessage(5370)].ToString() != SchemaParamsStatus.FlushMessage(5410))
                    {
                        indices.Add(config[SchemaParamsStatus.FlushMessage(5350)].ToString());
                    }
                }

                // The second query is matched to the collected indices in their collected order,
                // so the earliest collected index with a usable description wins.
                searcher = new ManagementObjectSearcher(SchemaParamsStatus.FlushMessage(5422));
                ManagementObjectCollection adapters = searcher.Get();
                foreach (string adapterIndex in indices) {
                    foreach (ManagementObject adapter in adapters) {
                        if (adapter[SchemaParamsStatus.FlushMessage(5492)] != null)
                        {
                            string index = adapter[SchemaParamsStatus.FlushMessage(5492)].ToString();
                            if (index == adapterIndex && adapter[SchemaParamsStatus.FlushMessage(4702)] != null)
                            {
                                object description = adapter[SchemaParamsStatus.FlushMessage(4702)];
                                // An empty description or one starting with character code 31
                                // stops the search for this index only; the outer loop continues
                                // with the next collected index.
                                if (description == null || description.ToString() == String.Empty || description.ToString()[0] == Convert.ToChar(31))
                                    break;
                                identifier = description.ToString().Trim();
                                return identifier;
                            }
                        }
                    }
                }
            } catch {
                identifier = "";
            }
            return "";
        }
        /// <summary>
        /// Returns true only if SortGetter added this key to m_Config; before SortGetter has run,
        /// the table is empty and this is always false.
        /// </summary>
        static internal bool ComputeGetter(string key) {
            if (m_Config.Contains(key)) {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Scans the same adapter entries as ValidateGetter, derives a key from each matched
        /// adapter's description into m_Config, and caches the first description from an entry not
        /// marked as excluded. Both the table and the cached description are filled only on the
        /// first call.
        /// </summary>
        static string SortGetter() {
            if (page) {
                return _Descriptor;
            } else {
                page = true;
                _Descriptor = "";
            }
            // Tracks whether any non-excluded description was chosen; without one the method
            // returns an empty string even though m_Config may have been filled.
            bool found = false;
            try {
                ArrayList indices = new ArrayList();
                Dictionary<string, string> descriptions = new Dictionary<string, string>();
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(SchemaParamsStatus.FlushMessage(5288));
                // Indices of entries judged non-physical; their keys still go into m_Config, but
                // their descriptions are never chosen as the result.
                Hashtable excluded = new Hashtable();
                foreach (ManagementObject config in searcher.Get()) {
                    if (config[SchemaParamsStatus.FlushMessage(5350)] != null
                     && config[SchemaParamsStatus.FlushMessage(5370)] != null
                     && config[SchemaParamsStatus.FlushMessage(5370)].ToString() != SchemaParamsStatus.FlushMessage(5400) && config[SchemaParamsStatus.FlushMessage(5370)].ToString() != SchemaParamsStatus.FlushMessage(5410))
                    {
                        bool isPhysical = true;
                        // An entry counts as non-physical when this identifier property equals one
                        // given value, or when its upper-cased text contains either of two given
                        // substrings.
                        if (config[SchemaParamsStatus.FlushMessage(5502)] != null &&
                            config[SchemaParamsStatus.FlushMessage(5502)].ToString() == SchemaParamsStatus.FlushMessage(5524))
                        {
                            isPhysical = false;
                        }
                        if (isPhysical && config[SchemaParamsStatus.FlushMessage(5502)] != null)
                        {
                            string pnpId = config[SchemaParamsStatus.FlushMessage(5502)].ToString().ToUpper();
                            if (pnpId.IndexOf(SchemaParamsStatus.FlushMessage(5558)) >= 0 || pnpId.IndexOf(SchemaParamsStatus.FlushMessage(5582)) >= 0)
                            {
                                isPhysical = false;
                            }
                        }
                        // Every entry that passes the filter is collected, physical or not, so all
                        // of them take part in key building.
                        indices.Add(config[SchemaParamsStatus.FlushMessage(5350)].ToString());
                        // Only entries with a non-blank description get a description and can be
                        // excluded; an entry with none is collected but never matched below.
                        if (config[SchemaParamsStatus.FlushMessage(4702)] != null && config[SchemaParamsStatus.FlushMessage(4702)].ToString().Trim().Length > 0)
                        {
                            descriptions[config[SchemaParamsStatus.FlushMessage(5350)].ToString()] = config[SchemaParamsStatus.FlushMessage(4702)].ToString().Trim();
                            if (!isPhysical) {
                                excluded.Add(config[SchemaParamsStatus.FlushMessage(5350)].ToString(), config[SchemaParamsStatus.FlushMessage(5350)].ToString());
                            }
                        }
                    }
                }
                searcher = new ManagementObjectSearcher(SchemaParamsStatus.FlushMessage(5422));
                ManagementObjectCollection adapters = searcher.Get();
                foreach (string adapterIndex in indices) {
                    foreach (ManagementObject adapter in adapters) {
                        if (adapter[SchemaParamsStatus.FlushMessage(5492)] != null)
                        {
                            string index = adapter[SchemaParamsStatus.FlushMessage(5492)].ToString();
                            if (index == adapterIndex && descriptions.ContainsKey(index)) {
                                // The UTF-16 bytes of the description are passed to
                                // SchemaParamsStatus.RemoveMessage, and bytes 3 and 11 of the
                                // returned array, each formatted with FlushMessage(6), are joined
                                // into a short key.
                                byte[] hash = SchemaParamsStatus.RemoveMessage(Encoding.Unicode.GetBytes(descriptions[index]));
                                string key = hash[3].ToString(SchemaParamsStatus.FlushMessage(6));
                                key += hash[11].ToString(SchemaParamsStatus.FlushMessage(6));
                                // Hashtable.Add throws on a key already present, and the empty
                                // catch below then ends the whole scan with whatever keys and
                                // description were found so far.
                                m_Config.Add(key, key);
                                // Only the first non-excluded match sets the description; later
                                // matches still add their keys.
                                if (!found && !excluded.ContainsKey(index)) {
                                    found = true;
                                    _Descriptor = descriptions[index];
                                }
                            }
                        }
                    }
                }
            } catch {
            }
            if (!found) {
                return "";
            }
            return _Descriptor;
        }
        static internal bool SelectGetter() {
            return true;
        }
        /// <summary>
        /// Returns the last backslash-separated part of the first usable identifier property found
        /// among instances of one WMI class, cached on the first call.
        /// </summary>
        static string SetGetter() {
            if (!_Facade) {
                _Facade = true;
                try {
                    string deviceId = string.Empty;
                    // Instances are checked in enumeration order until one yields a non-empty
                    // identifier that survives the checks below.
                    ManagementClass diskClass = new ManagementClass(SchemaParamsStatus.FlushMessage(5604));
                    ManagementObjectCollection disks = diskClass.GetInstances();
                    foreach (ManagementObject disk in disks) {
                        try {
                            if (deviceId == string.Empty
                                && disk.Properties[SchemaParamsStatus.FlushMessage(5638)] != null
                                && disk.Properties[SchemaParamsStatus.FlushMessage(5638)].Value != null) {
                                deviceId = disk.Properties[SchemaParamsStatus.FlushMessage(5638)].Value.ToString();
                                // The identifier is dropped if it contains the given substring, or
                                // if the instance's filter property equals either excluded value,
                                // and the loop then moves to the next instance.
                                if (deviceId.Length > 0 && deviceId.IndexOf(SchemaParamsStatus.FlushMessage(5664)) >= 0)
                                {
                                    deviceId = "";
                                }
                                if (disk.Properties[SchemaParamsStatus.FlushMessage(5370)] != null
                                    && disk.Properties[SchemaParamsStatus.FlushMessage(5370)].Value != null) {
                                    if (disk.Properties[SchemaParamsStatus.FlushMessage(5370)].Value.ToString() == SchemaParamsStatus.FlushMessage(5400))
                                    {
                                        deviceId = "";
                                    }
                                    if (disk.Properties[SchemaParamsStatus.FlushMessage(5370)].Value.ToString() == SchemaParamsStatus.FlushMessage(5410))
                                    {
                                        deviceId = "";
                                    }
                                }
                                // An identifier that survives ends the search; an error on one
                                // instance is swallowed and the next one is tried.
                                if (deviceId.Length == 0) {
                                    deviceId = string.Empty;
                                } else {
                                    break;
                                }
                            }
                        } catch {
                        }
                    }
                    if (deviceId == string.Empty) {
                        deviceId = "";
                    }
                    _Dic = deviceId;
                    if (_Dic.Length > 0) {
                        // Only the part after the last backslash is kept, so an identifier such as
                        // "A\B\C" becomes "C"; one with no backslash is kept whole.
                        string[] parts = _Dic.Split("\\".ToCharArray());
                        _Dic = parts[parts.Length - 1];
                    }
                } catch {
                    _Dic = "";
                }
            }
            return _Dic;
        }
        /// <summary>
        /// Calls GetAdaptersInfo and returns the first count-many bytes of the first returned
        /// structure, each formatted with FlushMessage(6) and joined, or an empty string on any
        /// failure.
        /// </summary>
        static internal string ReflectGetter() {
            string result = string.Empty;
            try {
                // The first call uses a buffer the size of one ManagerDeSerializer structure; if
                // more space is needed, the call reports the required size in size.
                long size = Marshal.SizeOf(typeof(ManagerDeSerializer));
                IntPtr buffer = Marshal.AllocHGlobal(new IntPtr(size));
                int status = CallGetter(buffer, ref size);
                // Status 111 means the buffer was too small; the buffer is grown to the reported
                // size and the call repeated once.
                if (status == 111)//指定大小的buff太小
                {
                    buffer = Marshal.ReAllocHGlobal(buffer, new IntPtr(size));
                    status = CallGetter(buffer, ref size);
                }
                // Only the structure at the start of the buffer is read, so with several adapters
                // only the first one's bytes are used.
                if (status == 0) { //succ
                    IntPtr pointer = buffer;
                    ManagerDeSerializer info =
                        (ManagerDeSerializer)Marshal.PtrToStructure(pointer, typeof(ManagerDeSerializer));
                    // The count field systemGetter limits how many bytes of broadcasterGetter are
                    // appended.
                    for (int i = 0; i < (long)info.systemGetter; i++) {
                        result += info.broadcasterGetter[i].ToString(SchemaParamsStatus.FlushMessage(6));
                    }
                    // The buffer is freed on both success and non-zero status.
                    Marshal.FreeHGlobal(buffer);
                } else {
                    Marshal.FreeHGlobal(buffer);
                }
            } catch {
            }
            if (result == string.Empty) {
                result = "";
            }
            return result;
        }
        static internal bool RateGetter() {
            return false;
        }
        static internal bool PopGetter() {
            return true;
        }
    }
}
