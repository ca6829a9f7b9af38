/*
 * Derives machine-bound identifier strings and license key strings, and reads and writes license
 * files for the Account license provider. DefineDispatcher takes a hardware value from a fallback
 * chain, adds a fixed suffix and an optional broadcaster prefix, encrypts it with FlushDispatcher,
 * and formats the first 16 bytes of the Base64 text's UTF-16 encoding into a grouped string kept
 * in m_Tag. LoginDispatcher applies the same formatting to a fixed message and, when asked, calls
 * DefineDispatcher first and stores its result in strategy. Each hardware lookup caches its result
 * in a static field behind a flag (_Role, m_Filter, _Observer, creator), so its queries run at
 * most once per process even when they fail. UpdateDispatcher also fills _Exporter with short key
 * parts taken from wired adapter addresses, which PublishDispatcher checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Management;
using TalmeVio.Data;
using System.ServiceModel;
using System.Web.Services;
using TalmeVio.Model;
using System.ServiceModel.Channels;
using System.ComponentModel;
using System.Security.Cryptography;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using TalmeVio.Excel.Licensing.States;

namespace TalmeVio.Common
{
    internal partial class Account : LicenseProvider
    {
        /// <summary>
        /// Turns the UTF-16 bytes of plainText into Base64 ciphertext, using CBC mode on the
        /// algorithm from SchemaParamsStatus.NewMessage with a fixed key and IV. Equal input
        /// therefore always gives equal output, and the tag and key builders below depend on that
        /// to produce stable strings.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string FlushDispatcher(string plainText)
        {
            // CreateEncryptor rejects a key or IV whose length the algorithm does not accept, so
            // these 32 and 16 byte lengths must match the algorithm's key and block sizes.
            byte[] key = Encoding.ASCII.GetBytes("YOUR-32-BYTE-ENCRYPTION-KEY-HERE");
            byte[] iv = Encoding.ASCII.GetBytes("YOUR-16-BYTE-IV!");

            SymmetricAlgorithm algorithm = SchemaParamsStatus.NewMessage();
            algorithm.Mode = CipherMode.CBC;
            ICryptoTransform encryptor = algorithm.CreateEncryptor(key, iv);

            MemoryStream memoryStream = new MemoryStream();
            CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);
            byte[] plainBytes = Encoding.Unicode.GetBytes(plainText);
            cryptoStream.Write(plainBytes, 0, plainBytes.Length);
            // FlushFinalBlock writes the padded last block into memoryStream, so ToArray must come
            // after it or that block would be missing.
            cryptoStream.FlushFinalBlock();
            byte[] cipherBytes = memoryStream.ToArray();
            memoryStream.Close();
            cryptoStream.Close();

            // Base64 of n bytes has 4*ceil(n/3) characters. With the default PKCS7 padding and a
            // 16-byte block, a two-character input (4 bytes) becomes one 16-byte block, which
            // gives 24 characters.
            return Convert.ToBase64String(cipherBytes);
        }

        /// <summary>
        /// When includeMachine is true, this refreshes m_Tag through DefineDispatcher and caches
        /// the resulting key in strategy. Otherwise it only formats the fixed message, with no
        /// prefix and no caching.
        /// </summary>
        internal static string LoginDispatcher(bool includeMachine)
        {
            if (includeMachine)
            {
                DefineDispatcher();
            }

            string key = SchemaParamsStatus.FlushMessage(4294);

            // broadcaster must not be null here, because its Length is read. An empty broadcaster
            // leaves the key unprefixed.
            if (includeMachine && broadcaster.Length > 0)
            {
                key = broadcaster + key;
            }

            key = FlushDispatcher(key);

            // Base64 characters are ASCII, so in UTF-16 every odd-indexed byte is zero. The 16
            // bytes read below therefore come from the first 8 Base64 characters, and the
            // ciphertext text must be at least that long.
            byte[] bytes = Encoding.Unicode.GetBytes(key);

            key = "";
            // Each byte is formatted with the format string from FlushMessage(6), and the results
            // are joined with no separator.
            for (int i = 0; i < 16; i++) key += bytes[i].ToString(SchemaParamsStatus.FlushMessage(6));
            key = SchemaParamsStatus.FlushMessage(4378) + key + SchemaParamsStatus.FlushMessage(4384);

            // Each Insert works on the string left by the previous one, so the later positions
            // already count the separators inserted before them. With a one-character separator,
            // the text is split after 9 characters and then after every 4. The string must be long
            // enough for each position.
            key = key.Insert(9, SchemaParamsStatus.FlushMessage(2786));
            key = key.Insert(14, SchemaParamsStatus.FlushMessage(2786));
            key = key.Insert(19, SchemaParamsStatus.FlushMessage(2786));
            key = key.Insert(24, SchemaParamsStatus.FlushMessage(2786));

            if (includeMachine)
            {
                strategy = key;
            }

            return key;
        }

        /// <summary>
        /// Rebuilds m_Tag from scratch on every call and returns it. The hardware lookups it calls
        /// are cached, but the encryption and formatting run each time.
        /// </summary>
        internal static string DefineDispatcher()
        {
            m_Tag = "";

            // A _Container value of 29 or more characters is used as the machine value and skips
            // every hardware lookup.
            if (_Container != null && _Container.Length >= 29)
            {
                m_Tag = _Container;
            }
            else
            {
                // The next source is tried only when the previous one throws. An empty string
                // returned without an exception is kept as the machine value.
                try
                {
                    m_Tag = InterruptDispatcher();
                }
                catch
                {
                    try
                    {
                        m_Tag = ValidateGetter();
                    }
                    catch
                    {
                        try
                        {

                            m_Tag = InsertDispatcher();
                        }
                        catch
                        {
                            m_Tag = "";
                        }
                    }
                }
            }

            // The suffix is appended even when every source gave an empty string, so the encrypted
            // input is never empty.
            m_Tag += SchemaParamsStatus.FlushMessage(4390);

            if (broadcaster.Length > 0) { m_Tag = broadcaster + m_Tag; }

            // These steps repeat LoginDispatcher's formatting. Changing one without the other
            // makes tags and keys differ in layout.
            m_Tag = FlushDispatcher(m_Tag);

            byte[] bytes = Encoding.Unicode.GetBytes(m_Tag);

            m_Tag = "";
            for (int i = 0; i < 16; i++)
                m_Tag += bytes[i].ToString(SchemaParamsStatus.FlushMessage(6));
            m_Tag = SchemaParamsStatus.FlushMessage(4378) + m_Tag + SchemaParamsStatus.FlushMessage(4384);

            m_Tag = m_Tag.Insert(9, SchemaParamsStatus.FlushMessage(2786));
            m_Tag = m_Tag.Insert(14, SchemaParamsStatus.FlushMessage(2786));
            m_Tag = m_Tag.Insert(19, SchemaParamsStatus.FlushMessage(2786));
            m_Tag = m_Tag.Insert(24, SchemaParamsStatus.FlushMessage(2786));

            return m_Tag;
        }

        /// <summary>
        /// Creates a TagGetter with the given key size and loads its key from the XML string
        /// through FromXmlString.
        /// </summary>
        internal static TagGetter CollectDispatcher(string xml, int keySize)
        {
            TagGetter provider = new TagGetter(keySize);
            provider.FromXmlString(xml);
            return provider;
        }

        /// <summary>
        /// Passes the data and signature to the provider's ExcludeModel and returns its result
        /// unchanged.
        /// </summary>
        internal static bool PatchDispatcher(TagGetter provider, byte[] data, byte[] signature)
        {
            return provider.ExcludeModel(data, signature);
        }

        /// <summary>
        /// Reads the whole file into an array sized from the stream length. The cast to int assumes
        /// the file fits in one array.
        /// </summary>
        internal static byte[] PrepareDispatcher(string path)
        {
            byte[] buffer;
            //opens the license key file and reads the entire content

            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                int offset = 0;

                long length = stream.Length;
                int remaining = (int)length;

                buffer = new byte[remaining];

                while (remaining > 0)
                {
                    // Read may return fewer bytes than requested, so the loop advances offset and
                    // reduces remaining by the actual count until the buffer is full.
                    int read = stream.Read(buffer, offset, remaining);

                    // iteration continues until all the bytes are read
                    offset += read;
                    remaining -= read;
                }
            }
            return buffer;
        }

        //######################
        /// <summary>
        /// write a file
        /// </summary>
        /// <param name="path">path of the file</param>
        /// <param name="data">contents of the file</param>
        //######################
        public static void AwakeDispatcher(string path, byte[] data)
        {
            // FileMode.Create truncates an existing file or creates a new one. FileShare.Read lets
            // other readers open it while it is being written.
            using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                stream.Write(data, 0, data.Length);
            }
        }


        /// <summary>
        /// Opens the target formed by path, the FlushMessage(4474) text and name through
        /// VerifyDispatcher, using the access value in expression. It then reads VisitDispatcher's
        /// size worth of bytes and decodes the whole buffer as ASCII.
        /// </summary>
        private static string PushDispatcher(string path, string name)
        {
            uint handle = VerifyDispatcher(path + SchemaParamsStatus.FlushMessage(4474) + name, expression, 1, IntPtr.Zero, 3, 0, IntPtr.Zero);

            // A returned handle of uint.MaxValue is treated as failure and leads to the exception
            // carrying the path.
            if (handle != uint.MaxValue)
            {
                uint size = VisitDispatcher(handle, IntPtr.Zero);

                byte[] buffer = new byte[size];

                uint bytesRead = 0;

                AddDispatcher(handle, buffer, size, ref bytesRead, IntPtr.Zero);
                // The handle is released before decoding, so nothing after this point uses it.
                ResetDispatcher(handle);

                return Encoding.ASCII.GetString(buffer, 0, buffer.Length);
            }
            throw new Exception(path);
        }

        /// <summary>
        /// Writes content as ASCII to the target built the same way as in PushDispatcher, using
        /// _Advisor as the access value. It returns the number of bytes written, or 33 when
        /// IncludeDispatcher reports failure.
        /// </summary>
        private static uint CancelDispatcher(string content, string path, string name)
        {
            uint written = 0;
            byte[] bytes = Encoding.ASCII.GetBytes(content);

            uint handle = VerifyDispatcher(path + SchemaParamsStatus.FlushMessage(4474) + name, _Advisor, 2, IntPtr.Zero, 2, 0, IntPtr.Zero);

            bool success = IncludeDispatcher(handle, bytes, (uint)bytes.Length, ref written, IntPtr.Zero);
            ResetDispatcher(handle);

            if (!success)
            {
                return 33;
            }
            return written;
        }

        /// <summary>
        /// Uses the first instance whose FlushMessage(4562) property is non-empty, first through a
        /// searcher query and then, if that throws, through a ManagementClass enumeration. _Role is
        /// set even when both fail, so later calls return the cached _Product without querying
        /// again.
        /// </summary>
        private static string InsertDispatcher()
        {
            if (!_Role)
            {
                try
                {
                    string product = string.Empty;
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher(SchemaParamsStatus.FlushMessage(4480));
                    foreach (ManagementObject wmi in searcher.Get().OfType<ManagementObject>())
                    {

                        if (product == String.Empty)
                        {
                            try
                            {
                                // A missing or null property makes this line throw. The empty
                                // catch then moves on to the next instance.
                                product = wmi[SchemaParamsStatus.FlushMessage(4562)].ToString();

                                if (product.Length == 0)
                                {
                                    product = String.Empty;
                                }
                                else
                                {
                                    break;
                                }
                            }
                            catch { }
                        }
                    }
                    // This runs only when the enumeration finished without an outer exception, so
                    // an empty result is cached too.
                    _Product = product;
                }
                catch
                {
                    try
                    {
                        string product = string.Empty;

                        ManagementClass managementClass = new ManagementClass(SchemaParamsStatus.FlushMessage(4588));
                        ManagementObjectCollection moc = managementClass.GetInstances();
                        foreach (ManagementObject mo in moc)
                        {
                            if (product == String.Empty)
                            {
                                try
                                {
                                    product = mo.Properties[SchemaParamsStatus.FlushMessage(4562)].Value.ToString();

                                    if (product.Length == 0)
                                    {
                                        product = String.Empty;
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                                catch { }
                            }
                        }
                        _Product = product;
                    }
                    catch { }
                }
                _Role = true;
            }

            if (_Product == string.Empty) _Product = "";

            return _Product;
        }


        /// <summary>
        /// m_Filter is set before the query, so a failed query is not retried. If any of the three
        /// property reads throws, _Process keeps whatever value it held before.
        /// </summary>
        private static string InterruptDispatcher()
        {
            if (!m_Filter)
            {
                m_Filter = true;

                try
                {
                    ManagementObjectCollection winInstance = ForgotDispatcher(SchemaParamsStatus.FlushMessage(4622));
                    // The three property values are joined with no separator. Their order matters
                    // because the result feeds the encrypted tag.
                    _Process = SetupDispatcher(winInstance, SchemaParamsStatus.FlushMessage(4656)) +
                               SetupDispatcher(winInstance, SchemaParamsStatus.FlushMessage(4674)) +
                               SetupDispatcher(winInstance, SchemaParamsStatus.FlushMessage(4702));
                }
                catch { }

                if (_Process == string.Empty) _Process = "";
            }
            return _Process;
        }

        /// <summary>
        /// Prefers ReflectGetter's value. Only when that value is empty does it scan instances of
        /// the FlushMessage(4730) class, taking the first one whose boolean property 4800 is true
        /// and whose property 4822 is non-empty, upper-cased and with the FlushMessage(4474) text
        /// removed.
        /// </summary>
        private static string StartDispatcher()
        {
            if (!_Observer)
            {
                try
                {
                    string psUnencrypted = ReflectGetter();

                    if (psUnencrypted.Length == 0)
                    {
                        psUnencrypted = String.Empty;

                        ManagementClass mcBaseBoard = new ManagementClass(SchemaParamsStatus.FlushMessage(4730));
                        ManagementObjectCollection mocBaseBoard = mcBaseBoard.GetInstances();
                        foreach (ManagementObject moBaseBoard in mocBaseBoard)
                        {
                            if (psUnencrypted != string.Empty) break;

                            try
                            {
                                // The null checks come before the cast. A non-boolean value makes
                                // the cast throw, and the catch then skips that instance.
                                if ((moBaseBoard[SchemaParamsStatus.FlushMessage(4800)] != null) && (bool)moBaseBoard[SchemaParamsStatus.FlushMessage(4800)] &&
                                    (moBaseBoard[SchemaParamsStatus.FlushMessage(4822)] != null) && (moBaseBoard[SchemaParamsStatus.FlushMessage(4822)].ToString().Length > 0))
                                {
                                    psUnencrypted = moBaseBoard[SchemaParamsStatus.FlushMessage(4822)].ToString().ToUpper();
                                    psUnencrypted = psUnencrypted.Replace(SchemaParamsStatus.FlushMessage(4474), "");
                                }
                            }
                            catch { }
                        }
                    }

                    // When ReflectGetter throws, this assignment is skipped and request keeps its
                    // earlier value, but _Observer is still set.
                    request = psUnencrypted;
                }
                catch { }
                _Observer = true;
            }

            if (request == string.Empty) request = "";

            return request;
        }

        /// <summary>
        /// Reports whether key is among the key parts added to _Exporter, for example by
        /// UpdateDispatcher.
        /// </summary>
        internal static bool PublishDispatcher(string key)
        {
            if (_Exporter.Contains(key)) return true;
            return false;
        }

        /// <summary>
        /// Collects the addresses of adapters whose FlushMessage(5074) property contains
        /// FlushMessage(5100). Then, among wired IPv4 interfaces, it picks the one in that set with
        /// the lowest IPv4 interface index and caches its address, split into pairs, in policy. On
        /// failure or no match, it falls back to StartDispatcher.
        /// </summary>
        private static string UpdateDispatcher()
        {
            if (!creator)
            {
                try
                {
                    List<string> PhysicalAddressWirelessNetworks = new List<string>();

                    ManagementObjectSearcher moc = new ManagementObjectSearcher(SchemaParamsStatus.FlushMessage(4846));

                    foreach (ManagementObject oMO in moc.Get())
                    {
                        // A missing property throws here and ends the whole try block, which sends
                        // control to the StartDispatcher fallback.
                        if (oMO[SchemaParamsStatus.FlushMessage(5074)].ToString().Contains(SchemaParamsStatus.FlushMessage(5100)))
                        {
                            string address = oMO[SchemaParamsStatus.FlushMessage(5112)].ToString().Replace(SchemaParamsStatus.FlushMessage(4474), "");
                            PhysicalAddressWirelessNetworks.Add(address);
                        }
                    }

                    string bestAddress = "";

                    int lowestIndex = int.MaxValue;
                    string unencrypted = "";

                    foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        if ((nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet) ||
                           (nic.NetworkInterfaceType == NetworkInterfaceType.FastEthernetFx) ||
                         (nic.NetworkInterfaceType == NetworkInterfaceType.FastEthernetT))
                        {
                            if (nic.Supports(NetworkInterfaceComponent.IPv4))
                            {
                                String psUnencrypted = nic.GetPhysicalAddress().ToString();
                                try
                                {
                                    if ((psUnencrypted != null) && (psUnencrypted.Length > 0))
                                    {
                                        unencrypted = "";

                                        if (psUnencrypted.Length > 0)
                                        {
                                            // The address is split into two-character pairs joined
                                            // by the FlushMessage(2786) text, so "001A2B3C4D5E"
                                            // gives six pairs. An odd trailing character is
                                            // dropped.
                                            for (int i = 0; i < psUnencrypted.Length / 2; i++)
                                            {
                                                if (i > 0) unencrypted += SchemaParamsStatus.FlushMessage(2786);
                                                unencrypted += psUnencrypted.Substring(i * 2, 2);
                                            }

                                            //Convert to bytes
                                            byte[] bytes = SchemaParamsStatus.RemoveMessage(Encoding.Unicode.GetBytes(unencrypted));

                                            //create the key from the bytes
                                            String keyPart = bytes[3].ToString(SchemaParamsStatus.FlushMessage(6));
                                            // The RemoveMessage output needs at least 12 bytes.
                                            // Any exception in this block, including one from Add,
                                            // is swallowed, and the adapter still takes part in
                                            // the lowest-index choice below.
                                            keyPart += bytes[11].ToString(SchemaParamsStatus.FlushMessage(6));

                                            _Exporter.Add(keyPart, keyPart);
                                        }
                                    }
                                }
                                catch { }

                                // Matching compares GetPhysicalAddress().ToString() text with the
                                // WMI value after the FlushMessage(4474) text is removed. They
                                // match only when both are spelled the same way.
                                if (PhysicalAddressWirelessNetworks.Contains(psUnencrypted))
                                {
                                    IPv4InterfaceProperties InterfaceProperties = nic.GetIPProperties().GetIPv4Properties();

                                    if (InterfaceProperties != null)
                                    {
                                        //keep the adapter with the lowest interface index
                                        if (InterfaceProperties.Index < lowestIndex)
                                        {
                                            // With matching adapters at indexes 12 and 7, index 7
                                            // is kept. On a tie, the first one enumerated stays.
                                            lowestIndex = InterfaceProperties.Index;
                                            bestAddress = psUnencrypted;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    unencrypted = "";
                    // An empty bestAddress means no wired IPv4 adapter appeared in the WMI set, so
                    // the motherboard-based value from StartDispatcher is used instead.
                    if (bestAddress.Length > 0)
                    {
                        for (int i = 0; i < bestAddress.Length / 2; i++)
                        {
                            if (i > 0) unencrypted += SchemaParamsStatus.FlushMessage(2786);
                            unencrypted += bestAddress.Substring(i * 2, 2);
                        }

                        policy = unencrypted;
                    }
                    else
                    {
                        //Something failed so use alternative
                        policy = StartDispatcher();
                    }
                }

                catch
                {
                    policy = StartDispatcher();
                }

                // Set on both the success and the fallback paths, so policy is computed only once.
                creator = true;
                if (policy == string.Empty) policy = "";
            }

            return policy;
        }

        /// <summary>
        /// Returns the property value from the first instance whose property can be read, even if
        /// that value is an empty string. Instances that throw are skipped, and any failure to
        /// enumerate returns an empty string.
        /// </summary>
        internal static string LogoutDispatcher(string className, string propertyName)
        {
            string value = "";

            try
            {
                ManagementClass managementClass = new ManagementClass(className);
                ManagementObjectCollection instances = managementClass.GetInstances();
                foreach (ManagementObject instance in instances)
                {
                    if (value == "")
                    {
                        try
                        {
                            value = instance[propertyName].ToString();
                            break;
                        }
                        catch { value = ""; }
                    }
                }
            }
            catch { value = ""; }

            return value;
        }
    }
}
