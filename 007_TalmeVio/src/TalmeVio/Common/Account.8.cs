/*
 * Counts uses of a licensed type and enforces a usage limit, and verifies RSA-signed license data
 * with its own big-number arithmetic. ExpressionGetter.UpdateGetter raises a shared usage counter
 * under the Account.m_Composer lock. Once the configured maximum is reached, it sets an exceeded
 * license status, disposes _ProxyGetter, can pass a filled-in message to Account.ShowMessage, and
 * calls further Account helpers. StatusGetter is the License object carrying an owner and a key.
 * TagGetter is an RSA subclass that runs raw modular exponentiation on ConsumerParamsStatus
 * numbers and checks padded signature blocks against a 16-byte digest. ConsumerParamsStatus stores
 * a non-negative integer as little-endian 32-bit words, with a separate used-length field.
 */
using System;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Xml;
using System.ComponentModel;
using TalmeVio.Excel.Licensing.Annotations;
using TalmeVio.Excel.Licensing.Filters;
using TalmeVio.Excel.Licensing.States;
using TalmeVio.Serialization;


namespace TalmeVio.Common
{
	#region [1] Account

	/// <summary>
	/// Account is the license provider
	/// </summary>
	internal partial class Account : LicenseProvider
	{

		#region License Related Methods

		/// <summary>
		/// Counts the usage of a licensed type and applies the usage limit.
		/// </summary>
		private partial class ExpressionGetter
		{
			/// <summary>
			/// Only stores its arguments; UpdateGetter later reads the settings, the usage record
			/// and the licensed type on every call.
			/// </summary>
			public ExpressionGetter (RefDispatcher settingsGetter, TagRecordRecord usageGetter, Type licensedTypeGetter, byte[] decoratorBytes, byte[] contextBytes)
			{
				globalGetter = settingsGetter;
				_TestsGetter = usageGetter;
				m_WriterGetter = licensedTypeGetter;
				_DecoratorGetter = decoratorBytes;
				_ContextGetter = contextBytes;
			}

			/// <summary>
			/// The parameter is not read; each call counts exactly one use and may run the limit
			/// handling below.
			/// </summary>
			internal void UpdateGetter (object stateGetter)
			{
				// Holding the shared lock makes the increment, the threshold test and the one-time
				// flag a single step. Without it, two threads could both read the same count or
				// both bump _ParamsGetter.
				lock (Account.m_Composer)
				{
					// The counter is raised before the test, so the call that makes the count
					// equal the maximum is the one that trips the limit. For example, with
					// m_StateDispatcher = 10, the tenth call raises the count to 10, and 10 >= 10
					// enters the branch.
					_TestsGetter._RegistryDispatcher++;
					// Hands the new count to the object returned by DisableSerializer before the
					// record itself is passed on.
					InterceptorPrototypeAnnotation.DisableSerializer ().CountSingleton (_TestsGetter._RegistryDispatcher);
					// The record is passed by ref, so the threshold test below reads whatever
					// record this call leaves in _TestsGetter, not necessarily the one held
					// before.
					Account.DeleteDispatcher (ref _TestsGetter, m_WriterGetter, true, null);

					if (_TestsGetter._RegistryDispatcher >= globalGetter.m_StateDispatcher)
					{
						// m_ComposerGetter makes this instance add to _ParamsGetter only once,
						// even though every later call also passes the threshold.
						if (!m_ComposerGetter)
						{
							m_DatabaseGetter._ParamsGetter++;
							m_ComposerGetter = true;
						}

						// There are two modes. With _ContainerDispatcher set, the limit counts
						// only once _ParamsGetter has climbed to m_RegGetter; for example, with
						// m_RegGetter = 3, the first two instances to cross the threshold pass
						// through, and the third makes 3 <= 3 true. Without it, the first instance
						// that crosses the threshold is enough.
						bool limitReachedGetter = (globalGetter._ContainerDispatcher && m_DatabaseGetter.m_RegGetter <= m_DatabaseGetter._ParamsGetter)
							|| (!globalGetter._ContainerDispatcher && m_DatabaseGetter._ParamsGetter > 0);

						if (limitReachedGetter)
						{
							var serializerGetter = InterceptorPrototypeAnnotation.DisableSerializer ();

							// proxyDispatcher selects the server variant of the exceeded status;
							// otherwise the plain UsageExceeded status is set.
							if (globalGetter != null && globalGetter.proxyDispatcher)
								serializerGetter.LicenseStatus = OpenWebOptions.ServerUsageExceeded;
							else
								serializerGetter.LicenseStatus = OpenWebOptions.UsageExceeded;

							// The two location checks are independent: HDD passes the new status
							// to DestroyModel, ExternalAssembly passes it to VisitModel, and any
							// other location gets neither call.
							if (serializerGetter.LicenseLocation == FirstWeekOfYear.HDD)
								serializerGetter.DestroyModel (serializerGetter.LicenseStatus);

							if (serializerGetter.LicenseLocation == FirstWeekOfYear.ExternalAssembly)
								serializerGetter.VisitModel (serializerGetter.LicenseStatus);

							// Runs on every call that finds the limit reached, not only the first
							// one, because nothing here records that the limit was already
							// handled.
							_ProxyGetter.Dispose ();

							if (globalGetter._ProductDispatcher)
							{
								// The remaining count can go negative once calls continue past the
								// maximum, so it is clamped. For example, maximum 10 and count 12
								// give -2, which is shown as 0.
								int remainingGetter = globalGetter.m_StateDispatcher - _TestsGetter._RegistryDispatcher;
								if (remainingGetter < 0)
									remainingGetter = 0;

								// The template in indexerDispatcher gets three placeholders
								// replaced in turn: the current count, the maximum and the
								// remaining uses. string.Replace swaps every occurrence and leaves
								// the text unchanged where a placeholder is absent.
								string messageGetter = globalGetter.indexerDispatcher;
								messageGetter = messageGetter.Replace (Account.DefinitionModelWrapper.m_Comparator, _TestsGetter._RegistryDispatcher.ToString ());
								messageGetter = messageGetter.Replace (Account.DefinitionModelWrapper._Proc, globalGetter.m_StateDispatcher.ToString ());
								messageGetter = messageGetter.Replace (Account.DefinitionModelWrapper.@class, remainingGetter.ToString ());

								// fieldDispatcher gates the timer setup and the window call here,
								// and also the CalcDispatcher call after ReflectSerializer.
								if (globalGetter.fieldDispatcher)
								{
									if (Account._Configuration)
									{
										// The timer first fires after Account.bridge milliseconds
										// and then every 30 seconds. Keeping it in a static field
										// keeps it reachable, since a System.Threading.Timer with
										// no references can be collected and stop firing.
										Account.ProductRecordRecord.parameterGetter = new Timer (new TimerCallback (new Account.ProductRecordRecord ().PushGetter), null, Account.bridge, 30000);
									}

									// Any exception from the window call is swallowed, so the
									// message below is still shown. MainWindowHandle is
									// IntPtr.Zero for a process without a main window.
									try
									{
										Account.CustomizeDispatcher (Process.GetCurrentProcess ().MainWindowHandle, false);
									}
									catch
									{
									}
								}

								// Reached only when _ProductDispatcher is set, after the optional
								// timer and window handling.
								Account.ShowMessage (messageGetter);
							}

							// Runs whenever the limit is reached, whether or not a message was
							// shown.
							InterceptorPrototypeAnnotation.ReflectSerializer ();

							// Failures of CalcDispatcher are ignored, so UpdateGetter never throws
							// from this last step.
							if (globalGetter.fieldDispatcher)
							{
								try
								{
									Account.CalcDispatcher (Account.ViewDispatcher (), 1);
								}
								catch
								{
								}
							}
						}
					}
				}
			}
		}
	
		/// <summary>
		///		Integrated with the license system through the license manager
		/// </summary>
		[LicenseProvider (typeof (Account))]
		private class ExceptionParamsStatus
		{
			/// <summary>
			/// LicenseManager.Validate looks up the LicenseProvider attribute on this class and
			/// asks Account for a license; it throws LicenseException when no valid license is
			/// granted.
			/// </summary>
			private void LogoutGetter ()
			{
				LicenseManager.Validate (typeof (ExceptionParamsStatus));
			}
		}

		/// <summary>
		/// License issued by the provider.
		/// </summary>
		internal class StatusGetter : License
		{
	
            private object _AttrGetter;
            private string templateGetter;
            internal object queueGetter;

            /// <summary>
            /// License constructor
            /// </summary>
            public StatusGetter (object owner, string licenseKey)
			{
                // The owner and the key are kept as given, with no validation; only the key is
                // exposed, through LicenseKey.
                _AttrGetter = owner;

                this.templateGetter = licenseKey;
			}
						
			/// <summary>
			/// Return the license key
			/// </summary>
			public override string LicenseKey
			{
				// Returns the key exactly as passed to the constructor, including null.
				get { return ( templateGetter ); }
			}

			/// <summary>
			/// Dispose the license
			/// </summary>
			public override void Dispose()
			{
				
			}

		}

        #endregion

        #region RSACryptoServiceProvider

        /// <summary>
        /// RSA implementation used to verify signed license data.
        /// </summary>
        internal class TagGetter : RSA
        {

            private const int productGetter = 1;
            private const int _RoleGetter = 2;

            /// <summary>
            /// Key length in bytes: every input to SetupGetter and ForgotGetter must be exactly
            /// this long, and their outputs are left-padded with zeros to it.
            /// </summary>
            internal int m_FilterGetter;
            internal ConsumerParamsStatus requestGetter;     // modulus
            internal ConsumerParamsStatus m_ObserverGetter;   // public exponent
            internal ConsumerParamsStatus policyGetter;      // p
            internal ConsumerParamsStatus creatorGetter;     // q
            internal ConsumerParamsStatus _ExporterGetter;    // d mod (p-1)
            internal ConsumerParamsStatus _ProccesorGetter;     // d mod (q-1)
            internal ConsumerParamsStatus _IndexerGetter;      // q^{-1} mod p
            internal ConsumerParamsStatus m_InterpreterGetter;     // private exponent

            /// <summary>
            /// RevertGetter expects these 18 bytes right after the zero separator of a decoded
            /// signature block, followed by the 16 digest bytes.
            /// </summary>
            internal static byte[] m_ProcessGetter = new byte[] {0x30, 0x20, 0x30, 0x0c, 0x06, 0x08, 0x2a,
                    0x86, 0x48, 0x86, 0xf7, 0x0d, 0x02, 0x00, 0x05, 0x00, 0x04, 0x10};

            /// <summary>
            /// Constructor for TagGetter. The default key size is 2048 bits.
            /// </summary>
            public TagGetter()
            {
                // 256 bytes, so KeySize reports 256 * 8 = 2048.
                this.m_FilterGetter = 256;
            } // TagGetter (default keysize)

            /// <summary>
            /// Constructor for TagGetter with specified key size.
            /// </summary>
            public TagGetter(int bitGetter)
            {
                // Integer division: 1024 bits gives 128 bytes, but 1020 bits gives 127 bytes, and
                // KeySize then reports 1016.
                this.m_FilterGetter = (bitGetter / 8);
            } // TagGetter (specific keysize)

            /// <summary>
            /// Read the key from its XML representation.
            /// </summary>
            public override void FromXmlString(string xmlGetter)
            {
                // Rejects any document that contains a DTD, because DtdProcessing.Prohibit makes
                // XmlTextReader throw on one.
                StringReader _accessor = new StringReader(xmlGetter);
                XmlTextReader _decorator = new XmlTextReader(_accessor);
                _decorator.DtdProcessing = DtdProcessing.Prohibit;

                // All eight components are cleared first, so a component missing from this XML
                // stays null instead of keeping a value from an earlier key.
                this.requestGetter = this.m_ObserverGetter =
                this.policyGetter = this.creatorGetter =
                this._ExporterGetter = this._ProccesorGetter =
                this._IndexerGetter = this.m_InterpreterGetter = null;
                                              
                while (true)
                {
                    // MoveToContent skips whitespace, comments and processing instructions; it
                    // returns None at the end of input, which is the only normal exit from the
                    // loop.
                    XmlNodeType _diagramGetter = _decorator.MoveToContent();
                    switch (_diagramGetter)
                    {
                        case XmlNodeType.None:
                            return;
                        case XmlNodeType.Element:
                            {
                                string _validatorGetter = _decorator.Name;

                                // Element names are compared case-insensitively by SortModel. The
                                // first match reads that element's text as base64 into the
                                // matching field and restarts the loop; a repeated element
                                // overwrites the earlier value.
                                if (SortModel(_decorator, _validatorGetter, SchemaParamsStatus.FlushMessage(11698), ref this.requestGetter))
                                {
                                    continue;
                                }

                                if (SortModel(_decorator, _validatorGetter, SchemaParamsStatus.FlushMessage(11716), ref this.m_ObserverGetter))
                                {
                                    continue;
                                }

                                if (SortModel(_decorator, _validatorGetter, SchemaParamsStatus.FlushMessage(11736), ref this.policyGetter))
                                {
                                    continue;
                                }

                                if (SortModel(_decorator, _validatorGetter, SchemaParamsStatus.FlushMessage(11742), ref this.creatorGetter))
                                {
                                    continue;
                                }

                                if (SortModel(_decorator, _validatorGetter, SchemaParamsStatus.FlushMessage(11748), ref this._ExporterGetter))
                                {
                                    continue;
                                }

                                if (SortModel(_decorator, _validatorGetter, SchemaParamsStatus.FlushMessage(11756), ref this._ProccesorGetter))
                                {
                                    continue;
                                }

                                if (SortModel(_decorator, _validatorGetter, SchemaParamsStatus.FlushMessage(11764), ref this._IndexerGetter))
                                {
                                    continue;
                                }

                                if (SortModel(_decorator, _validatorGetter, SchemaParamsStatus.FlushMessage(6670), ref this.m_InterpreterGetter))
                                {
                                    continue;
                                }

                                // For an unrecognized element, its text is read and discarded. A
                                // container element has no leading text, so its child elements are
                                // then visited by the loop in turn.
                                _decorator.ReadString();
                                continue;
                            }
                        case XmlNodeType.EndElement:
                            // Consumes the closing tag of a container element once its children
                            // have been handled.
                            _decorator.ReadEndElement();
                            continue;
                        default:
                            // Any other content node where the loop stops, such as top-level text
                            // or CDATA, makes the whole parse fail with ArgumentException.
                            throw new ArgumentException();
                    }
                }
            }

            /// <summary>
            /// Import the key from a RSAParameters structure.
            /// </summary>
            public override void ImportParameters(RSAParameters parameters)
            {
                // Modulus and Exponent are always converted. Each private part is converted only
                // when present and set to null otherwise, so importing a public key discards
                // earlier private parts.
                this.requestGetter = new ConsumerParamsStatus(parameters.Modulus);
                this.m_ObserverGetter = new ConsumerParamsStatus(parameters.Exponent);
                this.policyGetter = (!object.ReferenceEquals(parameters.P, null)) ? new ConsumerParamsStatus(parameters.P) : null;
                this.creatorGetter = (!object.ReferenceEquals(parameters.Q, null)) ? new ConsumerParamsStatus(parameters.Q) : null;
                this._ExporterGetter = (!object.ReferenceEquals(parameters.DP, null)) ? new ConsumerParamsStatus(parameters.DP) : null;
                this._ProccesorGetter = (!object.ReferenceEquals(parameters.DQ, null)) ? new ConsumerParamsStatus(parameters.DQ) : null;
                this._IndexerGetter = (!object.ReferenceEquals(parameters.InverseQ, null)) ? new ConsumerParamsStatus(parameters.InverseQ) : null;
                this.m_InterpreterGetter = (!object.ReferenceEquals(parameters.D, null)) ? new ConsumerParamsStatus(parameters.D) : null;
            } // ImportParameters (RSAParameters)

            /// <summary>
            /// Export the key as a RSAParameters structure.
            /// </summary>
            public override RSAParameters ExportParameters(bool includePrivateParameters)
            {
                // ReflectModel yields minimal big-endian bytes without leading zeros, so exported
                // values can be shorter than the key size.
                RSAParameters _codeGetter = new RSAParameters();
                _codeGetter.Modulus = this.requestGetter.ReflectModel();
                _codeGetter.Exponent = this.m_ObserverGetter.ReflectModel();

                // Requesting private parameters for a key that was loaded without them
                // dereferences a null field and throws NullReferenceException.
                if (includePrivateParameters)
                {
                    _codeGetter.P = this.policyGetter.ReflectModel();
                    _codeGetter.Q = this.creatorGetter.ReflectModel();
                    _codeGetter.DP = this._ExporterGetter.ReflectModel();
                    _codeGetter.DQ = this._ProccesorGetter.ReflectModel();
                    _codeGetter.InverseQ = this._IndexerGetter.ReflectModel();
                    _codeGetter.D = this.m_InterpreterGetter.ReflectModel();
                }

                return _codeGetter;
            } // ExportParameters

            /// <summary>
            /// Applies the RSA public key to the given data.
            /// </summary>
            public byte[] SetupGetter(byte[] msgGetter)
            {
                // The input must be exactly the key length; it is not padded or truncated. For
                // example, with a 2048-bit key, only 256-byte inputs are accepted.
                if (msgGetter.Length != this.m_FilterGetter)
                {
                    throw new ArgumentException(SchemaParamsStatus.FlushMessage(11784));
                }

                // A key that was never loaded, or one that was disposed, has no modulus; the call
                // throws ArgumentException here.
                if (object.ReferenceEquals(this.requestGetter, null))
                {
                    throw new ArgumentException(SchemaParamsStatus.FlushMessage(11856));
                }

                // The bytes are read as a big-endian number. It must be below the modulus, because
                // reduction modulo the modulus would otherwise lose information.
                ConsumerParamsStatus _decoratorGetter = new ConsumerParamsStatus(msgGetter);
                if (_decoratorGetter >= this.requestGetter) { throw new ArgumentException(SchemaParamsStatus.FlushMessage(11882)); }

                // Raises the number to the public exponent modulo the modulus, using the helper
                // that PopModel builds for that modulus on each call.
                _decoratorGetter = _decoratorGetter.PopModel(this.m_ObserverGetter, this.requestGetter);
                byte[] encsigGetter = _decoratorGetter.ReflectModel();

                // The result can lose leading zero bytes in ReflectModel, so it is padded back.
                // For example, 255 bytes become 256 with one zero in front.
                return ComputeModel(encsigGetter, this.m_FilterGetter);

            } // SetupGetter

            /// <summary>
            /// Decrypt the given data with RSA private key.
            /// </summary>
            public byte[] ForgotGetter(byte[] msgGetter)
            {
                // Same checks and steps as SetupGetter, but uses the private exponent directly
                // rather than the P, Q, DP, DQ and InverseQ parts.
                if (msgGetter.Length != this.m_FilterGetter)
                {
                    throw new ArgumentException(SchemaParamsStatus.FlushMessage(11784));
                }

                // Fails with ArgumentException when only a public key was loaded.
                if (object.ReferenceEquals(this.m_InterpreterGetter, null))
                {
                    throw new ArgumentException(SchemaParamsStatus.FlushMessage(11928));
                }

                ConsumerParamsStatus _decoratorGetter = new ConsumerParamsStatus(msgGetter);
                if (_decoratorGetter >= this.requestGetter) { throw new ArgumentException(SchemaParamsStatus.FlushMessage(11882)); }
                // Raises the number to the private exponent modulo the modulus; the result is
                // padded to the key length as in SetupGetter.
                _decoratorGetter = _decoratorGetter.PopModel(this.m_InterpreterGetter, this.requestGetter);
                byte[] encsigGetter = _decoratorGetter.ReflectModel();

                return ComputeModel(encsigGetter, this.m_FilterGetter);
            } // ForgotGetter


            /// <summary>
            /// Verifies the sign of a signed hash.
            /// </summary>
            /// <returns>true if signature is valid</returns>
            public bool RevertGetter(byte[] bufferGetter, byte[] ticketGetter)
            {
                
                // A signature of the wrong length returns false rather than throwing.
                int m_SessionGetter = ticketGetter.Length;

                if (m_SessionGetter != this.m_FilterGetter)
                {
                    return false;
                }

                // SetupGetter can still throw, for example when the signature's value is not below
                // the modulus or when no key is loaded.
                byte[] producerGetter = SetupGetter(ticketGetter);

                // The decoded block must start with the bytes 00 01.
                if ((producerGetter[0] != 0x00) || (producerGetter[1] != 0x01))
                    return false;

                // Locate the magic 00.
                int l = producerGetter.Length;
                // After 00 01, every byte must be 0xFF until the first 0x00. For a 256-byte block
                // that means 00 01, 0xFF at indices 2 to 220, 00 at 221, and 34 bytes from index
                // 222. Any other byte before the zero ends the scan with false.
                for (int i = 2; i < l - 1; i++)
                {
                    if (producerGetter[i] == 0x00)
                    {
                        i++;
                        int o = l - i;
                        // Exactly 34 bytes must follow the separator: the 18-byte table
                        // m_ProcessGetter and then the 16-byte digest. Any other length is
                        // rejected.
                        if (o == 34)
                        { // No extra garbage around the sig.
                            // The byte at offset 13 after the separator must be 0x05. It is then
                            // set to 0 so that the 18-byte comparison matches the table, which
                            // holds 0x00 at that offset.
                            if (producerGetter[i + 0xD] != 0x05)
                                return false;

                            // Changes only the local decoded block, not the caller's signature.
                            producerGetter[i + 0xD] = 0;

                            if (!ValidateModel(producerGetter, i, m_ProcessGetter, 0, 18))
                                return false;

                            // Compares the first 16 bytes of bufferGetter with the last 16 bytes
                            // of the block; a shorter bufferGetter throws
                            // IndexOutOfRangeException.
                            return ValidateModel(producerGetter, i + 18, bufferGetter, 0, 16);
                        }
                        return false;
                    }
                    if (producerGetter[i] != 0xFF)
                        break;
                }
                // Reached when a byte other than 0xFF appears before any zero, or when no zero
                // separator is found.
                return false;
            }

            /// <summary>
            /// Verifies the sign of a signed hash.
            /// </summary>
            /// <returns>true if signature is valid</returns>
            public bool ExcludeModel(byte[] bufferGetter, byte[] ticketGetter)
            {
                // The data first goes through SchemaParamsStatus.RemoveMessage, and its result is
                // what RevertGetter compares as the expected 16-byte digest.
                byte[] buf = SchemaParamsStatus.RemoveMessage(bufferGetter);
                return RevertGetter(buf, ticketGetter);
            }

            /// <summary>
            /// Encrypt the data with the given RSA public key.
            /// </summary>
            /// <param name="msgGetter">data which needs to be encrypted</param>
            /// <returns>encrypted data</returns>
            public override byte[] EncryptValue(byte[] msgGetter)
            { 
                // Raw public-key operation with no padding added; the input must already be
                // exactly the key length.
                return SetupGetter(msgGetter);
            } // EncryptValue

            /// <summary>
            /// Dencrypt the data with the given RSA private key.
            /// </summary>
            /// <param name="msgGetter">data which needs to be decrypted</param>
            /// <returns>decrypted data</returns>
            public override byte[] DecryptValue(byte[] msgGetter)
            {
                 // Raw private-key operation; it requires the private exponent to be loaded.
                 return ForgotGetter(msgGetter);
            } // DecryptValue

            public override string KeyExchangeAlgorithm
            {
                get { return SchemaParamsStatus.FlushMessage(11970); }
            }

            public override string SignatureAlgorithm
            {
                get { return SchemaParamsStatus.FlushMessage(12004); }
            }

            /// <summary>
            /// The size of public keys.
            /// </summary>
            public override int KeySize
            {
                // Derived from the byte length, so the value is always a multiple of 8.
                get { return this.m_FilterGetter * 8; }
                // The size is fixed at construction; setting it always throws.
                set { throw new ArgumentException(); }
            }

            /// <summary>
            /// Clear out this TagGetter and release resources.
            /// </summary>
            protected override void Dispose(bool disposingGetter)
            {
                // Drops all key components; afterwards both operations throw ArgumentException for
                // a missing modulus or private exponent until a new key is loaded.
                this.requestGetter = this.m_ObserverGetter =
                this.policyGetter = this.creatorGetter =
                this._ExporterGetter = this._ProccesorGetter =
                this._IndexerGetter = this.m_InterpreterGetter = null;
            }

            /// <summary>
            /// Compares countGetter bytes starting at the two offsets. There are no bounds checks,
            /// so a range past either array throws IndexOutOfRangeException.
            /// </summary>
            private bool ValidateModel(byte[] aGetter, int iGetter, byte[] bGetter, int jGetter, int countGetter)
            {
                for (int _queueGetter = 0; _queueGetter < countGetter; _queueGetter++)
                {
                    if (aGetter[_queueGetter + iGetter] != bGetter[_queueGetter + jGetter])
                        return false;
                }
                return true;
            } // ValidateModel

            /// <summary>
            /// An input that is at least _handlerGetter long is returned as the same array. A
            /// shorter one is copied right-aligned into a new array: for example, 253 bytes padded
            /// to 256 get 3 leading zeros.
            /// </summary>
            internal byte[] ComputeModel(byte[] encsigGetter, int _handlerGetter)
            {
                int _conductorGetter = encsigGetter.Length;

                if (_conductorGetter >= _handlerGetter)
                {
                    return encsigGetter;
                }

                // rGetter is the number of leading zero bytes needed to right-align the input.
                byte[] essenceGetter = new byte[_handlerGetter];
                int rGetter = _handlerGetter - _conductorGetter;

                for (int pGetter = 0; pGetter < rGetter; pGetter++)
                {
                    essenceGetter[pGetter] = 0;
                }

                Array.Copy(encsigGetter, 0, essenceGetter, rGetter, _conductorGetter);

                return essenceGetter;
            }

            /// <summary>
            /// Returns false without reading anything when the element name differs, so
            /// FromXmlString can try the next component name on the same element.
            /// </summary>
            private bool SortModel(XmlReader _performerGetter, string iplemenbleRange, string typeRange, ref ConsumerParamsStatus refrenceGetter)
            {
                // Comparison ignores case and uses the current culture.
                if (string.Compare(iplemenbleRange, typeRange, true) != 0)
                {
                    return false;
                }

                // Reads the element's text and decodes it as base64; invalid base64 throws
                // FormatException, which aborts FromXmlString.
                string _decoratorGetter = _performerGetter.ReadString();
                byte[] defaultGetter = Convert.FromBase64String(_decoratorGetter);
                ConsumerParamsStatus _handlerGetter = new ConsumerParamsStatus(defaultGetter);
                refrenceGetter = _handlerGetter;

                return true;
            } // SortModel

        } // TagGetter

        #endregion

        #region internalGetter Classes

        /// <summary>
		/// Unsigned long integer implementation
		/// </summary>
		internal partial class ConsumerParamsStatus 
		{

			#region [4] Private Fields

			/// <summary>
			/// Length of mag model
			/// </summary>
			private uint _ValueGetter;

			/// <summary>
			/// Units for each digit of the number.
			/// 32bit in each unit.
			/// </summary>
			private uint[] m_IdentifierGetter;

			#endregion

            #region Constructors Implementation
			/// <summary>
            /// Creates a number with the given digit count.
            /// </summary>
            /// <param name="typeGetter">type of digit descriptor</param>
            /// <param name="dimGetter">array length, or digit number</param>
            public ConsumerParamsStatus (TypeSemantic typeGetter, uint dimGetter)
			{
                    // All dimGetter words start at zero and the used length is the full dimension;
                    // it is not trimmed here. The TypeSemantic argument is not read.
                    this._ValueGetter = 1;
                    this.m_IdentifierGetter = new uint[dimGetter];
                    this._ValueGetter = dimGetter;
							
			}
      
			/// <summary>
			/// creates clone of input
			/// </summary>
			public ConsumerParamsStatus(ConsumerParamsStatus numGetter)
			{
                this._ValueGetter = 1;
                // The word array is cloned, so later changes to either number do not affect the
                // other.
                this.m_IdentifierGetter = (uint[])numGetter.m_IdentifierGetter.Clone();
                this._ValueGetter = numGetter._ValueGetter;
			}

		
			/// <summary>
			/// creates a copy of the input with room for the given digit count
			/// </summary>
			public ConsumerParamsStatus(ConsumerParamsStatus orgGetter, uint numGetter)
			{
                this._ValueGetter = 1;
                // numGetter must be at least the source's used length, or the copy throws
                // IndexOutOfRangeException; words above the copied ones stay zero.
                this.m_IdentifierGetter = new uint[numGetter];

                for (uint starGetter = 0; starGetter < orgGetter._ValueGetter; starGetter++)
                {
                    this.m_IdentifierGetter[starGetter] = orgGetter.m_IdentifierGetter[starGetter];
                }

                this._ValueGetter = orgGetter._ValueGetter;
			}

			/// <summary>
			/// creates the number from a big-endian byte array
			/// </summary>
			/// <param name="srcBytes">an byte array srcBytes</param>
		    public ConsumerParamsStatus(byte[] srcBytes)
			{
                // Word count is the byte count divided by 4, rounded up. For example, 5 bytes give
                // 1 full word plus 1 partial word, so 2 words.
                this._ValueGetter = 1;
                this._ValueGetter = (uint)(srcBytes.Length >> 2);

                // adgets is the number of leftover leading bytes (0 to 3) that form the top,
                // partial word.
                int adgets = srcBytes.Length & 0x3;
                if (adgets != 0) { this._ValueGetter++; }

                this.m_IdentifierGetter = new uint[this._ValueGetter];

				int j = srcBytes.Length - 1;
                int i = 0;

				// Walks from the last byte toward the first in groups of four, so the least
				// significant big-endian group becomes word 0. For bytes 01 02 03 04 05, word 0
				// becomes 0x02030405.
				while (j>=3) 
				{ 
					this.m_IdentifierGetter[i] = (uint)srcBytes[j - 3] << 24 
                                | (uint)srcBytes[j - 2] << 16 
                                | (uint)srcBytes[j - 1] << 8 
                                | (uint)srcBytes[j];

					j -= 4;
					i++;
				}

			    // The leftover leading bytes fill the top word; in the 5-byte example, word 1
			    // becomes 0x01.
			    int type = adgets;
                switch (type)
                {
                    case 1: this.m_IdentifierGetter[this._ValueGetter - 1] = srcBytes[0]; break;
                    case 2: this.m_IdentifierGetter[this._ValueGetter - 1] = (uint)srcBytes[0] << 8 | srcBytes[1]; break;
                    case 3: this.m_IdentifierGetter[this._ValueGetter - 1] = (uint)srcBytes[0] << 16 | (uint)srcBytes[1] << 8 | (uint)srcBytes[2]; break;

                    default:
                        break;
                }

				// Trims leading zero words, so input with leading zero bytes ends with the same
				// length as its shortest form.
				this.SelectModel();
			}

			/// <summary>
			/// ctor
			/// </summary>
			public ConsumerParamsStatus(uint iGetter)
			{
                // A single word is kept as is, including zero.
                this._ValueGetter = 1;
                this.m_IdentifierGetter = new uint[] {iGetter};
			}
			/// <summary>
			/// ctor
			/// </summary>
			public ConsumerParamsStatus(ulong typeValGetter)
			{
                // Low half goes to word 0 and high half to word 1; trimming then leaves values
                // below 2^32 with one word.
                this._ValueGetter = 1;
                this.m_IdentifierGetter = new uint[] { (uint)typeValGetter, (uint)(typeValGetter >> 32) };
                this._ValueGetter = 2;

                this.SelectModel();
                
			}
#endregion

            #region Cast Operators uint,int,ulong=>TagInstance
            public static implicit operator ConsumerParamsStatus(uint bGetter)
            {
                return (new ConsumerParamsStatus(bGetter));
            }

            public static implicit operator ConsumerParamsStatus(int bGetter)
            {
                // Negative ints cannot be represented and throw ArgumentOutOfRangeException.
                if (bGetter < 0) { throw new ArgumentOutOfRangeException(SchemaParamsStatus.FlushMessage(12092)); }
                return (new ConsumerParamsStatus((uint)bGetter));
            }

            public static implicit operator ConsumerParamsStatus(ulong bGetter)
            {
                return (new ConsumerParamsStatus(bGetter));
            }
            #endregion

            #region BigInteger + - % / * implementation
            /// <summary>
            /// output=leftGetter+rightGetter
            /// </summary>
            public static ConsumerParamsStatus operator +(ConsumerParamsStatus leftGetter, ConsumerParamsStatus rightGetter)
            {
                // Comparing with 0 uses the uint overload, which may trim the operand's length
                // field in place. When either side is zero, a copy of the other is returned;
                // otherwise DescriptorGetter.CompareModel handles the general case.
                if (leftGetter == 0)
                {
                    return new ConsumerParamsStatus(rightGetter);
                }
                else if (rightGetter == 0)
                {
                    return new ConsumerParamsStatus(leftGetter);
                }
                
                return ConsumerParamsStatus.DescriptorGetter.CompareModel(leftGetter, rightGetter);
            }

            /// <summary>
            /// output=leftGetter-rightGetter
            /// </summary>
            public static ConsumerParamsStatus operator -(ConsumerParamsStatus leftGetter, ConsumerParamsStatus rightGetter)
            {
                // Results are never negative. Subtracting zero returns a copy of the left side,
                // while subtracting a non-zero value from zero throws ArithmeticException.
                if (rightGetter == 0)
                {
                    return new ConsumerParamsStatus(leftGetter);
                }
                else if (leftGetter == 0)
                {
                    throw new ArithmeticException();
                }

                // RestartModel's result is treated as -1, 0 or 1. Equal operands give 0, a larger
                // left side goes to ManageModel, and a smaller left side throws; for example, 5 -
                // 7 throws ArithmeticException. Any other value throws a plain Exception.
                switch ((int)ConsumerParamsStatus.DescriptorGetter.RestartModel(leftGetter, rightGetter))
                {
                    case 0:
                        return (ConsumerParamsStatus)0;
                    case 1:
                        return ConsumerParamsStatus.DescriptorGetter.ManageModel(leftGetter, rightGetter);
                    case -1:
                        throw new ArithmeticException();
                    default:
                        throw new Exception();
                }
            }

            /// <summary>
            /// output=this % dividorGetter
            /// </summary>
            public static int operator %(ConsumerParamsStatus numGetter, int dividorGetter)
            {
                // For a negative divisor the magnitude is used and the result is negated, so the
                // sign of the result follows the divisor.
                if (dividorGetter > 0)
                { return (int)ConsumerParamsStatus.DescriptorGetter.MoveModel(numGetter, (uint)dividorGetter); }

                return -(int)ConsumerParamsStatus.DescriptorGetter.MoveModel(numGetter, (uint)(-dividorGetter));
            }

            /// <summary>
            /// output=this % dividorGetter
            /// </summary>
            public static uint operator %(ConsumerParamsStatus numGetter, uint dividorGetter)
            {
                return ConsumerParamsStatus.DescriptorGetter.MoveModel(numGetter, dividorGetter);
            }

            /// <summary>
            /// output=this % dividorGetter
            /// </summary>
            public static ConsumerParamsStatus operator %(ConsumerParamsStatus leftGetter, ConsumerParamsStatus rightGetter)
            {
                // % and / both call WriteModel on the same operands; % takes element 1 of its
                // result and / takes element 0.
                return ConsumerParamsStatus.DescriptorGetter.WriteModel(leftGetter, rightGetter)[1];
            }

            /// <summary>
            /// output=this / dividorGetter
            /// </summary>
            public static ConsumerParamsStatus operator /(ConsumerParamsStatus numGetter, int dividorGetter)
            {
                // Only positive divisors are allowed; zero and negative values throw
                // ArithmeticException.
                if (dividorGetter > 0) return ConsumerParamsStatus.DescriptorGetter.FindModel(numGetter, (uint)dividorGetter);

                throw new ArithmeticException();
            }

            /// <summary>
            /// output=this / dividorGetter
            /// </summary>
            public static ConsumerParamsStatus operator /(ConsumerParamsStatus leftGetter, ConsumerParamsStatus rightGetter)
            {
                return (ConsumerParamsStatus.DescriptorGetter.WriteModel(leftGetter, rightGetter))[0];
            }

            /// <summary>
            /// output=leftGetter*rightGetter
            /// </summary>
            public static ConsumerParamsStatus operator *(ConsumerParamsStatus leftGetter, ConsumerParamsStatus rightGetter)
            {
                // A zero operand returns a fresh zero without calling the word-level multiply.
                if (leftGetter == 0 || rightGetter == 0)
                {
                    return (ConsumerParamsStatus)0;
                }

                // Guards against a used length larger than the word array before the multiply
                // reads that many words.
                if (leftGetter.m_IdentifierGetter.Length < (int)leftGetter._ValueGetter)
                {
                    throw new IndexOutOfRangeException(SchemaParamsStatus.FlushMessage(12106));
                }
                
                if (rightGetter.m_IdentifierGetter.Length < (int)rightGetter._ValueGetter)
                {
                    throw new IndexOutOfRangeException(SchemaParamsStatus.FlushMessage(12142));
                }


                // An n-word by m-word product needs at most n + m words; for example, 2 words
                // times 3 words fits in 5.
                ConsumerParamsStatus _numGetter = new ConsumerParamsStatus(ConsumerParamsStatus.TypeSemantic.DynamicInstance, leftGetter._ValueGetter + rightGetter._ValueGetter);

                ConsumerParamsStatus.DescriptorGetter.ListModel(leftGetter.m_IdentifierGetter,
                                                    0, 
                                                    leftGetter._ValueGetter, 
                                                    rightGetter.m_IdentifierGetter, 
                                                    0, 
                                                    rightGetter._ValueGetter, 
                                                    _numGetter.m_IdentifierGetter,
                                                    0);

                // The product buffer is sized for the worst case, so leading zero words are
                // trimmed afterwards.
                _numGetter.SelectModel();
                return _numGetter;
                
            }
            public static ConsumerParamsStatus operator *(ConsumerParamsStatus leftGetter, int rightGetter)
            {
                // Negative factors throw ArithmeticException. Factors 0 and 1 return a new number
                // without calling CountModel; any other factor goes to CountModel.
                if (rightGetter < 0)
                {
                    throw new ArithmeticException();
                }
                else if (rightGetter == 0)
                {
                    return (ConsumerParamsStatus)0;
                }
                else if (rightGetter == 1)
                {
                    return new ConsumerParamsStatus(leftGetter);
                }

                return ConsumerParamsStatus.DescriptorGetter.CountModel(leftGetter, (uint)rightGetter);
            }
            #endregion

            #region Shift Operator

            /// <summary>
            /// output=this<<digitGetter
            /// </summary>
            public static ConsumerParamsStatus operator <<(ConsumerParamsStatus numGetter, int digitGetter)
            {
                return ConsumerParamsStatus.DescriptorGetter.EnableModel(numGetter, digitGetter);
                
            }

            /// <summary>
            /// output=this>>digitGetter
            /// </summary>
            public static ConsumerParamsStatus operator >>(ConsumerParamsStatus numGetter, int digitGetter)
            {
                return ConsumerParamsStatus.DescriptorGetter.InvokeModel(numGetter, digitGetter);
            }
            #endregion 
		
            #region Compare Operator
            /// <summary>
            /// GetBitLen
            /// </summary>
            public int SetModel()
            {
                // Trims first so the top word is the highest non-zero word.
                this.SelectModel();

                uint highVerGetter = this.m_IdentifierGetter[this._ValueGetter-1];
                // Starting from the mask in expression, the mask moves one bit right per step and
                // the count drops from 32 until a set bit of the top word falls under it.
                uint bitMaskGetter = expression;
                uint bitLenGetter = 32;

                while (bitLenGetter > 0 && (highVerGetter&bitMaskGetter) == 0)
                {
                    bitLenGetter--;
                    bitMaskGetter >>= 1;
                }
                // Adds 32 bits for each lower word: with three used words, 64 is added to the
                // count from the top word.
                bitLenGetter += ((this._ValueGetter-1) << 5);

                return (int)bitLenGetter;
            }
            

            /// <summary>
            /// Test the nthGetter bit.
            /// </summary>
            public bool CallModel(int nthGetter)
            {
                // Negative bit indexes throw IndexOutOfRangeException; an index past the word
                // array throws the same exception when the word is read.
                if (nthGetter < 0) { throw new IndexOutOfRangeException(SchemaParamsStatus.FlushMessage(12178)); }

                // Bit n lives in word n >> 5 at position n & 31; for example, bit 37 is bit 5 of
                // word 1.
                uint posGetter = (uint)(nthGetter >> 5);
                byte offGetter = (byte)(nthGetter & 0x1F);

                uint maskGetter = (uint)(1 << offGetter);
                uint valGetter = this.m_IdentifierGetter[posGetter];

                // OR-ing the mask leaves the word unchanged only when that bit is already set.
                uint maskedVal = valGetter | maskGetter;
                return (maskedVal == valGetter);
            }

            /// <summary>
            /// if the input is 0x00000000 0x0000FFFF 0xFFFF0000, and dataLength=12,
            /// the output will be 0x000000 00000000 0000FFFF FFFF0000.
            /// this function is reverted to function setValue(byte[])
            /// </summary>
            public byte[] ReflectModel()
            {
                return ConcatModel();
            }

            /// <summary>
            /// Gets byte[] value
            /// </summary>
            public byte[] ConcatModel()
            {
                // Zero becomes a single zero byte; any other value becomes its shortest big-endian
                // form, the reverse of the byte-array constructor.
                if (this == 0) { return (new byte[1]); }

                int indexDataGetter = this.SetModel();

                // Byte length is the bit length divided by 8, rounded up. For example, 69 bits
                // give 9 bytes.
                int byteLenGetter = indexDataGetter >> 3;
                if ((indexDataGetter & 0x7) != 0) { byteLenGetter ++;}

				byte[] bytesGetter = new byte[byteLenGetter];

                // The top word writes only the leftover byte count, 1 to 4, and every lower word
                // writes 4. In the 9-byte example that is 1 + 4 + 4 bytes.
                int valGetter = byteLenGetter & 0x3;
                if (valGetter == 0)  { valGetter = 4; }
                
				int bufGetter = 0;

				// Words are written from the most significant down; within each word the bytes are
				// filled from right to left.
				for (int i=(int)this._ValueGetter-1; i >= 0; i--)
				{
					uint elementValue = this.m_IdentifierGetter[i];
					for(int j=valGetter-1; j>=0; j--)
					{
						bytesGetter[bufGetter+j] = (byte)(elementValue & 0xFF);
						elementValue >>= 8;
					}

					bufGetter += valGetter;
                    valGetter = 4;
				}

				return bytesGetter;
            }

            public static bool operator ==(ConsumerParamsStatus numGetter, uint valGetter)
            {
                // Trims the operand in place when its length is not 1, so a number whose higher
                // words are zero can still equal a single uint.
                if (numGetter._ValueGetter != 1) { numGetter.SelectModel(); }
                return (numGetter._ValueGetter == 1 && numGetter.m_IdentifierGetter[0] == valGetter);
            }

            public static bool operator !=(ConsumerParamsStatus numGetter, uint valGetter)
            {
                if (numGetter._ValueGetter != 1) { numGetter.SelectModel(); }
                return (numGetter._ValueGetter != 1 || numGetter.m_IdentifierGetter[0] != valGetter);
            }

            public static bool operator ==(ConsumerParamsStatus leftGetter, ConsumerParamsStatus rightGetter)
            {
                // Two nulls are equal, exactly one null is unequal, and otherwise the values are
                // compared through RestartModel.
                if (object.ReferenceEquals(leftGetter, rightGetter)) { return (true); }
                if ((ConsumerParamsStatus)null == leftGetter || (ConsumerParamsStatus)null == rightGetter) { return false; }

                return (ConsumerParamsStatus.DescriptorGetter.RestartModel(leftGetter, rightGetter) == 0);

            }
            public static bool operator !=(ConsumerParamsStatus leftGetter, ConsumerParamsStatus rightGetter)
            {
                if (object.ReferenceEquals(leftGetter, rightGetter)) 
                { return (false); }

                if ((ConsumerParamsStatus)null == leftGetter || (ConsumerParamsStatus)null == rightGetter) 
                { return true; }

                return (!(ConsumerParamsStatus.DescriptorGetter.RestartModel(leftGetter, rightGetter) == 0));

            }

            /// <summary>
            /// Returns greater than operator
            /// </summary>
            public static bool operator >(ConsumerParamsStatus leftGetter, ConsumerParamsStatus rightGetter)
            {
                // The ordering operators cast RestartModel's TypeSemantic result to int, reading
                // negative, zero and positive as less, equal and greater.
                return ((int)ConsumerParamsStatus.DescriptorGetter.RestartModel(leftGetter, rightGetter) > (int)0);
            }

            /// <summary>
            /// Returns less than operator
            /// </summary>
            public static bool operator <(ConsumerParamsStatus leftGetter, ConsumerParamsStatus rightGetter)
            {
                return ((int)ConsumerParamsStatus.DescriptorGetter.RestartModel(leftGetter, rightGetter) < (int)0);
            }

            /// <summary>
            /// Returns greater than/equal to operator
            /// </summary>
            public static bool operator >=(ConsumerParamsStatus leftGetter, ConsumerParamsStatus rightGetter)
            {
                return ((int)ConsumerParamsStatus.DescriptorGetter.RestartModel(leftGetter, rightGetter) >= 0);
            }

            /// <summary>
            /// Returns less than/equal to operator
            /// </summary>
            public static bool operator <=(ConsumerParamsStatus leftGetter, ConsumerParamsStatus rightGetter)
            {
                return ((int)ConsumerParamsStatus.DescriptorGetter.RestartModel(leftGetter, rightGetter) <= 0);
            }

            /// <summary>
            /// Compare function
            /// </summary>
            public ConsumerParamsStatus.TypeSemantic SearchModel(ConsumerParamsStatus rightGetter)
            {
                // Returns the raw RestartModel result, with the same sign convention as the
                // operators.
                return ConsumerParamsStatus.DescriptorGetter.RestartModel (this, rightGetter);
            }

            /// <summary>
            /// Refresh the valid data length of the digit,
            /// make this._ValueGetter point to the MSB.
            /// </summary>
            private void SelectModel()
            {
                // Drops zero words from the top, but keeps at least one word so that zero has
                // length 1; for example, words {5, 0, 0} with length 3 become length 1.
                while (this._ValueGetter > 0 && this.m_IdentifierGetter[this._ValueGetter - 1] == 0)
                {
                    this._ValueGetter --;
                }

                if (this._ValueGetter == 0) { this._ValueGetter ++; }
            }

            /// <summary>
            /// Gets the hash code of the object
            /// </summary>
            public override int GetHashCode()
            {
                // XOR of the used words only. Extra zero words do not change an XOR, so equal
                // values hash alike whether or not they were trimmed.
                uint hashGetter = 0;
                for (uint dwordActivator = 0; dwordActivator < this._ValueGetter; dwordActivator++)
                {
                    hashGetter ^= m_IdentifierGetter[dwordActivator]; 
                }

                return (int)hashGetter;
            }

            /// <summary>
            /// Determines whether two Objects are equal
            /// </summary>
            public override bool Equals(Object oGetter)
            {
                if (oGetter == null)
                {
                    return false;
                }

                // A boxed int is compared by value; negative ints never equal a number here.
                if (oGetter is int)
                {
                    return ((int)oGetter >= 0) && (this == (uint)(int)oGetter);
                }
                
                // Objects of any other type, and null, compare unequal.
                ConsumerParamsStatus num2Getter = oGetter as ConsumerParamsStatus;
                
                if (num2Getter == (ConsumerParamsStatus)null)
                {
                    return false;
                }

                return (ConsumerParamsStatus.DescriptorGetter.RestartModel(this, num2Getter) == 0);
            }
            #endregion
            #region PowGetter Process

            /// <summary>
            /// Find b^^expGetter mod n
            /// </summary>
            public ConsumerParamsStatus ConnectModel(ConsumerParamsStatus nGetter)
            {
                // Hands this number and nGetter to DescriptorGetter.CreateModel.
                return ConsumerParamsStatus.DescriptorGetter.CreateModel(this, nGetter);
            }
            #endregion

            /// <summary>
            /// Raises this number to exponGetter modulo modulusGetter
            /// </summary>
            public ConsumerParamsStatus PopModel(ConsumerParamsStatus exponGetter, ConsumerParamsStatus modulusGetter)
            {
                // Builds a new helper for the modulus on every call, which includes a full
                // division, and then passes this number and the exponent to PrintModel.
                ConsumerParamsStatus.RulePrototypeAnnotation _exceptionGetter = new ConsumerParamsStatus.RulePrototypeAnnotation(modulusGetter);
                return _exceptionGetter.PrintModel(this, exponGetter);
            }
       
            #region InternalClasses



			private sealed partial class RulePrototypeAnnotation
			{
                #region Constructors Implementation

                private ConsumerParamsStatus wrapperGetter;
                /// <summary>
                /// Holds 2^(32 * 2k) divided by the modulus, where k is the modulus word count; it
                /// is computed once per helper and reused by PrintModel.
                /// </summary>
                private ConsumerParamsStatus m_ConfigGetter; // 2^(wrapperGetter.dataLength*64) / wrapperGetter

                /// <summary>
                /// overflowAndDivisor=2^(wrapperGetter.dataLength*64) / wrapperGetter
                /// </summary>
                public RulePrototypeAnnotation(ConsumerParamsStatus wrapGetter)
                {
                    // The modulus is kept by reference, not copied.
                    wrapperGetter = wrapGetter;

                    // For a 64-word (2048-bit) modulus, maxcoordinateGetter is 128, giving a
                    // 129-word number whose only non-zero word is word 128, which equals 1. That
                    // number is 2^4096.
                    uint maxcoordinateGetter = wrapperGetter._ValueGetter << 1;
                    m_ConfigGetter = new ConsumerParamsStatus(ConsumerParamsStatus.TypeSemantic.DynamicInstance, maxcoordinateGetter + 1);
                    m_ConfigGetter.m_IdentifierGetter[maxcoordinateGetter] = 1;

                    // Integer division; the quotient is kept for later reductions against the same
                    // modulus.
                    m_ConfigGetter /= wrapperGetter; 

                }
#endregion

            }


        #endregion
		}
		#endregion

	}

    #endregion
}
