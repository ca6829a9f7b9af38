/*
 * Nested helpers of a LicenseProvider subclass that hold license state, turn it into encrypted
 * text and back, and check signed data. LookupKeys fills its key strings once from
 * StringTable.CryptoProvider before any of them is read. CheckContext writes its fields as
 * alternating key and value entries, encrypts them with a CBC cipher from
 * StringTable.CryptoProvider.CreateCipher, and Base64-encodes the result; DecryptSettings reverses
 * these steps and must get the same key and IV that EncryptSettings used. ClientSettings holds
 * client defaults, checks a length-prefixed signature over a payload, and exposes one static
 * SharedState for all instances.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.ComponentModel;
using System.IO;

namespace ActivationGuard
{
	internal partial class CubedLicenseProvider:LicenseProvider 
	{	
		#region Licensing Classes
		internal partial class LookupKeys
		{
			/// <summary>
			/// Runs once, before the first access to any LookupKeys member, so every key that
			/// CheckContext compares against or writes is already assigned. Each value is fetched
			/// by its numeric id.
			/// </summary>
			static LookupKeys()
			{
				// Called first, ahead of every StringTable lookup in this constructor, as it is in
				// the other constructors here.
				RuntimeBootstrap.Bootstrapper.Initialize();

				LookupText01=StringTable.CryptoProvider.GetString2(4152);
				Y95B1spexC=StringTable.CryptoProvider.GetString2(4198);
				LookupText03=StringTable.CryptoProvider.GetString2(4214);
				LookupText04=StringTable.CryptoProvider.GetString2(4264);
				LookupText05=StringTable.CryptoProvider.GetString2(4304);
				LookupText06=StringTable.CryptoProvider.GetString2(4342);
				LookupText07=StringTable.CryptoProvider.GetString2(4374);
				LookupText08=StringTable.CryptoProvider.GetString2(4412);
				LookupText09=StringTable.CryptoProvider.GetString2(4454);
				LookupText10=StringTable.CryptoProvider.GetString2(4496);
				LookupText11=StringTable.CryptoProvider.GetString2(4534);
				LookupText12=StringTable.CryptoProvider.GetString2(4572);
				LookupText13=StringTable.CryptoProvider.GetString2(4618);
				DefaultLicenseServer=StringTable.CryptoProvider.GetString2(4652);
				LookupText15=StringTable.CryptoProvider.GetString2(4714);
				LookupText16=StringTable.CryptoProvider.GetString2(4746);
				LookupText17=StringTable.CryptoProvider.GetString2(4772);
				LookupText18=StringTable.CryptoProvider.GetString2(4802);
				LookupText19=StringTable.CryptoProvider.GetString2(4826);
				LookupText20=StringTable.CryptoProvider.GetString2(4864);
				LookupText21=StringTable.CryptoProvider.GetString2(4896);
				LookupText22=StringTable.CryptoProvider.GetString2(4938);
				LookupText23=StringTable.CryptoProvider.GetString2(4974);
				LookupText24=StringTable.CryptoProvider.GetString2(5012);
				LookupText25=StringTable.CryptoProvider.GetString2(5046);
				LookupText26=StringTable.CryptoProvider.GetString2(5082);
				VersionKey=StringTable.CryptoProvider.GetString2(5110);
				ProductKey=StringTable.CryptoProvider.GetString2(5116);
				TrialDaysKey=StringTable.CryptoProvider.GetString2(5122);
				z6AePSWFON=StringTable.CryptoProvider.GetString2(5128);
				MachineIdKey=StringTable.CryptoProvider.GetString2(5134);
				IssuedDateKey=StringTable.CryptoProvider.GetString2(5140);
				ExpiryDateKey=StringTable.CryptoProvider.GetString2(5146);
				CustomerNameKey=StringTable.CryptoProvider.GetString2(5152);
				LastCheckDateKey=StringTable.CryptoProvider.GetString2(5158);
				IsActivatedKey=StringTable.CryptoProvider.GetString2(5164);
				iKrexsFi07=StringTable.CryptoProvider.GetString2(5170);
				CustomerCompanyKey=StringTable.CryptoProvider.GetString2(5176);
				LookupText39=StringTable.CryptoProvider.GetString2(5182);
				LookupText40=StringTable.CryptoProvider.GetString2(5190);
			}
		}
		
		/// <summary>
		/// Holds one license record in typed fields. EncryptSettings writes the fields in a fixed
		/// order. DecryptSettings reads entries in any order, so a field whose key is missing keeps
		/// its earlier value.
		/// </summary>
		internal class CheckContext
		{
			internal System.DateTime IssuedDate;
			internal System.DateTime ExpiryDate;
			internal System.DateTime LastCheckDate;
			internal int Version;
			internal int Product;
			internal int TrialDays;
			internal ulong MachineId;
			internal int GraceDays;
			internal string CustomerName;
			internal bool IsActivated;
			internal string CustomerEmail;
			internal string CustomerCompany;
			/// <summary>
			/// Working text for EncryptSettings. It holds key and value entries while they are
			/// added, then the Base64 result after encryption.
			/// </summary>
			string serializedBuffer;

			public CheckContext()
			{
				
				RuntimeBootstrap.Bootstrapper.Initialize();
				IssuedDate = System.DateTime.Now;
				ExpiryDate = System.DateTime.Now;
				// Date used when no last-check date has been stored; it is earlier than any real
				// check.
				LastCheckDate = new System.DateTime(1700, 1, 1);
				TrialDays = 1;
				CustomerName = "";
				IsActivated = true;
				CustomerEmail = "";
				CustomerCompany = "";
				serializedBuffer = "";
			}

			
			/// <summary>
			/// Reverses EncryptSettings: Base64 text, then CBC decryption with the given key and
			/// IV, then UTF-16 text, then key and value pairs. Returns false only when parsing a
			/// pair fails. Malformed Base64, a wrong key, or bad padding throws instead, because
			/// those steps run outside the try block.
			/// </summary>
			internal bool DecryptSettings(string settings, byte[] key, byte[] iv)
			{
				byte[] cipherBytes = System.Convert.FromBase64String(settings);
				SymmetricAlgorithm algorithm=
					StringTable.CryptoProvider.CreateCipher();
				algorithm.Mode=CipherMode.CBC;
				ICryptoTransform decryptor = algorithm.CreateDecryptor(key,iv);
				
				MemoryStream output= new MemoryStream();
				
				CryptoStream cryptoStream= new CryptoStream(output,decryptor,CryptoStreamMode.Write);
				cryptoStream.Write(cipherBytes,0,cipherBytes.Length);
				// Processes and unpads the last block. A wrong key or IV usually surfaces here as
				// a CryptographicException.
				cryptoStream.FlushFinalBlock();

				byte[] plainBytes=output.ToArray();
				output.Close();
				cryptoStream.Close();
				// Decodes as UTF-16, matching Encoding.Unicode in EncryptSettings, and reuses the
				// settings parameter to hold the plain text.
				settings = System.Text.Encoding.Unicode.GetString(plainBytes,0,plainBytes.Length);
				
				try
				{
					string[] parts= settings.Split('|');
					// Walks the text in pairs: even index is the key, odd index is the value. A
					// trailing unpaired item is dropped. A string value that contains '|' splits
					// into extra parts and shifts the pairing of every later key.
					for(int index=0;index<(parts.Length/2);index++)
					{
						// Unknown keys are skipped. If a key appears twice, the later value wins
						// because each match overwrites the field.
						if(parts[index*2]==LookupKeys.VersionKey)
							Version=ParseInt(parts[index*2+1]);
						else if(parts[index*2]==LookupKeys.ProductKey)
							Product= ParseInt(parts[index*2+1]);
						else if(parts[index*2]==LookupKeys.TrialDaysKey)
							TrialDays= ParseInt(parts[index*2+1]);
						else if(parts[index*2]==LookupKeys.z6AePSWFON)
							GraceDays= ParseInt(parts[index*2+1]);
						else if(parts[index*2]==LookupKeys.MachineIdKey)
							MachineId= ParseULong(parts[index*2+1]);
						else if(parts[index*2]==LookupKeys.IssuedDateKey)
							IssuedDate= ParseDate(parts[index*2+1]);
						else if(parts[index*2]==LookupKeys.ExpiryDateKey)
							ExpiryDate = ParseDate(parts[index*2+1]);
						else if(parts[index*2]==LookupKeys.LastCheckDateKey)
							LastCheckDate= ParseDate(parts[index*2+1]);
						else if(parts[index*2]==LookupKeys.IsActivatedKey)
							IsActivated = ParseBool(parts[index*2+1]);
						else if(parts[index*2]==LookupKeys.CustomerNameKey)
							CustomerName = parts[index*2+1];
						else if(parts[index*2]==LookupKeys.iKrexsFi07)
							CustomerEmail = parts[index*2+1];
						else if(parts[index*2]==LookupKeys.CustomerCompanyKey)
							CustomerCompany = parts[index*2+1];
					}
				}
				catch
				{
					// Fields assigned before the failing pair keep their new values, so a false
					// result can leave the object partly updated.
					return false;
				}
	
				return true;
			}

			/// <summary>
			/// Returns true only on an exact match with string 368, the same text AppendValue
			/// writes for true. Any other text, including the text written for false, gives false.
			/// </summary>
			internal bool ParseBool(string value)
			{
				if(value == StringTable.CryptoProvider.GetString2(368))
					return true;
				return false;
			}
 
			
			/// <summary>
			/// Convert.ToInt32 throws FormatException or OverflowException on bad text.
			/// DecryptSettings catches these and returns false.
			/// </summary>
			internal int ParseInt(string value)
			{
				return Convert.ToInt32(value);
			}
			
			/// <summary>
			/// Unsigned parse: a negative number throws OverflowException, which DecryptSettings
			/// turns into a false result.
			/// </summary>
			internal ulong ParseULong(string value)
			{
				return Convert.ToUInt64(value);
			}

			/// <summary>
			/// Reads a fixed-width date: 4 characters of year at offset 0, then month at 4 and day
			/// at 6, with optional hour at 8 and minute at 10. For example, "202403150930" becomes
			/// 15 March 2024, 09:30, with seconds always 0.
			/// </summary>
			internal System.DateTime ParseDate(string value)
			{
				
				string year = value.Substring(0,4);
				
				string month = value.Substring(4,2);
				
				string day = value.Substring(6,2);
				
				string hour = StringTable.CryptoProvider.GetString2(362);
				
				string minute = StringTable.CryptoProvider.GetString2(368);
				
				// Any value longer than 8 characters must hold at least 12. With 9 to 11
				// characters, Substring throws.
				if(value.Length > 8)
				{
					hour = value.Substring(8,2);
					minute = value.Substring(10,2);
				}
				
				// A value ending in string 5196 is read as UTC and converted to local time.
				// AppendValue never adds that ending, so dates this class writes come back as
				// local times.
				bool isUtc= value.EndsWith(StringTable.CryptoProvider.GetString2(5196));
				
				if (isUtc)
				{
					return new System.DateTime(
						Convert.ToInt32(year),
						Convert.ToInt32(month),
						Convert.ToInt32(day),
						Convert.ToInt32(hour),
						Convert.ToInt32(minute),
						0,
						DateTimeKind.Utc).ToLocalTime();
				}
				
				return new System.DateTime(
					Convert.ToInt32(year),
					Convert.ToInt32(month),
					Convert.ToInt32(day),
					Convert.ToInt32(hour),
					Convert.ToInt32(minute),
					0);
				
			}
			
		
			/// <summary>
			/// Writes all twelve fields in a fixed order, encodes the text as UTF-16, encrypts it
			/// in CBC mode, and returns Base64. The key and IV must fit the cipher that
			/// CreateCipher returns.
			/// </summary>
			internal string EncryptSettings(byte[] key, byte[] iv)
			{
				// Cleared first so that the first AppendKey writes no leading separator and text
				// from an earlier call is not carried over.
				serializedBuffer = "";
				
				AppendKey(LookupKeys.VersionKey);
				AppendValue(Version);
				
				AppendKey(LookupKeys.ProductKey);
				AppendValue(Product);
				
				AppendKey(LookupKeys.TrialDaysKey);
				AppendValue(TrialDays);
				
				AppendKey(LookupKeys.z6AePSWFON);
				AppendValue(GraceDays);
				
				AppendKey(LookupKeys.MachineIdKey);
				AppendValue(MachineId);
				
				AppendKey(LookupKeys.IssuedDateKey);
				AppendValue(IssuedDate);
				
				AppendKey(LookupKeys.ExpiryDateKey);
				AppendValue(ExpiryDate);
				
				AppendKey(LookupKeys.LastCheckDateKey);
				AppendValue(LastCheckDate);
				
				AppendKey(LookupKeys.IsActivatedKey);
				AppendValue(IsActivated);
				
				AppendKey(LookupKeys.CustomerNameKey);
				AppendValue(CustomerName);
				
				AppendKey(LookupKeys.iKrexsFi07);
				AppendValue(CustomerEmail);
				
				AppendKey(LookupKeys.CustomerCompanyKey);
				AppendValue(CustomerCompany);
				
				byte[] plainBytes = System.Text.Encoding.Unicode.GetBytes(serializedBuffer);
				SymmetricAlgorithm algorithm =
					StringTable.CryptoProvider.CreateCipher();
				algorithm.Mode=CipherMode.CBC;
				ICryptoTransform encryptor = algorithm.CreateEncryptor(key,iv);
				MemoryStream output= new MemoryStream();
				CryptoStream cryptoStream= new CryptoStream(output,encryptor,CryptoStreamMode.Write);
				cryptoStream.Write(plainBytes,0,plainBytes.Length);
				cryptoStream.FlushFinalBlock();
				byte[] cipherBytes = output.ToArray();
				output.Close();
				cryptoStream.Close();
				// Kept in serializedBuffer as well as returned. Any later AppendKey call would add
				// to this Base64 text.
				serializedBuffer = System.Convert.ToBase64String(cipherBytes);
				return serializedBuffer;
	
			}
			
			/// <summary>
			/// Adds the separator (string 5206) only between entries. A round trip works only if
			/// this separator matches the '|' that DecryptSettings splits on.
			/// </summary>
			internal void AppendKey(string key)
			{
				if(serializedBuffer.Length > 0)
					serializedBuffer += StringTable.CryptoProvider.GetString2(5206);
				serializedBuffer += key;
			}
			
			/// <summary>
			/// Adds the separator and then the value's text, chosen by its runtime type. A DateTime
			/// is written down to the minute, so seconds are lost and ParseDate restores them as 0.
			/// Any type not handled here, such as a long, throws an Exception.
			/// </summary>
			internal void AppendValue(object value)
			{
				serializedBuffer += StringTable.CryptoProvider.GetString2(5206);
				if(value is int)
					serializedBuffer += ((int)value).ToString();
				else if(value is System.DateTime)
					serializedBuffer += ((System.DateTime)value).Year.ToString(
						StringTable.CryptoProvider.GetString2(5212))+
						((System.DateTime)value).Month.ToString(
						StringTable.CryptoProvider.GetString2(5220))+
						((System.DateTime)value).Day.ToString(
						StringTable.CryptoProvider.GetString2(5220))+
						((System.DateTime)value).Hour.ToString(
						StringTable.CryptoProvider.GetString2(5220))+
						((System.DateTime)value).Minute.ToString(
						StringTable.CryptoProvider.GetString2(5220));
				else if(value is ulong)
					serializedBuffer += ((ulong)value).ToString();
				else if(value is string)
					serializedBuffer += ((string)value).ToString();
				else if(value is bool)
				{
					// Writes string 368 for true, the value ParseBool accepts, and string 362 for
					// false.
					if((bool)value)
						serializedBuffer += StringTable.CryptoProvider.GetString2(368);
					else
						serializedBuffer += StringTable.CryptoProvider.GetString2(362);
				}
				else
					throw new Exception(
						StringTable.CryptoProvider.GetString2(5228));
			}
		};
		
		
		internal partial class ClientSettings
		{		
			internal string LicenseKey;
			internal System.Collections.ArrayList Entries;
			internal bool IsTrialAllowed;
			internal bool IsOfflineAllowed;
			internal bool IsCheckRequired;
			internal bool IsTamperCheckEnabled;
			internal bool IsDebugMode;
			internal string ServerUrl;
			internal string ProxyUrl;
			internal bool IsLogEnabled;
			internal bool IsUiEnabled;
			internal bool IsNotifyEnabled;
			internal bool IsRetryEnabled;
			internal bool IsSecureChannel;
			internal bool IsCacheEnabled;
			internal bool IsSyncEnabled;
			internal bool IsBackupEnabled;
			internal bool IsHeartbeatEnabled;
			internal string AdditionalInfo;
			internal bool IsAutoUpdate;
			internal bool IsTelemetryEnabled;
			internal bool IsCrashReportEnabled;
			internal string UserAgent;
			internal bool IsCompressionEnabled;
			internal int TimeoutSeconds;
			internal string DefaultProduct;
			internal int RetryCount;
			internal int RetryDelaySeconds;
			internal bool IsStrictMode;
			internal bool IsLegacyMode;
			internal int CacheDays;
			internal bool IsPersistent;
			internal System.DateTime NextCheckDate;
			internal bool IsGraceAllowed;
			internal int MaxDevices;
			internal bool IsNetworkRequired;
			internal int MaxRetries;
			internal bool IsHashVerified;
			internal int CheckIntervalMinutes;
			internal bool IsSignatureRequired;
			internal int LicenseCount;
			internal bool IsFloating;
			internal bool IsAllowCopy;
			internal bool IsNotifyOnUpdate;
			internal bool IsAllowRoaming;
			internal bool IsAllowVirtualMachine;
			internal bool IsAllowDebugger;
			internal bool IsAllowRemoteDesktop;
			internal bool IsAllowOffline;
			internal bool IsAllowReactivation;
			internal bool IsAllowTransfer;
			internal bool IsAllowUpgrade;
			internal bool IsAllowDowngrade;
			internal bool IsAllowSharing;
			internal bool IsAllowExport;
			internal bool IsAllowImport;
			internal bool IsAllowPrint;
			internal bool IsAllowScreenshot;
			internal string HeaderText;
			internal string TrialMessage;
			internal string ExpiredMessage;
			internal string ActivationMessage;
			internal string ErrorMessage;
			internal string SuccessMessage;
			internal string SupportMessage;
			internal string PurchaseMessage;
			internal string RenewMessage;
			internal string TransferMessage;
			internal string DeactivationMessage;
			internal bool IsMessageEnabled;
			internal int HeartbeatMinutes;
			internal string LastError;
			internal string ContactText;
			internal System.Collections.Hashtable Properties;
			internal static LicenseStateHolder SharedState;
			/// <summary>
			/// Sets the defaults. Most IsAllow flags start true, but IsAllowExport and every other
			/// bool not assigned here keeps the CLR default of false. Every string field is given a
			/// non-null value.
			/// </summary>
			public ClientSettings()
			{
				RuntimeBootstrap.Bootstrapper.Initialize();
				LicenseKey = "";
				Entries= new System.Collections.ArrayList();
				IsTrialAllowed = true;
				IsOfflineAllowed = true;
				ServerUrl = "";
				ProxyUrl = "";
				IsNotifyEnabled = true;
				IsCacheEnabled = true;
				AdditionalInfo = "";
				IsAutoUpdate = true;
				UserAgent=StringTable.CryptoProvider.GetString2(5264);
				TimeoutSeconds = 28;
				// Reading this field triggers the LookupKeys static constructor if it has not run
				// yet.
				DefaultProduct = LookupKeys.DefaultLicenseServer;
				RetryCount = 5;
				CacheDays = 31;
				NextCheckDate = System.DateTime.Now.AddDays(1);
				MaxDevices = 20;
				MaxRetries = 10;
				CheckIntervalMinutes = 60;
				LicenseCount=1;
				IsAllowCopy=true;
				IsNotifyOnUpdate=true;
				IsAllowRoaming=true;
				IsAllowVirtualMachine=true;
				IsAllowDebugger=true;
				IsAllowRemoteDesktop=true;
				IsAllowOffline=true;
				IsAllowReactivation=true;
				IsAllowTransfer=true;
				IsAllowUpgrade=true;
				IsAllowDowngrade=true;
				IsAllowSharing=true;
				IsAllowImport=true;
				IsAllowPrint=true;
				IsAllowScreenshot=true;
				HeaderText=StringTable.CryptoProvider.GetString2(5282);
				TrialMessage=StringTable.CryptoProvider.GetString2(5594);
				ExpiredMessage=StringTable.CryptoProvider.GetString2(5816);
				ActivationMessage=StringTable.CryptoProvider.GetString2(6244);
				ErrorMessage=StringTable.CryptoProvider.GetString2(6514);
				SuccessMessage=StringTable.CryptoProvider.GetString2(6688);
				SupportMessage=StringTable.CryptoProvider.GetString2(7022);
				PurchaseMessage=StringTable.CryptoProvider.GetString2(7076);
				RenewMessage=StringTable.CryptoProvider.GetString2(7238);
				TransferMessage=StringTable.CryptoProvider.GetString2(7430);
				DeactivationMessage=StringTable.CryptoProvider.GetString2(7616);
				IsMessageEnabled = true;
				HeartbeatMinutes = 90;
				LastError = "";
				ContactText=StringTable.CryptoProvider.GetString2(7726);
				Properties = new System.Collections.Hashtable();
			}
			
			/// <summary>
			/// Returns true only when the check in bMM6mPHmrY succeeds. Any exception, such as
			/// truncated data or a negative length, gives false.
			/// </summary>
			internal bool VerifySignature(byte[] data)
			{
				try
				{
					MemoryStream stream=new MemoryStream(data);
					BinaryReader reader= new BinaryReader(stream);
					stream.Position=0;
					// Layout: an Int32 length N, then N signature bytes, then the payload. For
					// example, with 300 bytes and N = 256, the signature is 256 bytes and the
					// payload is 300 - 4 - 256 = 40 bytes.
					byte[] signature = reader.ReadBytes(reader.ReadInt32());
					byte[] payload = reader.ReadBytes((int)(stream.Length-4-signature.Length));
					reader.Close();
					if(CubedLicenseProvider.bMM6mPHmrY(
						CubedLicenseProvider.Ade6IRIbBg(
							StringTable.CryptoProvider.GetString2(1662),
							2048),
						payload,
						signature))
						return true;
				}
				catch
				{
				}
				return false;
			}

			/// <summary>
			/// Reads one length byte (0 to 255) at offset, copies that many bytes that follow it,
			/// and moves offset past both. For example, with offset 10 and buffer[10] = 3, it
			/// copies bytes 11 to 13 and offset becomes 14. If the buffer is too short, Array.Copy
			/// throws.
			/// </summary>
			private static byte[] ReadLengthPrefixed(ref int offset, byte[] buffer)
			{
				byte[] result=new byte[buffer[offset]];
				System.Array.Copy(buffer,offset+1,result,0,result.Length);
				offset=offset + (1 + result.Length);
				return result;
			}
		}
		#endregion
	}
}
