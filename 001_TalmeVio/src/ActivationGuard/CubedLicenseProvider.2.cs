using System;
using System.Text;
using System.Web.Services;
using System.Threading;
using System.Diagnostics;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;
using System.Runtime.CompilerServices;
using System.CodeDom.Compiler;

namespace ActivationGuard
{
	internal partial class CubedLicenseProvider : LicenseProvider
	{
		internal partial class ClientSettings
		{
			internal bool LoadFromBytes(byte[] data)
			{
				MemoryStream memoryStream;
				BinaryReader binaryReader;
				byte[] header;
				byte[] bytes;
				string text;
				string[] pairs;
				int index;
				string nestedText;
				string[] nestedPairs;
				int nestedIndex;
				bool result;
				
				try
				{
					memoryStream = new MemoryStream(data);
					binaryReader = new BinaryReader(memoryStream);
					memoryStream.Position = 0L;
					header = binaryReader.ReadBytes(binaryReader.ReadInt32());
					bytes = binaryReader.ReadBytes((int)(memoryStream.Length - 4L - (long)header.Length));
					binaryReader.Close();
					text = Encoding.Unicode.GetString(bytes, 0, bytes.Length);
					YudeNlTTxt.Clear();
					Properties.Clear();
					pairs = text.Split(new char[]
					{
						'|'
					});
					for (index = 0; index < pairs.Length / 2; ++index)
					{
						string key;
						if ((key = pairs[index * 2]) != null)
						{
							if (LookupTable.Entries == null)
							{
								LookupTable.Entries = new Dictionary<string, int>(72) {
									{
										StringTable.CryptoProvider.GetString2(7824),
										0
									},
									{
										StringTable.CryptoProvider.GetString2(7868),
										1
									},
									{
										StringTable.CryptoProvider.GetString2(7902),
										2
									},
									{
										StringTable.CryptoProvider.GetString2(7944),
										3
									},
									{
										StringTable.CryptoProvider.GetString2(7972),
										4
									},
									{
										StringTable.CryptoProvider.GetString2(7992),
										5
									},
									{
										StringTable.CryptoProvider.GetString2(8014),
										6
									},
									{
										StringTable.CryptoProvider.GetString2(8036),
										7
									},
									{
										StringTable.CryptoProvider.GetString2(8062),
										8
									},
									{
										StringTable.CryptoProvider.GetString2(8090),
										9
									},
									{
										StringTable.CryptoProvider.GetString2(8100),
										10
									},
									{
										StringTable.CryptoProvider.GetString2(8110),
										11
									},
									{
										StringTable.CryptoProvider.GetString2(8122),
										12
									},
									{
										StringTable.CryptoProvider.GetString2(8130),
										13
									},
									{
										StringTable.CryptoProvider.GetString2(8154),
										14
									},
									{
										StringTable.CryptoProvider.GetString2(8180),
										15
									},
									{
										StringTable.CryptoProvider.GetString2(8206),
										16
									},
									{
										StringTable.CryptoProvider.GetString2(8216),
										17
									},
									{
										StringTable.CryptoProvider.GetString2(8238),
										18
									},
									{
										StringTable.CryptoProvider.GetString2(8266),
										19
									},
									{
										StringTable.CryptoProvider.GetString2(8286),
										20
									},
									{
										StringTable.CryptoProvider.GetString2(8316),
										21
									},
									{
										StringTable.CryptoProvider.GetString2(8350),
										22
									},
									{
										StringTable.CryptoProvider.GetString2(8384),
										23
									},
									{
										StringTable.CryptoProvider.GetString2(8408),
										24
									},
									{
										StringTable.CryptoProvider.GetString2(8452),
										25
									},
									{
										StringTable.CryptoProvider.GetString2(8484),
										26
									},
									{
										StringTable.CryptoProvider.GetString2(8522),
										27
									},
									{
										StringTable.CryptoProvider.GetString2(8554),
										28
									},
									{
										StringTable.CryptoProvider.GetString2(8598),
										29
									},
									{
										StringTable.CryptoProvider.GetString2(8630),
										30
									},
									{
										StringTable.CryptoProvider.GetString2(8674),
										31
									},
									{
										StringTable.CryptoProvider.GetString2(8698),
										32
									},
									{
										StringTable.CryptoProvider.GetString2(8734),
										33
									},
									{
										StringTable.CryptoProvider.GetString2(8752),
										34
									},
									{
										StringTable.CryptoProvider.GetString2(8782),
										35
									},
									{
										StringTable.CryptoProvider.GetString2(8806),
										36
									},
									{
										StringTable.CryptoProvider.GetString2(8842),
										37
									},
									{
										StringTable.CryptoProvider.GetString2(8864),
										38
									},
									{
										StringTable.CryptoProvider.GetString2(8898),
										39
									},
									{
										StringTable.CryptoProvider.GetString2(8914),
										40
									},
									{
										StringTable.CryptoProvider.GetString2(8962),
										41
									},
									{
										StringTable.CryptoProvider.GetString2(9016),
										42
									},
									{
										StringTable.CryptoProvider.GetString2(9042),
										43
									},
									{
										StringTable.CryptoProvider.GetString2(9076),
										44
									},
									{
										StringTable.CryptoProvider.GetString2(9124),
										45
									},
									{
										StringTable.CryptoProvider.GetString2(9150),
										46
									},
									{
										StringTable.CryptoProvider.GetString2(9176),
										47
									},
									{
										StringTable.CryptoProvider.GetString2(9214),
										48
									},
									{
										StringTable.CryptoProvider.GetString2(9260),
										49
									},
									{
										StringTable.CryptoProvider.GetString2(9296),
										50
									},
									{
										StringTable.CryptoProvider.GetString2(9326),
										51
									},
									{
										StringTable.CryptoProvider.GetString2(9350),
										52
									},
									{
										StringTable.CryptoProvider.GetString2(9390),
										53
									},
									{
										StringTable.CryptoProvider.GetString2(9430),
										54
									},
									{
										StringTable.CryptoProvider.GetString2(9474),
										55
									},
									{
										StringTable.CryptoProvider.GetString2(9506),
										56
									},
									{
										StringTable.CryptoProvider.GetString2(9544),
										57
									},
									{
										StringTable.CryptoProvider.GetString2(9582),
										58
									},
									{
										StringTable.CryptoProvider.GetString2(9632),
										59
									},
									{
										StringTable.CryptoProvider.GetString2(9690),
										60
									},
									{
										StringTable.CryptoProvider.GetString2(9738),
										61
									},
									{
										StringTable.CryptoProvider.GetString2(9780),
										62
									},
									{
										StringTable.CryptoProvider.GetString2(9816),
										63
									},
									{
										StringTable.CryptoProvider.GetString2(9868),
										64
									},
									{
										StringTable.CryptoProvider.GetString2(9924),
										65
									},
									{
										StringTable.CryptoProvider.GetString2(9976),
										66
									},
									{
										StringTable.CryptoProvider.GetString2(10020),
										67
									},
									{
										StringTable.CryptoProvider.GetString2(10050),
										68
									},
									{
										StringTable.CryptoProvider.GetString2(10094),
										69
									},
									{
										StringTable.CryptoProvider.GetString2(10138),
										70
									},
									{
										StringTable.CryptoProvider.GetString2(10164),
										71
									}
								};
							}
							int fieldIndex;
							if (LookupTable.Entries.TryGetValue(key, out fieldIndex))
							{
								switch (fieldIndex)
								{
								case 0:
									IsTamperCheckEnabled = ParseBool(pairs[index * 2 + 1]);
									continue;
								case 1:
									IsDebugMode = ParseBool(pairs[index * 2 + 1]);
									continue;
								case 2:
									ServerUrl = DecodeText(pairs[index * 2 + 1]);
									continue;
								case 3:
									ProxyUrl = DecodeText(pairs[index * 2 + 1]);
									continue;
								case 4:
									IsLogEnabled = ParseBool(pairs[index * 2 + 1]);
									continue;
								case 5:
									IsTrialAllowed = ParseBool(pairs[index * 2 + 1]);
									continue;
								case 6:
									IsOfflineAllowed = ParseBool(pairs[index * 2 + 1]);
									continue;
								case 7:
									IsCheckRequired = ParseBool(pairs[index * 2 + 1]);
									continue;
								case 8:
									IsUiEnabled = ParseBool(pairs[index * 2 + 1]);
									continue;
								case 9:
									IsNotifyEnabled = ParseBool(pairs[index * 2 + 1]);
									continue;
								case 10:
									IsRetryEnabled = ParseBool(pairs[index * 2 + 1]);
									continue;
								case 11:
									IsCacheEnabled = ParseBool(pairs[index * 2 + 1]);
									continue;
								case 12:
									IsSyncEnabled = ParseBool(pairs[index * 2 + 1]);
									continue;
								case 13:
									IsBackupEnabled = ParseBool(pairs[index * 2 + 1]);
									continue;
								case 14:
									IsHeartbeatEnabled = ParseBool(pairs[index * 2 + 1]);
									continue;
								case 15:
									SMnX4oYLOL = DecodeText(pairs[index * 2 + 1]);
									continue;
								case 16:
									IsSecureChannel = ParseBool(pairs[index * 2 + 1]);
									continue;
								case 17:
									IsAutoUpdate = ParseBool(pairs[index * 2 + 1]);
									continue;
								case 18:
									IsTelemetryEnabled = ParseBool(pairs[index * 2 + 1]);
									continue;
								case 19:
									IsCrashReportEnabled = ParseBool(pairs[index * 2 + 1]);
									continue;
								case 20:
									UserAgent = DecodeText(pairs[index * 2 + 1]);
									continue;
								case 21:
									IsCompressionEnabled = ParseBool(pairs[index * 2 + 1]);
									continue;
								case 22:
									TimeoutSeconds = ParseInt(pairs[index * 2 + 1]);
									continue;
								case 23:
									DefaultProduct = DecodeText(pairs[index * 2 + 1]);
									continue;
								case 24:
									RetryCount = ParseInt(pairs[index * 2 + 1]);
									continue;
								case 25:
									RetryDelaySeconds = ParseInt(pairs[index * 2 + 1]);
									continue;
								case 26:
									IsStrictMode = ParseBool(pairs[index * 2 + 1]);
									continue;
								case 27:
									IsLegacyMode = ParseBool(pairs[index * 2 + 1]);
									continue;
								case 28:
									CacheDays = ParseInt(pairs[index * 2 + 1]);
									continue;
								case 29:
									IsPersistent = ParseBool(pairs[index * 2 + 1]);
									continue;
								case 30:
									NextCheckDate = ParseDate(pairs[index * 2 + 1]);
									continue;
								case 31:
									IsGraceAllowed = ParseBool(pairs[index * 2 + 1]);
									continue;
								case 32:
									MaxDevices = ParseInt(pairs[index * 2 + 1]);
									continue;
								case 33:
									IsNetworkRequired = ParseBool(pairs[index * 2 + 1]);
									continue;
								case 34:
									MaxRetries = ParseInt(pairs[index * 2 + 1]);
									continue;
								case 35:
									IsHashVerified = ParseBool(pairs[index * 2 + 1]);
									continue;
								case 36:
									CheckIntervalMinutes = ParseInt(pairs[index * 2 + 1]);
									continue;
								case 37:
									IsSignatureRequired = ParseBool(pairs[index * 2 + 1]);
									continue;
								case 38:
									oEMXiecoW8 = ParseInt(pairs[index * 2 + 1]);
									continue;
								case 39:
									IsFloating = ParseBool(pairs[index * 2 + 1]);
									continue;
								case 40:
									k3sXArkdXT = ParseBool(pairs[index * 2 + 1]);
									continue;
								case 41:
									IsNotifyOnUpdate = ParseBool(pairs[index * 2 + 1]);
									continue;
								case 42:
									IsAllowRoaming = ParseBool(pairs[index * 2 + 1]);
									continue;
								case 43:
									IsAllowVirtualMachine = ParseBool(pairs[index * 2 + 1]);
									continue;
								case 44:
									IsAllowDebugger = ParseBool(pairs[index * 2 + 1]);
									continue;
								case 45:
									IsAllowRemoteDesktop = ParseBool(pairs[index * 2 + 1]);
									continue;
								case 46:
									IsAllowOffline = ParseBool(pairs[index * 2 + 1]);
									continue;
								case 47:
									IsAllowReactivation = ParseBool(pairs[index * 2 + 1]);
									continue;
								case 48:
									IsAllowUpgrade = ParseBool(pairs[index * 2 + 1]);
									continue;
								case 49:
									IsAllowDowngrade = ParseBool(pairs[index * 2 + 1]);
									continue;
								case 50:
									IsAllowSharing = ParseBool(pairs[index * 2 + 1]);
									continue;
								case 51:
									IsAllowExport = ParseBool(pairs[index * 2 + 1]);
									continue;
								case 52:
									IsAllowImport = ParseBool(pairs[index * 2 + 1]);
									continue;
								case 53:
									IsAllowScreenshot = ParseBool(pairs[index * 2 + 1]);
									continue;
								case 54:
									IsAllowPrint = ParseBool(pairs[index * 2 + 1]);
									continue;
								case 55:
									IsAllowTransfer = ParseBool(pairs[index * 2 + 1]);
									continue;
								case 56:
									HeaderText = DecodeText(pairs[index * 2 + 1]);
									continue;
								case 57:
									TrialMessage = DecodeText(pairs[index * 2 + 1]);
									continue;
								case 58:
									ExpiredMessage = DecodeText(pairs[index * 2 + 1]);
									continue;
								case 59:
									ActivationMessage = DecodeText(pairs[index * 2 + 1]);
									continue;
								case 60:
									ErrorMessage = DecodeText(pairs[index * 2 + 1]);
									continue;
								case 61:
									SuccessMessage = DecodeText(pairs[index * 2 + 1]);
									continue;
								case 62:
									PurchaseMessage = DecodeText(pairs[index * 2 + 1]);
									continue;
								case 63:
									RenewMessage = DecodeText(pairs[index * 2 + 1]);
									continue;
								case 64:
									TransferMessage = DecodeText(pairs[index * 2 + 1]);
									continue;
								case 65:
									DeactivationMessage = DecodeText(pairs[index * 2 + 1]);
									continue;
								case 66:
									SupportMessage = DecodeText(pairs[index * 2 + 1]);
									continue;
								case 67:
									IsMessageEnabled = ParseBool(pairs[index * 2 + 1]);
									continue;
								case 68:
									HeartbeatMinutes = ParseInt(pairs[index * 2 + 1]);
									continue;
								case 69:
									LastError = DecodeText(pairs[index * 2 + 1]);
									continue;
								case 70:
									ContactText = DecodeText(pairs[index * 2 + 1]);
									continue;
								case 71:
									break;
								default:
									continue;
								}
								nestedText = DecodeText(pairs[index * 2 + 1]);
								nestedPairs = nestedText.Split(new char[]
								{
									'|'
								});
								for (nestedIndex = 0; nestedIndex < nestedPairs.Length / 2; ++nestedIndex)
								{
									Properties.Add(nestedPairs[nestedIndex * 2].Replace(StringTable.CryptoProvider.GetString2(10194), StringTable.CryptoProvider.GetString2(5206)), nestedPairs[nestedIndex * 2 + 1].Replace(StringTable.CryptoProvider.GetString2(10194), StringTable.CryptoProvider.GetString2(5206)));
								}
							}
						}
					}
					if (IsLegacyMode | IsPersistent | IsGraceAllowed | IsNetworkRequired | IsHashVerified | IsSignatureRequired)
					{
						IsFloating = false;
					}
					if (IsLogEnabled)
					{
						ServerUrl = ProxyUrl;
					}
				}
				catch
				{
					result = false;
					return result;
				}
				return true;
			}
			internal bool ParseBool(string value)
			{
				if (value == StringTable.CryptoProvider.GetString2(368))
				{
					return true;
				}
				return false;
			}
			internal int ParseInt(string value)
			{
				return Convert.ToInt32(value);
			}
			internal string DecodeText(string value)
			{
				if (value.Length != 0)
				{
					byte[] bytes = Convert.FromBase64String(value);
					return Encoding.Unicode.GetString(bytes, 0, bytes.Length).Trim();
				}
				return "";
			}
			internal DateTime ParseDate(string value)
			{
				string year = value.Substring(0, 4);
				string month = value.Substring(4, 2);
				string day = value.Substring(6, 2);
				string hour = StringTable.CryptoProvider.GetString2(362);
				string minute = StringTable.CryptoProvider.GetString2(368);
				if (value.Length > 8)
				{
					hour = value.Substring(8, 2);
					minute = value.Substring(10, 2);
				}
				bool isUtc = value.EndsWith(StringTable.CryptoProvider.GetString2(5196));
				if (isUtc)
				{
					return new DateTime(Convert.ToInt32(year), Convert.ToInt32(month), Convert.ToInt32(day), Convert.ToInt32(hour), Convert.ToInt32(minute), 0, DateTimeKind.Utc).ToLocalTime();
				}
				return new DateTime(Convert.ToInt32(year), Convert.ToInt32(month), Convert.ToInt32(day), Convert.ToInt32(hour), Convert.ToInt32(minute), 0);
			}
			internal static bool AlwaysTrue()
			{
				return true;
			}
			internal static bool AlwaysFalse()
			{
				return false;
			}
		}
		internal class KeyedTransformer
		{
			private object activationService;
			public KeyedTransformer(string url)
			{
				activationService = new CubedLicenseProvider.ActivationService(url);
			}
			public byte[] Activate2(byte[] license)
			{
				return ((CubedLicenseProvider.ActivationService)activationService).Activate(license);
			}
		}
		[DesignerCategory("code")]
		[GeneratedCode("wsdl", "2.0.50727.42")]
		[DebuggerStepThrough]
		[WebServiceBinding(Name = "ActivationServiceSoap", Namespace = "http://tempuri.org/")]
		internal class ActivationService : SoapHttpClientProtocol
		{
			private SendOrPostCallback activateCompletedCallback;
			private CubedLicenseProvider.kRXXhsLKXMIM29Tgyx activateCompletedHandler;
			public event CubedLicenseProvider.kRXXhsLKXMIM29Tgyx ActivateCompleted
			{
				add
				{
					CubedLicenseProvider.kRXXhsLKXMIM29Tgyx current = activateCompletedHandler;
					CubedLicenseProvider.kRXXhsLKXMIM29Tgyx previous;
					do
					{
						previous = current;
						CubedLicenseProvider.kRXXhsLKXMIM29Tgyx combined = (CubedLicenseProvider.kRXXhsLKXMIM29Tgyx)Delegate.Combine(previous, value);
						current = Interlocked.CompareExchange<CubedLicenseProvider.kRXXhsLKXMIM29Tgyx>(ref activateCompletedHandler, combined, previous);
					}
					while (current != previous);
				}
				remove
				{
					CubedLicenseProvider.kRXXhsLKXMIM29Tgyx current = activateCompletedHandler;
					CubedLicenseProvider.kRXXhsLKXMIM29Tgyx previous;
					do
					{
						previous = current;
						CubedLicenseProvider.kRXXhsLKXMIM29Tgyx remaining = (CubedLicenseProvider.kRXXhsLKXMIM29Tgyx)Delegate.Remove(previous, value);
						current = Interlocked.CompareExchange<CubedLicenseProvider.kRXXhsLKXMIM29Tgyx>(ref activateCompletedHandler, remaining, previous);
					}
					while (current != previous);
				}
			}
			public ActivationService(string url)
			{
				Url = url;
			}
			[return: XmlElement(DataType = "base64Binary")]
			[SoapDocumentMethod("http://tempuri.org/Activate", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
			public byte[] Activate([XmlElement(DataType = "base64Binary")] byte[] license)
			{
				object[] results = Invoke(StringTable.CryptoProvider.GetString2(10210), new object[]
				{
					license
				});
				return (byte[])results[0];
			}
			public IAsyncResult BeginActivate(byte[] license, AsyncCallback callback, object asyncState)
			{
				return BeginInvoke(StringTable.CryptoProvider.GetString2(10210), new object[]
				{
					license
				}, callback, asyncState);
			}
			public byte[] EndActivate(IAsyncResult asyncResult)
			{
				object[] results = EndInvoke(asyncResult);
				return (byte[])results[0];
			}
			public void ActivateAsync(byte[] license)
			{
				ActivateAsync(license, null);
			}
			public void ActivateAsync(byte[] license, object userState)
			{
				if (activateCompletedCallback == null)
				{
					activateCompletedCallback = new SendOrPostCallback(OnActivateOperationCompleted);
				}
				InvokeAsync(StringTable.CryptoProvider.GetString2(10210), new object[]
				{
					license
				}, activateCompletedCallback, userState);
			}
			private void OnActivateOperationCompleted(object arg)
			{
				if (activateCompletedHandler != null)
				{
					InvokeCompletedEventArgs invokeCompletedEventArgs = (InvokeCompletedEventArgs)arg;
					activateCompletedHandler(this, new CubedLicenseProvider.ActivateCompletedEventArgs(invokeCompletedEventArgs.Results, invokeCompletedEventArgs.Error, invokeCompletedEventArgs.Cancelled, invokeCompletedEventArgs.UserState));
				}
			}
			public void CancelActivate(object userState)
			{
				CancelAsync(userState);
			}
		}
		[GeneratedCode("wsdl", "2.0.50727.42")]
		[DebuggerStepThrough]
		[DesignerCategory("code")]
		internal class ActivateCompletedEventArgs : AsyncCompletedEventArgs
		{
			private object[] results;
			internal ActivateCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState)
			{
				this.results = results;
			}
			[SpecialName]
			public byte[] Result()
			{
				RaiseExceptionIfNecessary();
				return (byte[])results[0];
			}
		}
		private class LicenseCheckTimer
		{
			internal static Timer checkTimer;
			private static bool timerFired;
			private static object timerLock;
			static LicenseCheckTimer()
			{
				timerFired = false;
				timerLock = new object();
			}
			internal static void OnTimerElapsed(object state)
			{
				bool lockTaken = false;
				object lockObject = default(object);
				try
				{
					Monitor.Enter(lockObject = timerLock, ref lockTaken);
					if (!timerFired && CubedLicenseProvider.handlerDetached)
					{
						timerFired = true;
						CubedLicenseProvider.RefreshLicenseState(true);
						DisposeTimer();
					}
				}
				finally
				{
					if (lockTaken)
					{
						Monitor.Exit(lockObject);
					}
				}
			}
			public static void DisposeTimer()
			{
				if (checkTimer != null)
				{
					checkTimer.Dispose();
				}
				checkTimer = null;
			}
		}
	}
}
