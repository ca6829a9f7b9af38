/*
 * Encrypts and decrypts strings with DES through CryptoStream (CBC mode and PKCS7 padding by
 * default), taking the first eight characters of a key string as the DES key and the shared static
 * field as the IV. The static constructor checks the license before it sets that IV and the
 * default key, so every method depends on that check passing. ReflectMessage puts a random filler
 * character before each character and then encrypts. SortMessage decrypts and drops that filler.
 * ExcludeMessage uses the same encoding for a joined string and also builds a byte array.
 */
using System.ComponentModel;
using TalmeVio.Excel.Licensing.Annotations;
using TalmeVio.Excel.Licensing.Instances;
using static TalmeVio.Excel.Licensing.States.SchemaParamsStatus;

[LicenseProvider(typeof(TalmeVio.Common.Account))]
public static class LicensingHelper
{
    /// <summary>
    /// IV shared by encryption and decryption, so ciphertext only decrypts while both sides see the
    /// same bytes; it is assigned in the static constructor.
    /// </summary>
    private static byte[] message;

    /// <summary>
    /// Default key used by EncryptForSQL and CallMessage; only its first eight characters count.
    /// </summary>
    internal static string dispatcher;

#pragma warning disable 649

    /// <summary>
    /// Both outputs stay null unless CalculateMessage(0) returns true.
    /// </summary>
    internal static void ExcludeMessage(string PublicStat,
    string dispatch, string verify, string comment, 
    out string expire, out byte[] mapQ)
    {
        expire = null;
        mapQ = null;
        var message = CalculateMessage(0);
        if (message)
        {
            // With separator S, dispatch "a", comment "c" and verify "v", this gives "aScSSv". If
            // comment already contains S, it gives "aScSv". A null comment throws at Contains.
            expire = ReflectMessage(
            dispatch + FlushMessage(0) + comment
            + (comment.Contains(FlushMessage(0)) 
            ? "" : FlushMessage(0)) + FlushMessage(0) + verify, PublicStat);
            var rand = new System.Random();
            var ser = InterceptorPrototypeAnnotation.PopSerializer();
            // Copy fills the array from index 16 onward, so only the first 16 bytes keep the
            // random values.
            mapQ = new byte[ser.Length + 16];
            rand.NextBytes(mapQ);
            System.Array.Copy(ser, 0, mapQ, 16, ser.Length);
            return;
        }
    }

    /// <summary>
    /// Returns the 32-byte SHA-256 of the UTF-8 bytes.
    /// </summary>
    internal static byte[] ValidateMessage(string message)
    {
        using (System.Security.Cryptography.HashAlgorithm algorithm = System.Security.Cryptography.SHA256.Create())
        {
            return algorithm.ComputeHash(System.Text.Encoding.UTF8.GetBytes(message));
        }
    }

    /// <summary>
    /// Formats each of the 32 hash bytes with the FlushMessage(6) format string and joins them.
    /// </summary>
    internal static string ComputeMessage(string value)
    {
        var b = new System.Text.StringBuilder();
        foreach (var bc in ValidateMessage(value))
        {
            b.Append(bc.ToString(FlushMessage(6)));
        }
        return b.ToString();
    }

    /// <summary>
    /// Keeps the characters at odd positions, undoing ReflectMessage. For example, decrypted "xAyB"
    /// yields "AB".
    /// </summary>
    internal static string SortMessage(string msg, string Host)
    {
        var decrypted = SetMessage(msg, Host);
        var value = string.Empty;
        bool oddDigit = true;
        foreach (var digit in decrypted)
        {
            if (oddDigit == false) value += digit.ToString();
            oddDigit = !oddDigit;
        }
        return value;
    }

    internal static string SetMessage(string msg, string key)
    {
        try
        {
            var TDES = new byte[20];
            // The key needs at least eight characters, or Substring throws. Those characters must
            // encode to exactly eight UTF-8 bytes to form a DES key.
            TDES = System.Text.Encoding.UTF8.GetBytes(key.Substring(0, 8));
            using (var DES = new System.Security.Cryptography.DESCryptoServiceProvider())
            {
                using (var ms = new System.IO.MemoryStream())
                {
                    using (var DESDecrypt = DES.CreateDecryptor(TDES, message))
                    {
                        using (var cryptoStream = new System.Security.Cryptography.CryptoStream(ms, DESDecrypt, System.Security.Cryptography.CryptoStreamMode.Write))
                        {
                            // The input must be Base64 from ConcatMessage with the same key;
                            // otherwise decoding or FlushFinalBlock throws.
                            var declassify = System.Convert.FromBase64String(msg);
                            cryptoStream.Write(declassify, 0, declassify.Length);
                            cryptoStream.FlushFinalBlock();
                            return System.Text.Encoding.UTF8.GetString(ms.ToArray());
                        }
                    }
                }
            }
        }
        catch (System.Exception ex)
        {
            throw ex;
        }
    }

    /// <summary>
    /// Encrypts with the default key; CallMessage reverses it.
    /// </summary>
    public static string EncryptForSQL(string value)
    {
        return ConcatMessage(value, dispatcher);
    }

    internal static string CallMessage(string msg)
    {
        return SetMessage(msg, dispatcher);
    }

    internal static string ReflectMessage(string alwaysReflect, string key)
    {
        var availableChars = FlushMessage(14);
        var random = new System.Random();
        var random_msg = string.Empty;
        // Doubles the length: "abc" becomes filler-a-filler-b-filler-c before encryption.
        foreach (var c in alwaysReflect)
        {
            int x = random.Next(0, availableChars.Length - 1);
            random_msg += availableChars[x];
            random_msg += c;
        }
        return ConcatMessage(random_msg, key);
    }

    internal static string ConcatMessage(string msg, string key)
    {
        try
        {
            var TDES = new byte[20];
            TDES = System.Text.Encoding.UTF8.GetBytes(key.Substring(0, 8));
            using (var DES = new System.Security.Cryptography.DESCryptoServiceProvider())
            {
                using (var ms = new System.IO.MemoryStream())
                {
                    using (var DESEncrypt = DES.CreateEncryptor(TDES, message))
                    {
                        using (var cryptoStream = new System.Security.Cryptography.CryptoStream(ms, DESEncrypt, System.Security.Cryptography.CryptoStreamMode.Write))
                        {
                            var msg_array = System.Text.Encoding.UTF8.GetBytes(msg);
                            cryptoStream.Write(msg_array, 0, msg_array.Length);
                            cryptoStream.FlushFinalBlock();
                            // The stream is read after FlushFinalBlock has written the padded last
                            // block.
                            return System.Convert.ToBase64String(ms.ToArray());
                        }
                    }
                }
            }
        }
        catch (System.Exception ex)
        {
            throw ex;
        }
    }

#pragma warning restore 649

    static LicensingHelper()
    {
        // Throws if the license check fails, so the type fails to initialize and no member can
        // run.
        LicenseManager.Validate(typeof(TalmeVio.Common.Account));
        CustomerPrototypeAnnotation.Initialize();
        message = new byte[] { 0x0, 0x0, 0x0, 0x0, 0x0, 0x0, 0x0, 0x0 };
        dispatcher = FlushMessage(142);
    }
}
