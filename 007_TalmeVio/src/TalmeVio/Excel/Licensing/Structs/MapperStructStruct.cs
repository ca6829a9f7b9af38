/*
 * Provides license checks and symmetric encryption helpers. Two methods send bytes through
 * Account.MapDispatcher under the shared lock, differing only in their trailing flags. Two methods
 * encrypt and decrypt in CBC mode, using the algorithm from SchemaParamsStatus.NewMessage, the key
 * Account.merchant and the IV Account._System. The last two turn a FlushMessage string into UTF-16
 * bytes.
 */
namespace TalmeVio.Excel.Licensing.Structs;

using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using TalmeVio.Common;
using TalmeVio.Excel.Licensing.Instances;

using TalmeVio.Excel.Licensing.States;

static class MapperStructStruct
{
    /// <summary>
    /// Result buffer for ChangeSerializer. It is reset to empty before MapDispatcher runs and read
    /// afterwards, so the caller gets an empty array unless MapDispatcher stores something.
    /// </summary>
    internal static byte[] exceptionModel = new byte[0];

	/// <summary>
	/// Checks the given license data.
	/// </summary>
	public static bool CalculateSerializer(byte[] data)
	{
		lock(Account.m_Composer)
		{
			// Returns true only when MapDispatcher returns non-null. The only difference from
			// ChangeSerializer's call is which of the last three flags is set.
			if( new Account().MapDispatcher (null, Type.GetTypeFromHandle(CodePrototypeInstance.GetTypeHandle(33554495)), null, true, false, false, false, "", "", data, false, true, false) != null) {
				return true;
			}
			else {
				return false;
			}
		}

	}

    public static byte[] ChangeSerializer(byte[] data)
    {

        exceptionModel = new byte[0];

        lock(Account.m_Composer)
        {
			new Account().MapDispatcher (null, Type.GetTypeFromHandle(CodePrototypeInstance.GetTypeHandle(33554495)), null, true, false, false, false, "", "", data, false, false, true);
        }

        return MapperStructStruct.exceptionModel;
    }

	/// <summary>
	/// Encrypts the given data.
	/// </summary>
	public static byte[] FlushSerializer(byte[] clearText)
	{
		// Both locals refer to the input array, which is only read. The result is a new array
		// taken from the memory stream.
		byte[] cipheredData = clearText;
		byte[] bytes = cipheredData;
		SymmetricAlgorithm symmetricAlgorithm = SchemaParamsStatus.NewMessage();
		symmetricAlgorithm.Mode = CipherMode.CBC;
		ICryptoTransform cryptoTransform = symmetricAlgorithm.CreateEncryptor(Account.merchant, Account._System);
		var memoryStream = new MemoryStream();
		var cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Write);
		cryptoStream.Write(bytes, 0, bytes.Length);
		// FlushFinalBlock writes the final padded block. Without it, the last block would be
		// missing from the output.
		cryptoStream.FlushFinalBlock();
		cipheredData = memoryStream.ToArray();
		memoryStream.Close();
		return cipheredData;
	}

	/// <summary>
	/// Decrypts the given data; returns null on failure.
	/// </summary>

	public static byte[] LoginSerializer(byte[] cipherSecret)
	{
		// Any failure, such as a wrong key, bad padding or null input, returns null instead of
		// throwing, so callers must check for null.
		try {
			byte[] cipheredData = cipherSecret;
			SymmetricAlgorithm symmetricAlgorithm = SchemaParamsStatus.NewMessage();
			symmetricAlgorithm.Mode = CipherMode.CBC;
			ICryptoTransform cryptoTransform = symmetricAlgorithm.CreateDecryptor(Account.merchant, Account._System);
			var memoryStream = new MemoryStream();
			var cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Write);
			cryptoStream.Write(cipheredData, 0, cipheredData.Length);
			cryptoStream.FlushFinalBlock();
			byte[] administratorAction = memoryStream.ToArray();
			memoryStream.Close();
			cryptoStream.Close();
			return administratorAction;
		}
		catch {
			return null;
		}
	}

	public static byte[] DefineSerializer()
	{
		// Applies RemoveMessage to the UTF-16 bytes from CollectSerializer.
		return SchemaParamsStatus.RemoveMessage(CollectSerializer());
	}

	internal static byte[] CollectSerializer()
	{
		string UNICODE = SchemaParamsStatus.FlushMessage(3412);
		// Encoding.Unicode is UTF-16 little-endian, two bytes per character: "AB" becomes 41 00 42
		// 00.
		return Encoding.Unicode.GetBytes(UNICODE);
	}
}
