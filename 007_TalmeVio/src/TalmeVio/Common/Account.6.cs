/*
 * Checks a license blob against key material that is either loaded once from an encrypted embedded
 * resource or built on demand. RestartGetter and MoveGetter split the blob the same way: a
 * little-endian Int32 length, that many certificate bytes, and every remaining byte as the private
 * key. Both hand the pieces to PatchDispatcher. RestartGetter supplies the result of
 * CollectDispatcher("CODE", 2048), while MoveGetter supplies the static _BaseDispatcher.
 * MoveGetter fills _BaseDispatcher from the decrypted resource on the first call that finds it
 * null.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.IO;
using System.Xml.Xsl;
using System.Collections;
using System.ComponentModel;
using TalmeVio.Model;


namespace TalmeVio.Common
{
	internal partial class Account : LicenseProvider
	{
		internal partial class RefDispatcher
		{
			internal System.String m_CandidateDispatcher = "";
			internal System.Collections.ArrayList m_SchemaDispatcher = new System.Collections.ArrayList();
			internal System.Boolean exceptionDispatcher = true;
			internal System.Boolean consumerDispatcher = true;
			internal System.Boolean m_DefinitionDispatcher;
			internal System.Boolean _MockDispatcher;
			internal System.Boolean m_AnnotationDispatcher;
			internal System.String _AccountDispatcher = "";
			internal System.String m_FactoryDispatcher = "";
			internal System.Boolean _ObjectDispatcher;
			internal System.Boolean predicateDispatcher;
			internal System.Boolean m_ServerDispatcher = true;
			internal System.Boolean m_MapperDispatcher;
			internal System.Boolean taskDispatcher;
			internal System.Boolean advisorDispatcher = true;
			internal System.Boolean _ExpressionDispatcher;
			internal System.Boolean _ResolverDispatcher;
			internal System.Boolean proxyDispatcher;
			internal System.String _GlobalDispatcher = "";
			internal System.Boolean testsDispatcher = true;
			internal System.Boolean _DatabaseDispatcher;
			internal System.Boolean _ComposerDispatcher;
			internal System.String writerDispatcher = "784B9CCDC3E8465E5FBAFEAFA02937D0384376E528B4820AEC024C5E89C1EB03";
			internal System.Boolean _DecoratorDispatcher;
			internal System.Int32 contextDispatcher = 28;
			internal System.String m_StatusDispatcher = DefinitionModelWrapper._Publisher;
			internal System.Int32 _AttrDispatcher = 5;
			internal System.Int32 m_TemplateDispatcher;
			internal System.Boolean _QueueDispatcher;
			internal System.Boolean m_EventDispatcher;
			internal System.Int32 paramDispatcher = 31;
			internal System.Boolean _PrinterDispatcher;
			/// <summary>
			/// Set once, when the instance is created, to one day after the current local time.
			/// </summary>
			internal System.DateTime _MerchantDispatcher = DateTime.Now.AddDays(1);
			internal System.Boolean m_SystemDispatcher;
			internal System.Int32 m_BroadcasterDispatcher = 20;
			internal System.Boolean _ListenerDispatcher;
			internal System.Int32 _ParserDispatcher = 10;
			internal System.Boolean authenticationDispatcher;
			internal System.Int32 m_StateDispatcher = 60;
			internal System.Boolean m_HelperDispatcher;
			internal System.Int32 m_ClientDispatcher = 1;
			internal System.Boolean collectionDispatcher;
			internal System.Boolean _ContainerDispatcher = true;
			internal System.Boolean errorDispatcher = true;
			internal System.Boolean m_MappingDispatcher = true;
			internal System.Boolean fieldDispatcher = true;
			internal System.Boolean setterDispatcher = true;
			internal System.Boolean m_ConfigurationDispatcher = true;
			internal System.Boolean _BridgeDispatcher = true;
			internal System.Boolean _CallbackDispatcher = true;
			internal System.Boolean _RepositoryDispatcher = true;
			internal System.Boolean _StrategyDispatcher = true;
			internal System.Boolean _TagDispatcher = true;
			internal System.Boolean _ProductDispatcher = true;
			internal System.Boolean m_RoleDispatcher;
			internal System.Boolean m_ProcessDispatcher = true;
			internal System.Boolean filterDispatcher = true;
			internal System.Boolean m_RequestDispatcher = true;
			internal System.String _ObserverDispatcher = "5B08C69D3AFE09D721E128F7E7C72008636289DD8D9327F42881B82EC6B9F5E9";
			internal System.String policyDispatcher = "2D53AAD012E124059186A00EFC5295B103DCC9C9F4428B8CABF730ECDD3EE89F";
			internal System.String creatorDispatcher = "E3E7007DD0497E822996B1FA5C44B104352348B7E309986BB04FB0B74F36E088";
			internal System.String exporterDispatcher = "F69008A011FCF0FC25C2B872623F64DAC9B7382EF687DDF6D2F9FDB3008B6696";
			internal System.String m_ProccesorDispatcher = "2C11C33AFD87CF3924AAF10FCDE987A72DD4224BD9C381F373DC21FD87470ABB";
			internal System.String indexerDispatcher = "B08E74267AF14F2657BF65204971B3802C85E0A8C9613D7A2F243BE851FDCBED";
			internal System.String interpreterDispatcher = "5E274BC7F8BE294FE21C9F39F36AB3BE59438E04DC4B56AFADE2ACD97F51044A";
			internal System.String _ValueDispatcher = "1467389F7AD3C4A6EB5FF377FCFF1A32B7CE788BD2F10ABE64F400B8EEDDA4BF";
			internal System.String identifierDispatcher = "7D84E33F020AA87053B24DA415E022AB137C300AE3CE57577B265777CFC25B18";
			internal System.String wrapperDispatcher = "343A6CFE5FC0F9F63EB92ED8A38ECCA12C6864B93842E7B065521450EA956F9B";
			internal System.String _ConfigDispatcher = "C0C73AE37EB7332727A0507246522FC7552C2CE66CA447866952E309541ABBF0";
			internal System.Boolean m_DescriptorDispatcher = true;
			internal System.Int32 pageDispatcher = 90;
			internal System.String m_DicDispatcher = "";
			internal System.String m_FacadeDispatcher = "A5F2C4EE06D12DA2F07D6ED150162F84F05755DA2E7AB66BC3054398452343AF";
			/// <summary>
			/// Starts empty, and is a non-generic Hashtable, so keys and values are untyped
			/// objects.
			/// </summary>
			internal Hashtable _MethodDispatcher = new Hashtable();

			/// <summary>
			/// Static, so it is shared by every RefDispatcher instance. MoveGetter fills it on the
			/// first call that finds it null and reuses it on later calls.
			/// </summary>
			internal static TagGetter _BaseDispatcher;

			internal Boolean RestartGetter(Byte[] licenseData)
			{
				// Any exception from a malformed blob is caught and reported as false instead of
				// propagating.
				try
				{
					MemoryStream header = new MemoryStream(licenseData);
					BinaryReader reader = new BinaryReader(header);
		
					header.Position = 0;
		
					// The Int32 prefix sets the certificate length. A negative prefix makes
					// ReadBytes throw, which ends in false. A prefix larger than the data only
					// yields the bytes that are present, and the key length below uses the actual
					// certificate length.
					Byte[] certificate = reader.ReadBytes(reader.ReadInt32());
					// The private key is everything after the 4-byte prefix and the certificate.
					// For example, a 100-byte blob with prefix 40 gives a 40-byte certificate and
					// a 56-byte private key.
					Byte[] privateKey = reader.ReadBytes( (Int32) (header.Length - 4 - certificate.Length) );
		
					reader.Close();
		
					if ( PatchDispatcher(CollectDispatcher("CODE", 2048), privateKey, certificate) )
						return true;
					return false;
				}
				catch
				{
					return false;
				}
			}

			/// <summary>
			/// Reads one record that has a one-byte length prefix, so a record holds at most 255
			/// bytes. It advances position past the prefix and the data. For example, buffer[0] = 3
			/// copies bytes 1 to 3 and leaves position at 4. Array.Copy throws if the length runs
			/// past the end of the buffer.
			/// </summary>
			private static Byte[] InitGetter(ref Int32 position, Byte[] buffer)
			{
				Byte[] data = new Byte[(Int32) buffer[position]];
				Array.Copy(buffer, position + 1, data, 0, data.Length);
			
				position = position + 1 + data.Length;
				return data;
			}

			/// <summary>
			/// NoInlining keeps the JIT from inlining this method into its callers.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static Boolean MoveGetter(Byte[] licenseData)
			{
				try
				{
					// The resource is decrypted only while _BaseDispatcher is still null, so later
					// calls skip straight to checking licenseData.
					if ( _BaseDispatcher == null )
					{
						// Read the license
						//
						BinaryReader reader = new BinaryReader(typeof(Account).Assembly.GetManifestResourceStream("TalmeVio.Excel.Licensing.Properties.TalmeVio.Excel.Licensing.lic"));
						reader.BaseStream.Position = 0;
						// Reads the entire resource stream. The cast means it must fit in an Int32
						// length.
						Byte[] enc = reader.ReadBytes( (Int32) reader.BaseStream.Length);

						Byte[] key = new Byte[32]; // placeholder

						Byte[] iv  = new Byte[16]; // placeholder

						// Get a file decryptor
						//
						SymmetricAlgorithm des = TalmeVio.Excel.Licensing.States.SchemaParamsStatus.NewMessage();
						// CBC mode is set on the algorithm returned by NewMessage before the
						// decryptor is created, so the mode applies to that transform.
						des.Mode = CipherMode.CBC;
						ICryptoTransform transform = des.CreateDecryptor(key,iv);
						MemoryStream stream = new MemoryStream();
						CryptoStream cstream = new CryptoStream(stream, transform, CryptoStreamMode.Write);
						cstream.Write(enc, 0, enc.Length);
						// FlushFinalBlock processes the last block and strips the padding. Without
						// it the final plaintext bytes would be missing from the stream before
						// ToArray.
						cstream.FlushFinalBlock();

						Byte[] header;
						header = stream.ToArray();

						stream.Close();
						cstream.Close();
						reader.Close();
				
						// Read the structure out of the decoded stream
						//
						_BaseDispatcher = new TagGetter(1024);
						int pos = 0;
						// The first two records are always read, in this fixed order.
						_BaseDispatcher.requestGetter = new ConsumerParamsStatus(InitGetter(ref pos, header));
						_BaseDispatcher.m_ObserverGetter = new ConsumerParamsStatus(InitGetter(ref pos, header));

						// The six further records are read only when at least two bytes remain
						// after the first two records.
						if ( pos < header.Length - 1 )
						{
							_BaseDispatcher.policyGetter = new ConsumerParamsStatus(InitGetter(ref pos, header));
							_BaseDispatcher.creatorGetter = new ConsumerParamsStatus(InitGetter(ref pos, header));
							_BaseDispatcher._ExporterGetter = new ConsumerParamsStatus(InitGetter(ref pos, header));
							_BaseDispatcher._ProccesorGetter = new ConsumerParamsStatus(InitGetter(ref pos, header));
							_BaseDispatcher._IndexerGetter = new ConsumerParamsStatus(InitGetter(ref pos, header));
							_BaseDispatcher.m_InterpreterGetter = new ConsumerParamsStatus(InitGetter(ref pos, header));
						}
					}
				}
				catch
				{}

				// This check comes after the static load, so a null argument still triggers the
				// one-time resource load before returning false.
				if ( licenseData == null )
					return false;

				try
				{
					MemoryStream header = new MemoryStream(licenseData);
					BinaryReader reader = new BinaryReader(header);
		
					header.Position = 0;
		
					// Same layout as in RestartGetter: an Int32 length prefix, the certificate,
					// then the rest as the private key.
					Byte[] certificate = reader.ReadBytes(reader.ReadInt32());
					Byte[] privateKey = reader.ReadBytes( (Int32) (header.Length - 4 - certificate.Length) );
		
					reader.Close();
		
					if ( PatchDispatcher(_BaseDispatcher, privateKey, certificate) )	
						return true;
					return false;
				}
				catch
				{
					return false;
				}
			}
		}
	}

}
