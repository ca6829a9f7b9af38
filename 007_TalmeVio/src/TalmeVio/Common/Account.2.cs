/*
 * Provides a xorshift pseudo-random generator and license activation, validation and storage for
 * the license provider. The generator methods all advance the same four uint state words (attr,
 * _Template, queue, @event), so their calls draw from one shared sequence. MoveDispatcher and
 * ResolveDispatcher each send a request with a fresh 8-byte random nonce and an identifier string,
 * check that the reply echoes the nonce, read a Guid and two ints from it, and start a periodic
 * Timer on a new session object. Every failure sets the OpenWebOptions status and, unless
 * suppressed, runs InitDispatcher for a rejection or RestartDispatcher for an unavailable server.
 * EnableDispatcher loads the stored record from the registry and from a file through
 * AssetDispatcher and ReadDispatcher, keeping the one with the higher issuerDispatcher, and writes
 * it back with DeleteDispatcher.
 */
using System;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Net;
using Microsoft.Win32;
using System.ServiceModel;
using TalmeVio.Excel.Licensing.Filters;
using TalmeVio.Excel.Licensing.Annotations;
using TalmeVio.Excel.Licensing.States;
using TalmeVio.Excel.Licensing.Instances;

namespace TalmeVio.Common
{
	internal partial class Account : LicenseProvider
	{
		/// <summary>
		/// Returns an int in [0, e), or 0 when e is 0, and throws when e is negative. The step
		/// output is masked to 31 bits and multiplied by 1/2^31 to give a fraction in [0, 1), then
		/// scaled by e. For example, a masked value of 2^30 gives 0.5, so e = 10 returns 5.
		/// </summary>
		internal int PopDispatcher(int e)
		{
			if (e < 0)
			{
				throw new Exception(SchemaParamsStatus.FlushMessage(2812) + e.ToString() + SchemaParamsStatus.FlushMessage(2838));
			}
			// One xorshift128 step: t = x ^ (x << 11), the state words shift down one place, and
			// the new last word is w ^ (w >> 19) ^ t ^ (t >> 8). The other generator methods
			// repeat this same step inline.
			uint num = attr ^ (attr << 11);
			attr = _Template;
			_Template = queue;
			queue = @event;
			return (int)(4.656612873077393E-10 * (double)((@event = (@event ^ (@event >> 19)) ^ (num ^ (num >> 8))) & 0x7FFFFFFF) * (double)e);
		}

		/// <summary>
		/// Returns the QueryDispatcher result when it lies within [e, o]; otherwise it returns o.
		/// </summary>
		internal int RateDispatcher(int e, int o)
		{
			int num = QueryDispatcher(e, o);
			if (num >= e)
			{
				if (num <= o)
				{
					return num;
				}
				return o;
			}
			return o;
		}

		/// <summary>
		/// Returns an int from e up to o, and throws when e &gt; o. With e = 5, o = 15 and a
		/// fraction of 0.5, the result is 5 + (int)(0.5 * 10) = 10.
		/// </summary>
		private int QueryDispatcher(int e, int o)
		{
			if (e > o)
			{
				throw new Exception(SchemaParamsStatus.FlushMessage(2890));
			}
			uint num = attr ^ (attr << 11);
			attr = _Template;
			_Template = queue;
			queue = @event;
			int num2 = o - e;
			// A negative difference means o - e overflowed int, for example e = int.MinValue and o
			// = int.MaxValue. This branch scales the full 32-bit output by 1/2^32 over the span
			// computed as a long.
			if (num2 < 0)
			{
				return e + (int)(2.3283064365386963E-10 * (double)(@event = (@event ^ (@event >> 19)) ^ (num ^ (num >> 8))) * (double)((long)o - (long)e));
			}
			return e + (int)(4.656612873077393E-10 * (double)((@event = (@event ^ (@event >> 19)) ^ (num ^ (num >> 8))) & 0x7FFFFFFF) * (double)num2);
		}

		/// <summary>
		/// Returns a double in [0, 1) with 31 bits of resolution, from one generator step.
		/// </summary>
		internal double DisableDispatcher()
		{
			uint num = attr ^ (attr << 11);
			attr = _Template;
			_Template = queue;
			queue = @event;
			return 4.656612873077393E-10 * (double)((@event = (@event ^ (@event >> 19)) ^ (num ^ (num >> 8))) & 0x7FFFFFFF);
		}

		/// <summary>
		/// Fills the whole array with generator output. Each 32-bit word is written low byte first.
		/// The state is held in locals inside the loop and written back once at the end.
		/// </summary>
		internal void PrintDispatcher(byte[] e)
		{
			uint num = attr;
			uint num2 = _Template;
			uint num3 = queue;
			uint num4 = @event;
			int i;
			// The bound i < Length - 3 keeps i + 3 inside the array. For arrays shorter than 4
			// bytes the loop does not run, and an empty array leaves the state unchanged.
			for (i = 0; i < e.Length - 3; i += 4)
			{
				uint num5 = num ^ (num << 11);
				num = num2;
				num2 = num3;
				num3 = num4;
				num4 = (num4 = num4 ^ (num4 >> 19)) ^ (num5 ^ (num5 >> 8));
				e[i] = (byte)num4;
				e[i + 1] = (byte)(num4 >> 8);
				e[i + 2] = (byte)(num4 >> 16);
				e[i + 3] = (byte)(num4 >> 24);
			}
			// One more step supplies the 1 to 3 trailing bytes, and its unused high bytes are
			// discarded. With length 6, the loop writes bytes 0 to 3 and this word writes bytes 4
			// and 5.
			if (i < e.Length)
			{
				uint num6 = num ^ (num << 11);
				num = num2;
				num2 = num3;
				num3 = num4;
				num4 = (num4 = num4 ^ (num4 >> 19)) ^ (num6 ^ (num6 >> 8));
				e[i++] = (byte)num4;
				if (i < e.Length)
				{
					e[i++] = (byte)(num4 >> 8);
					if (i < e.Length)
					{
						e[i++] = (byte)(num4 >> 16);
						if (i < e.Length)
						{
							e[i] = (byte)(num4 >> 24);
						}
					}
				}
			}
			// Stores the advanced state so that later generator calls continue the same sequence.
			attr = num;
			_Template = num2;
			queue = num3;
			@event = num4;
		}

		/// <summary>
		/// Returns the full 32-bit output of one step.
		/// </summary>
		internal uint TestDispatcher()
		{
			uint num = attr ^ (attr << 11);
			attr = _Template;
			_Template = queue;
			queue = @event;
			return @event = (@event = (@event ^ (@event >> 19)) ^ (num ^ (num >> 8)));
		}

		/// <summary>
		/// Returns one step's output with the top bit cleared, so the result lies in 0 to
		/// int.MaxValue.
		/// </summary>
		internal int CompareDispatcher()
		{
			uint num = attr ^ (attr << 11);
			attr = _Template;
			_Template = queue;
			queue = @event;
			return (int)((@event = (@event ^ (@event >> 19)) ^ (num ^ (num >> 8))) & 0x7FFFFFFF);
		}

		/// <summary>
		/// Returns one random bit per call, true when the bit is 0. printer is a mask over the
		/// cached word m_Param. When the mask reaches 1, a new word is drawn and the mask restarts
		/// at the high bit, so one word yields 32 results.
		/// </summary>
		internal bool ManageDispatcher()
		{
			if (printer == 1)
			{
				uint num = attr ^ (attr << 11);
				attr = _Template;
				_Template = queue;
				queue = @event;
				m_Param = @event = (@event ^ (@event >> 19)) ^ (num ^ (num >> 8));
				printer = 2147483648u;
				return 0 == (m_Param & printer);
			}
			return 0 == (m_Param & (printer >>= 1));
		}

		private void InitializeState()
		{
		}

		/// <summary>
		/// Timer elapsed handler. File times count 100-nanosecond ticks, so 10000000 is one second.
		/// CalcDispatcher runs only when this call comes less than one second after the previous
		/// one recorded in m_Authentication.
		/// </summary>
		private static void GetDispatcher(object e, System.Timers.ElapsedEventArgs o)
		{
			if (Math.Abs(DateTime.Now.ToFileTimeUtc() - m_Authentication.ToFileTimeUtc()) < 10000000)
			{
				CalcDispatcher(ViewDispatcher(), 1);
			}
			m_Authentication = DateTime.Now;
		}

		/// <summary>
		/// Returns true when r bytes starting at e[p] equal r bytes starting at o[q]. It returns
		/// false if either range runs past its array, and true when r is 0.
		/// </summary>
		private static bool FillDispatcher(byte[] e, byte[] o, int p, int q, int r)
		{
			if (p + r > e.Length || q + r > o.Length)
			{
				return false;
			}
			for (int i = 0; i < r; i++)
			{
				if (e[p + i] != o[q + i])
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Failure handling for an unavailable server. The message and window steps run only when
		/// m_ProcessDispatcher is set, and ReflectSerializer always runs.
		/// </summary>
		private static void RestartDispatcher(RefDispatcher e)
		{
			if (e.m_ProcessDispatcher)
			{
				string identifierDispatcher = e.identifierDispatcher;
				if (e.fieldDispatcher)
				{
					if (_Configuration)
					{
						// Starts a 30-second periodic timer with initial delay bridge, only when
						// _Configuration is set.
						ProductRecordRecord.parameterGetter = new Timer(new ProductRecordRecord().PushGetter, null, bridge, 30000);
					}
					try
					{
						CustomizeDispatcher(Process.GetCurrentProcess().MainWindowHandle, false);
					}
					catch
					{
					}
				}
				ShowMessage(identifierDispatcher);
			}
			InterceptorPrototypeAnnotation.ReflectSerializer();
			if (e.fieldDispatcher)
			{
				try
				{
					CalcDispatcher(ViewDispatcher(), 1);
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Same sequence as RestartDispatcher, but used for a server rejection. It is gated by
		/// m_RequestDispatcher and shows the _ConfigDispatcher text.
		/// </summary>
		private static void InitDispatcher(RefDispatcher e)
		{
			if (e.m_RequestDispatcher)
			{
				string _ConfigDispatcher = e._ConfigDispatcher;
				if (e.fieldDispatcher)
				{
					if (_Configuration)
					{
						ProductRecordRecord.parameterGetter = new Timer(new ProductRecordRecord().PushGetter, null, bridge, 30000);
					}
					try
					{
						CustomizeDispatcher(Process.GetCurrentProcess().MainWindowHandle, false);
					}
					catch
					{
					}
				}
				ShowMessage(_ConfigDispatcher);
			}
			InterceptorPrototypeAnnotation.ReflectSerializer();
			if (e.fieldDispatcher)
			{
				try
				{
					CalcDispatcher(ViewDispatcher(), 1);
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Activates through InstanceDispatcher. e and o are the decryption key and IV, p is the
		/// payload, q supplies the address, and r validates the reply and drives failure handling.
		/// When t is set, the status in s is reported without running the failure handlers. It
		/// returns true only after a verified reply has installed a new ImporterDispatcher.
		/// </summary>
		internal static bool MoveDispatcher(byte[] e, byte[] o, byte[] p, RefDispatcher q, RefDispatcher r, ref OpenWebOptions s, bool t)
		{
			try
			{
				RandomNumberGenerator random = RandomNumberGenerator.Create();
				byte[] array = new byte[8];
				random.GetBytes(array);
				ulong num = BitConverter.ToUInt64(array, 0);
				// The identifier defaults to the ChangeDispatcher string. It is replaced by the
				// PostDispatcher string when that is non-empty and differs from one fixed message.
				byte[] bytes = Encoding.Unicode.GetBytes(ChangeDispatcher(true, true, true, true, true, true, true));
				string text = PostDispatcher();
				if (text != null && text.Length > 0 && text != SchemaParamsStatus.FlushMessage(2956))
				{
					bytes = Encoding.Unicode.GetBytes(text);
				}
				byte[] bytes2 = BitConverter.GetBytes(p.Length);
				// Request layout: byte 0 is 0, bytes 1 to 8 hold the nonce, byte 9 holds the
				// identifier byte count, bytes 10 to 13 hold the payload length, then come the
				// identifier and the payload. A 29-character identifier (58 UTF-16 bytes) and a
				// 100-byte payload give 14 + 58 + 100 = 172 bytes. An identifier longer than 255
				// bytes makes Convert.ToByte throw, which ends in ServerUnavailable.
				byte[] sourceArray = new byte[14 + bytes.Length + p.Length];
				sourceArray[0] = 0;
				Array.Copy(array, 0, sourceArray, 1, 8);
				sourceArray[9] = Convert.ToByte(bytes.Length);
				Array.Copy(bytes2, 0, sourceArray, 10, 4);
				Array.Copy(bytes, 0, sourceArray, 14, bytes.Length);
				Array.Copy(p, 0, sourceArray, 14 + bytes.Length, p.Length);
				byte[] array2 = null;
				string accountDispatcher = q._AccountDispatcher;
				// When the address holds the separator after its first character, it is split on
				// ';' and each address is tried in order until one returns a non-empty reply.
				// accountDispatcher records the address that answered. The last exception is
				// rethrown only when no address replied.
				if (q._AccountDispatcher.IndexOf(SchemaParamsStatus.FlushMessage(3010)) > 0)
				{
					Exception e2 = null;
					string[] array3 = q._AccountDispatcher.Split(';');
					foreach (string text2 in array3)
					{
						try
						{
							string text3 = text2.Trim();
							InstanceDispatcher instanceDispatcher = new InstanceDispatcher(text3);
							array2 = instanceDispatcher.AssetGetter(sourceArray);
							if (array2 != null && array2.Length != 0)
							{
								accountDispatcher = text3;
								break;
							}
						}
						catch (Exception ex)
						{
							e2 = ex;
						}
					}
					if ((array2 == null || array2.Length == 0) && e2 != null)
					{
						throw e2;
					}
				}
				else
				{
					InstanceDispatcher instanceDispatcher = new InstanceDispatcher(q._AccountDispatcher);
					array2 = instanceDispatcher.AssetGetter(sourceArray);
				}
				// A leading byte of 1 is a rejection. It is checked before the empty-reply case.
				if (array2 != null && array2.Length > 0 && array2[0] == 1)
				{
					s = OpenWebOptions.ServerRejected;
					if (!t)
					{
						InitDispatcher(r);
					}
					return false;
				}
				if (array2 == null || array2.Length == 0)
				{
					s = OpenWebOptions.ServerUnavailable;
					if (!t)
					{
						RestartDispatcher(r);
					}
					return false;
				}
				byte[] array4 = new byte[0];
				// Decrypts the reply in CBC mode. A bad key or bad padding throws during
				// FlushFinalBlock, and the outer catch turns that into ServerUnavailable.
				SymmetricAlgorithm symmetricAlgorithm = SchemaParamsStatus.NewMessage();
				symmetricAlgorithm.Mode = CipherMode.CBC;
				ICryptoTransform transform = symmetricAlgorithm.CreateDecryptor(e, o);
				MemoryStream memoryStream = new MemoryStream();
				CryptoStream cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write);
				cryptoStream.Write(array2, 0, array2.Length);
				cryptoStream.FlushFinalBlock();
				array4 = memoryStream.ToArray();
				memoryStream.Close();
				cryptoStream.Close();
				// Decrypted layout: an Int32 count N, N bytes that are skipped here, then the
				// body, whose length is total - 4 - N. The body holds a 0 byte, the echoed nonce
				// at 1 to 8, a Guid at 9 to 24, and ints at 25 and 29. A body shorter than 33
				// bytes throws and ends in ServerUnavailable.
				if (r.RestartGetter(array4))
				{
					MemoryStream input = new MemoryStream(array4);
					BinaryReader binaryReader = new BinaryReader(input);
					binaryReader.BaseStream.Position = 0L;
					byte[] buffer = binaryReader.ReadBytes(binaryReader.ReadInt32());
					byte[] bytes3 = binaryReader.ReadBytes((int)(binaryReader.BaseStream.Length - 4 - buffer.Length));
					binaryReader.Close();
					if (bytes3.Length != 0 && bytes3[0] == 0)
					{
						// A reply whose nonce does not match this request's nonce is treated as
						// unavailable, not rejected.
						if (FillDispatcher(array, bytes3, 0, 1, 8))
						{
							byte[] array5 = new byte[16];
							Array.Copy(bytes3, 9, array5, 0, 16);
							Guid guid = new Guid(array5);
							int local4 = BitConverter.ToInt32(bytes3, 25);
							int local5 = BitConverter.ToInt32(bytes3, 29);
							// Stops the previous session through PostGetter before the static
							// instance is replaced.
							if (ImporterDispatcher._PublisherDispatcher != null)
							{
								ImporterDispatcher._PublisherDispatcher.PostGetter();
							}
							ImporterDispatcher._PublisherDispatcher = new ImporterDispatcher(num, bytes, guid, local4, accountDispatcher, local5, r);
							// The second int is a period in seconds, so 60 gives a 60000 ms due
							// time and period.
							ImporterDispatcher._PublisherDispatcher.serviceDispatcher = new Timer(ImporterDispatcher._PublisherDispatcher.NewGetter, null, local5 * 1000, local5 * 1000);
							return true;
						}
						s = OpenWebOptions.ServerUnavailable;
						if (!t)
						{
							RestartDispatcher(r);
						}
						return false;
					}
					s = OpenWebOptions.ServerRejected;
					if (!t)
					{
						InitDispatcher(r);
					}
					return false;
				}
				s = OpenWebOptions.ServerUnavailable;
				if (!t)
				{
					RestartDispatcher(r);
				}
				return false;
			}
			catch (Exception)
			{
				s = OpenWebOptions.ServerUnavailable;
				if (!t)
				{
					RestartDispatcher(r);
				}
				return false;
			}
		}

		private static void FindDispatcher(object e, EventArgs o)
		{
			try
			{
				PoolVisitorFilter.AddGetter(true);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Activates over a net.tcp ILicenseService channel using security mode v and, when w is
		/// set, Windows credentials. The reply is not decrypted and is checked by
		/// RefDispatcher.MoveGetter instead. It uses the same status, t/s suppression and body
		/// layout as MoveDispatcher, and u stays "" unless activation succeeds.
		/// </summary>
		internal static bool ResolveDispatcher(byte[] e, byte[] o, RefDispatcher p, RefDispatcher q, ref OpenWebOptions r, bool s, bool t, out string u, SecurityMode v, NetworkCredential w)
		{
			u = "";
			try
			{
				// _Helper ensures the ProcessExit handler is attached only once, however many
				// activations run.
				if (!_Helper)
				{
					_Helper = true;
					AppDomain.CurrentDomain.ProcessExit += FindDispatcher;
				}
				RandomNumberGenerator random = RandomNumberGenerator.Create();
				byte[] array = new byte[8];
				random.GetBytes(array);
				ulong num = BitConverter.ToUInt64(array, 0);
				byte[] bytes = Encoding.Unicode.GetBytes(ChangeDispatcher(true, true, true, true, true, true, true));
				string text = PostDispatcher();
				if (text != null && text.Length > 0 && text != SchemaParamsStatus.FlushMessage(2956))
				{
					bytes = Encoding.Unicode.GetBytes(text);
				}
				byte[] bytes2 = Encoding.Unicode.GetBytes(Environment.MachineName);
				// Request layout: 0, the 8-byte nonce, the identifier length byte and identifier,
				// then the machine-name length byte and machine name. A 58-byte identifier and the
				// name "PC01" (8 bytes) give 11 + 58 + 8 = 77 bytes.
				byte[] array2 = new byte[11 + bytes.Length + bytes2.Length];
				array2[0] = 0;
				Array.Copy(array, 0, array2, 1, 8);
				array2[9] = Convert.ToByte(bytes.Length);
				Array.Copy(bytes, 0, array2, 10, bytes.Length);
				array2[10 + bytes.Length] = Convert.ToByte(bytes2.Length);
				Array.Copy(bytes2, 0, array2, 11 + bytes.Length, bytes2.Length);
				EndpointAddress to = new EndpointAddress(new Uri(p.m_FactoryDispatcher));
				NetTcpBinding netTcpBinding = new NetTcpBinding(v);
				netTcpBinding.MaxConnections = 4500;
				ChannelFactory<ILicenseService> channelFactory = new ChannelFactory<ILicenseService>(netTcpBinding, to);
				if (w != null)
				{
					channelFactory.Credentials.Windows.ClientCredential = w;
				}
				ILicenseService licenseService = channelFactory.CreateChannel();
				byte[] array3 = licenseService.RequestLicense(array2);
				if (array3 != null && array3.Length > 0 && array3[0] == 1)
				{
					r = OpenWebOptions.ServerRejected;
					if (!s)
					{
						InitDispatcher(q);
					}
					return false;
				}
				if (array3 == null || array3.Length == 0)
				{
					r = OpenWebOptions.ServerUnavailable;
					if (!s)
					{
						RestartDispatcher(q);
					}
					return false;
				}
				byte[] array4 = array3;
				if (RefDispatcher.MoveGetter(array4))
				{
					MemoryStream input = new MemoryStream(array4);
					BinaryReader binaryReader = new BinaryReader(input);
					binaryReader.BaseStream.Position = 0L;
					byte[] buffer = binaryReader.ReadBytes(binaryReader.ReadInt32());
					byte[] bytes3 = binaryReader.ReadBytes((int)(binaryReader.BaseStream.Length - 4 - buffer.Length));
					binaryReader.Close();
					if (bytes3.Length != 0 && bytes3[0] == 0)
					{
						if (FillDispatcher(array, bytes3, 0, 1, 8))
						{
							byte[] array5 = new byte[16];
							Array.Copy(bytes3, 9, array5, 0, 16);
							Guid guid = new Guid(array5);
							int local5 = BitConverter.ToInt32(bytes3, 25);
							int local6 = BitConverter.ToInt32(bytes3, 29);
							// When t is set, PoolVisitorFilter.CalculateGetter runs before the new
							// instance is created.
							if (t)
							{
								PoolVisitorFilter.CalculateGetter();
							}
							PoolVisitorFilter poolVisitorFilter = new PoolVisitorFilter(num, bytes, guid, local5, p.m_FactoryDispatcher, local6, q, licenseService, channelFactory);
							// The new instance keeps the channel, factory, address, a binding with
							// the same settings and the credential. It is registered under its
							// _AdapterGetter key, which is also returned through u.
							poolVisitorFilter.recordGetter = p.m_FactoryDispatcher;
							poolVisitorFilter._PropertyGetter = new NetTcpBinding(v);
							poolVisitorFilter._PropertyGetter.MaxConnections = 4500;
							poolVisitorFilter.m_ThreadGetter = w;
							PoolVisitorFilter.PatchGetter(poolVisitorFilter._AdapterGetter, poolVisitorFilter);
							poolVisitorFilter.m_ComparatorDispatcher = new Timer(poolVisitorFilter.DestroyGetter, null, local6 * 1000, local6 * 1000);
							u = poolVisitorFilter._AdapterGetter;
							return true;
						}
						r = OpenWebOptions.ServerUnavailable;
						if (!s)
						{
							RestartDispatcher(q);
						}
						return false;
					}
					r = OpenWebOptions.ServerRejected;
					if (!s)
					{
						InitDispatcher(q);
					}
					return false;
				}
				r = OpenWebOptions.ServerUnavailable;
				if (!s)
				{
					RestartDispatcher(q);
				}
				return false;
			}
			catch (Exception)
			{
				r = OpenWebOptions.ServerUnavailable;
				if (!s)
				{
					RestartDispatcher(q);
				}
				return false;
			}
		}

		/// <summary>
		/// BackgroundWorker handler that forces a full EnableDispatcher run.
		/// </summary>
		private static void WriteDispatcher(object e, DoWorkEventArgs o)
		{
			EnableDispatcher(true);
		}

		/// <summary>
		/// Loads or rebuilds the stored identity. A call with e false runs only while the error
		/// flag is unset, while e true always runs. Stored parts are used only on a non-forced call
		/// where the record has a non-empty iteratorDispatcher.
		/// </summary>
		internal static void EnableDispatcher(bool e)
		{
			if (error && !e)
			{
				return;
			}
			error = true;
			string text = "";
			bool flag = false;
			TagRecordRecord record = null;
			try
			{
				text = LoginDispatcher(false);
				AssetDispatcher(ref record, null, text);
				ReadDispatcher(ref record, null, text);
				if (!e && record != null && record.iteratorDispatcher != null && record.iteratorDispatcher.Length > 0)
				{
					// Three parts separated by backslashes are expected. Fewer parts, or invalid
					// base64, throw into the empty catch and leave flag false, so the identity is
					// recomputed.
					string[] array = record.iteratorDispatcher.Split(new char[1]
					{
						'\\'
					}, StringSplitOptions.RemoveEmptyEntries);
					m_Client = array[0].Trim();
					_Collection = array[1].Trim();
					_Test = array[2].Trim();
					_Container = Encoding.Unicode.GetString(Convert.FromBase64String(record.invocationDispatcher));
					flag = true;
				}
			}
			catch
			{
			}
			// This specific ValidateDispatcher result discards the stored identity and forces
			// recomputation.
			if (ValidateDispatcher() == 1718264361)
			{
				flag = false;
			}
			// Recomputes the three parts, and takes _Container from the first non-empty of
			// _Process, identifier and _Product. If all three are empty, _Container keeps its
			// current value. The record is then saved under the LoginDispatcher name.
			if (!flag)
			{
				m_Client = StopDispatcher(true, true, true, true, true, true, false);
				_Collection = RemoveDispatcher(true, true, true, true, true, true, false);
				_Test = ChangeDispatcher(true, true, true, true, true, true, false);
				if (_Process != null && _Process.Length > 0)
				{
					_Container = _Process;
				}
				else if (identifier != null && identifier.Length > 0)
				{
					_Container = identifier;
				}
				else if (_Product != null && _Product.Length > 0)
				{
					_Container = _Product;
				}
				if (record == null)
				{
					record = new TagRecordRecord();
				}
				record.iteratorDispatcher = m_Client + SchemaParamsStatus.FlushMessage(3016) + _Collection + SchemaParamsStatus.FlushMessage(3016) + _Test;
				record.invocationDispatcher = Convert.ToBase64String(Encoding.Unicode.GetBytes(_Container));
				DeleteDispatcher(ref record, Type.GetTypeFromHandle(CodePrototypeInstance.GetTypeHandle(33554454)), false, text);
			}
			// The mapping check and set happen under the m_Field lock, so the 500 ms timer and the
			// event subscription are created once even when calls run concurrently.
			bool lockTaken = false;
			try
			{
				Monitor.Enter(m_Field, ref lockTaken);
				if (!e && flag && !mapping)
				{
					mapping = true;
					InitializerDispatcher._TokenizerDispatcher = new Timer(InitializerDispatcher.ViewGetter, null, 500, 500);
					InterceptorPrototypeAnnotation.MoveSerializer += InvokeDispatcher;
				}
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(m_Field);
				}
			}
		}

		/// <summary>
		/// Removes itself from MoveSerializer on its first call. Once _Setter is set, later calls
		/// do nothing.
		/// </summary>
		private static void InvokeDispatcher()
		{
			if (!_Setter)
			{
				_Setter = true;
				try
				{
					InterceptorPrototypeAnnotation.MoveSerializer -= InvokeDispatcher;
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Compares six 4-character fields of the stored string m_StatusDispatcher, at offsets 0,
		/// 5, 10, 15, 20 and 25, with fresh values. This requires both strings to have at least 29
		/// characters. The flags t, p, q, r, s and u report which fields match. num counts
		/// mismatches only in fields whose enable flag is set, and the method returns true when num
		/// &lt;= e.
		/// </summary>
		internal static bool CountDispatcher(int e, RefDispatcher o, ref bool p, ref bool q, ref bool r, ref bool s, ref bool t, ref bool u)
		{
			p = false;
			q = false;
			r = false;
			s = false;
			t = false;
			u = false;
			string text = ChangeDispatcher(o.m_MapperDispatcher, o.taskDispatcher, o.testsDispatcher, o.m_ServerDispatcher, o.advisorDispatcher, o._ExpressionDispatcher, true);
			if (text.Length != 29)
			{
				return false;
			}
			int num = 0;
			if (o.advisorDispatcher && o.m_StatusDispatcher.Substring(0, 4) != text.Substring(0, 4))
			{
				num++;
			}
			if (o.m_StatusDispatcher.Substring(0, 4) == text.Substring(0, 4))
			{
				t = true;
			}
			if (o.m_MapperDispatcher && o.m_StatusDispatcher.Substring(5, 4) != text.Substring(5, 4))
			{
				num++;
			}
			if (o.m_StatusDispatcher.Substring(5, 4) == text.Substring(5, 4))
			{
				p = true;
			}
			// Fields 10 and 20 also count as matching when PublishDispatcher or ComputeGetter
			// accepts the stored value.
			if (o.taskDispatcher && o.m_StatusDispatcher.Substring(10, 4) != text.Substring(10, 4) && !PublishDispatcher(o.m_StatusDispatcher.Substring(10, 4)))
			{
				num++;
			}
			if (o.m_StatusDispatcher.Substring(10, 4) == text.Substring(10, 4))
			{
				q = true;
			}
			else if (PublishDispatcher(o.m_StatusDispatcher.Substring(10, 4)))
			{
				q = true;
			}
			if (o.testsDispatcher && o.m_StatusDispatcher.Substring(15, 4) != text.Substring(15, 4))
			{
				num++;
			}
			if (o.m_StatusDispatcher.Substring(15, 4) == text.Substring(15, 4))
			{
				r = true;
			}
			if (o.m_ServerDispatcher && o.m_StatusDispatcher.Substring(20, 4) != text.Substring(20, 4) && !ComputeGetter(o.m_StatusDispatcher.Substring(20, 4)))
			{
				num++;
			}
			if (o.m_StatusDispatcher.Substring(20, 4) == text.Substring(20, 4))
			{
				s = true;
			}
			else if (ComputeGetter(o.m_StatusDispatcher.Substring(20, 4)))
			{
				s = true;
			}
			if (o._ExpressionDispatcher && o.m_StatusDispatcher.Substring(25, 4) != text.Substring(25, 4))
			{
				num++;
			}
			if (o.m_StatusDispatcher.Substring(25, 4) == text.Substring(25, 4))
			{
				u = true;
			}
			// When the mismatches exceed the allowance m_TemplateDispatcher, num is recounted
			// against the RemoveDispatcher string, then the StopDispatcher string. The out flags
			// are not updated in these passes. With an allowance of 1 and 2 mismatches, 1 - 2 < 0
			// triggers the next pass.
			if (o.m_TemplateDispatcher - num < 0)
			{
				text = RemoveDispatcher(o.m_MapperDispatcher, o.taskDispatcher, o.testsDispatcher, o.m_ServerDispatcher, o.advisorDispatcher, o._ExpressionDispatcher, true);
				// If the alternative string is not 29 characters, num keeps its previous count.
				if (text.Length == 29)
				{
					num = 0;
					if (o.advisorDispatcher && o.m_StatusDispatcher.Substring(0, 4) != text.Substring(0, 4))
					{
						num++;
					}
					if (o.m_MapperDispatcher && o.m_StatusDispatcher.Substring(5, 4) != text.Substring(5, 4))
					{
						num++;
					}
					if (o.taskDispatcher && o.m_StatusDispatcher.Substring(10, 4) != text.Substring(10, 4))
					{
						num++;
					}
					if (o.testsDispatcher && o.m_StatusDispatcher.Substring(15, 4) != text.Substring(15, 4))
					{
						num++;
					}
					if (o.m_ServerDispatcher && o.m_StatusDispatcher.Substring(20, 4) != text.Substring(20, 4))
					{
						num++;
					}
					if (o._ExpressionDispatcher && o.m_StatusDispatcher.Substring(25, 4) != text.Substring(25, 4))
					{
						num++;
					}
				}
				if (o.m_TemplateDispatcher - num < 0)
				{
					text = StopDispatcher(o.m_MapperDispatcher, o.taskDispatcher, o.testsDispatcher, o.m_ServerDispatcher, o.advisorDispatcher, o._ExpressionDispatcher, true);
					if (text.Length == 29)
					{
						num = 0;
						if (o.advisorDispatcher && o.m_StatusDispatcher.Substring(0, 4) != text.Substring(0, 4))
						{
							num++;
						}
						if (o.m_MapperDispatcher && o.m_StatusDispatcher.Substring(5, 4) != text.Substring(5, 4))
						{
							num++;
						}
						if (o.taskDispatcher && o.m_StatusDispatcher.Substring(10, 4) != text.Substring(10, 4))
						{
							num++;
						}
						if (o.testsDispatcher && o.m_StatusDispatcher.Substring(15, 4) != text.Substring(15, 4))
						{
							num++;
						}
						if (o.m_ServerDispatcher && o.m_StatusDispatcher.Substring(20, 4) != text.Substring(20, 4))
						{
							num++;
						}
						if (o._ExpressionDispatcher && o.m_StatusDispatcher.Substring(25, 4) != text.Substring(25, 4))
						{
							num++;
						}
					}
					if (o.m_TemplateDispatcher - num < 0)
					{
						text = PostDispatcher();
						// A whole-string match with PostDispatcher, other than one fixed message,
						// clears all mismatches.
						if (o.m_StatusDispatcher == text && text != SchemaParamsStatus.FlushMessage(2956))
						{
							num = 0;
						}
					}
				}
			}
			if (e - num < 0)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Reads the registry record for the m_Tag name when p is set, then for the strategy name,
		/// keeping the newer one in e.
		/// </summary>
		internal static void ListDispatcher(ref TagRecordRecord e, string o, bool p)
		{
			if (p)
			{
				AssetDispatcher(ref e, o, m_Tag);
			}
			AssetDispatcher(ref e, o, strategy);
		}

		/// <summary>
		/// Opens an HKCU subkey read-only. With o null it tries the m_Method prefix, then the
		/// _Instance prefix; otherwise it uses o. The key's string value is parsed with merchant
		/// and _System. e takes the new record only when e is null or the new issuerDispatcher is
		/// strictly greater. Any error leaves e unchanged.
		/// </summary>
		internal static void AssetDispatcher(ref TagRecordRecord e, string o, string p)
		{
			try
			{
				string method = DefinitionModelWrapper.m_Method;
				string instance = DefinitionModelWrapper._Instance;
				string name = p + SchemaParamsStatus.FlushMessage(3016);
				RegistryKey currentUser = null;
				currentUser = Registry.CurrentUser;
				RegistryKey registryKey = null;
				if (o == null)
				{
					registryKey = currentUser.OpenSubKey(method + name, false);
					if (registryKey == null)
					{
						registryKey = currentUser.OpenSubKey(instance + name, false);
					}
				}
				else
				{
					registryKey = currentUser.OpenSubKey(o + name, false);
				}
				if (registryKey != null)
				{
					TagRecordRecord tagRecordRecord = new TagRecordRecord();
					tagRecordRecord.QueryGetter((string)registryKey.GetValue(SchemaParamsStatus.FlushMessage(1104)), merchant, _System);
					if (e == null)
					{
						e = tagRecordRecord;
					}
					if (tagRecordRecord.issuerDispatcher > e.issuerDispatcher)
					{
						e = tagRecordRecord;
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// File counterpart of ListDispatcher. It reads the strategy name first, then the m_Tag
		/// name when p is set.
		/// </summary>
		internal static void CreateDispatcher(ref TagRecordRecord e, string o, bool p)
		{
			ReadDispatcher(ref e, o, strategy);
			if (p)
			{
				ReadDispatcher(ref e, o, m_Tag);
			}
		}

		/// <summary>
		/// The path concatenates the CommonApplicationData folder, the prefix and p with no
		/// separator, so the prefix and name must carry their own. The file holds UTF-16 text in
		/// the same form as the registry value, and the same newer-record rule applies.
		/// </summary>
		internal static void ReadDispatcher(ref TagRecordRecord e, string o, string p)
		{
			try
			{
				string method = DefinitionModelWrapper._Customer;
				if (o != null)
				{
					method = o;
				}
				if (System.IO.File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + method + p))
				{
					TagRecordRecord tagRecordRecord = new TagRecordRecord();
					tagRecordRecord.QueryGetter(Encoding.Unicode.GetString(PrepareDispatcher(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + method + p)), merchant, _System);
					if (e == null)
					{
						e = tagRecordRecord;
					}
					if (tagRecordRecord.issuerDispatcher > e.issuerDispatcher)
					{
						e = tagRecordRecord;
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Writes the record to up to three places. The m_Tag registry key is written only when p
		/// is set. The registry key and file named by q, or by strategy when q is empty, are always
		/// written. Each write has its own try so a failure in one still lets the others run.
		/// </summary>
		internal static void DeleteDispatcher(ref TagRecordRecord e, Type o, bool p, string q)
		{
			string text = strategy;
			if (q != null && q.Length > 0)
			{
				text = q;
			}
			if (p)
			{
				try
				{
					string method = DefinitionModelWrapper.m_Method;
					string name = m_Tag + SchemaParamsStatus.FlushMessage(3016);
					RegistryKey currentUser = Registry.CurrentUser;
					// Creates the key when it is missing, then reopens it writable to set the
					// value.
					RegistryKey registryKey = currentUser.OpenSubKey(method + name, false);
					if (registryKey == null)
					{
						currentUser = Registry.CurrentUser;
						registryKey = currentUser.CreateSubKey(method + name);
					}
					currentUser = Registry.CurrentUser;
					registryKey = currentUser.OpenSubKey(method + name, true);
					if (registryKey != null)
					{
						string value = e.ManageGetter(merchant, _System);
						registryKey.SetValue(SchemaParamsStatus.FlushMessage(1104), value);
						registryKey.Close();
					}
				}
				catch
				{
				}
			}
			try
			{
				string method = DefinitionModelWrapper.m_Method;
				string name = text + SchemaParamsStatus.FlushMessage(3016);
				RegistryKey currentUser = Registry.CurrentUser;
				RegistryKey registryKey = currentUser.OpenSubKey(method + name, false);
				if (registryKey == null)
				{
					currentUser = Registry.CurrentUser;
					registryKey = currentUser.CreateSubKey(method + name);
				}
				currentUser = Registry.CurrentUser;
				registryKey = currentUser.OpenSubKey(method + name, true);
				if (registryKey != null)
				{
					string value = e.ManageGetter(merchant, _System);
					registryKey.SetValue(SchemaParamsStatus.FlushMessage(1104), value);
					registryKey.Close();
				}
			}
			catch
			{
			}
			try
			{
				// FileMode.Create overwrites any earlier file. The folder prefix here is always
				// _Customer, unlike ReadDispatcher, which can take another.
				FileStream fileStream = new FileStream(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + DefinitionModelWrapper._Customer + text, FileMode.Create, FileAccess.ReadWrite);
				byte[] bytes = Encoding.Unicode.GetBytes(e.ManageGetter(merchant, _System));
				fileStream.Write(bytes, 0, bytes.Length);
				fileStream.Close();
			}
			catch
			{
			}
		}
	}
}
