using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Numerics;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;

namespace TalmeVio.Common
{
	internal partial class Account
	{
		/// <summary>
		/// The licence validator. Its checks are not part of this build, so it grants no licence: the
		/// licence manager then refuses the licensed type.
		/// </summary>
		internal License MapDispatcher(LicenseContext context, Type type, object instance, bool allowExceptions, bool e, bool o, bool p,
			string q, string r, byte[] s, bool t, bool u, bool v)
		{
			return null;
		}

		/// <summary>After a licence message, ends the process once the delay has passed.</summary>
		internal class ProductRecordRecord
		{
			internal static Timer parameterGetter;

			internal void PushGetter(object state)
			{
				try { CalcDispatcher(ViewDispatcher(), 1); }
				catch { }
			}
		}

		internal partial class ImporterDispatcher
		{
			/// <summary>Timer tick: checks the session with the licence server.</summary>
			internal void NewGetter(object state)
			{
				CheckGetter();
			}
		}

		/// <summary>The first entry of the adapter list (GetAdaptersInfo): its hardware address.</summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		internal struct ManagerDeSerializer
		{
			public IntPtr Next;
			public int ComboIndex;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
			public string AdapterName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 132)]
			public string Description;
			public uint systemGetter;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
			public byte[] broadcasterGetter;
		}

		private partial class ExpressionGetter
		{
			private RefDispatcher globalGetter;
			private TagRecordRecord _TestsGetter;
			private Type m_WriterGetter;
			private byte[] _DecoratorGetter;
			private byte[] _ContextGetter;
			private bool m_ComposerGetter;
			private UsageLimit m_DatabaseGetter = new UsageLimit();
			private IDisposable _ProxyGetter;

			/// <summary>How often the usage limit was reached, and how often it may be.</summary>
			private class UsageLimit
			{
				internal int _ParamsGetter;
				internal int m_RegGetter;
			}
		}

		/// <summary>A native callback slot of <see cref="ParamsThreadLicense"/>.</summary>
		internal struct BroadcasterGetterConsumer
		{
		}

		internal partial class ConsumerParamsStatus
		{
			/// <summary>Comparison result (-1, 0, 1); <see cref="DynamicInstance"/> asks for a number of a given digit count.</summary>
			internal enum TypeSemantic
			{
				Less = -1,
				Equal = 0,
				Greater = 1,
				DynamicInstance = 2
			}

			/// <summary>Mask of the top bit of a 32-bit digit.</summary>
			private const uint expression = 0x80000000;

			/// <summary>The arithmetic of the unsigned long integer, on the framework's <see cref="BigInteger"/>.</summary>
			private static class DescriptorGetter
			{
				internal static BigInteger Big(ConsumerParamsStatus n)
				{
					var bytes = new byte[n._ValueGetter * 4 + 1];
					for (int i = 0; i < n._ValueGetter; i++)
						BitConverter.GetBytes(n.m_IdentifierGetter[i]).CopyTo(bytes, i * 4);
					return new BigInteger(bytes);
				}

				internal static ConsumerParamsStatus Number(BigInteger b)
				{
					if (b.Sign < 0) throw new ArithmeticException();
					var bytes = Enumerable.Reverse(b.ToByteArray()).SkipWhile(x => x == 0).ToArray();
					return bytes.Length == 0 ? new ConsumerParamsStatus(0u) : new ConsumerParamsStatus(bytes);
				}

				internal static TypeSemantic RestartModel(ConsumerParamsStatus l, ConsumerParamsStatus r) { return (TypeSemantic)Big(l).CompareTo(Big(r)); }
				internal static ConsumerParamsStatus CompareModel(ConsumerParamsStatus l, ConsumerParamsStatus r) { return Number(Big(l) + Big(r)); }
				internal static ConsumerParamsStatus ManageModel(ConsumerParamsStatus l, ConsumerParamsStatus r) { return Number(Big(l) - Big(r)); }
				internal static uint MoveModel(ConsumerParamsStatus n, uint d) { return (uint)(Big(n) % d); }
				internal static ConsumerParamsStatus FindModel(ConsumerParamsStatus n, uint d) { return Number(Big(n) / d); }
				internal static ConsumerParamsStatus CountModel(ConsumerParamsStatus n, uint m) { return Number(Big(n) * m); }
				internal static ConsumerParamsStatus EnableModel(ConsumerParamsStatus n, int bits) { return Number(Big(n) << bits); }
				internal static ConsumerParamsStatus InvokeModel(ConsumerParamsStatus n, int bits) { return Number(Big(n) >> bits); }

				/// <summary>Quotient and remainder.</summary>
				internal static ConsumerParamsStatus[] WriteModel(ConsumerParamsStatus l, ConsumerParamsStatus r)
				{
					var q = BigInteger.DivRem(Big(l), Big(r), out var rem);
					return new[] { Number(q), Number(rem) };
				}

				/// <summary>Multiplies the digits a[aStart..aStart+aLen) by b[bStart..bStart+bLen) into result from resultStart.</summary>
				internal static void ListModel(uint[] a, uint aStart, uint aLen, uint[] b, uint bStart, uint bLen, uint[] result, uint resultStart)
				{
					for (uint i = 0; i < aLen; i++)
					{
						ulong carry = 0;
						for (uint j = 0; j < bLen; j++)
						{
							ulong t = (ulong)a[aStart + i] * b[bStart + j] + result[resultStart + i + j] + carry;
							result[resultStart + i + j] = (uint)t;
							carry = t >> 32;
						}
						result[resultStart + i + bLen] = (uint)carry;
					}
				}

				/// <summary>The inverse of the number modulo n.</summary>
				internal static ConsumerParamsStatus CreateModel(ConsumerParamsStatus a, ConsumerParamsStatus n)
				{
					BigInteger m = Big(n), r0 = m, r1 = Big(a) % m, t0 = 0, t1 = 1;
					while (r1 != 0)
					{
						var q = r0 / r1;
						(r0, r1) = (r1, r0 - q * r1);
						(t0, t1) = (t1, t0 - q * t1);
					}
					if (r0 != 1) throw new ArithmeticException();
					return Number(t0 < 0 ? t0 + m : t0);
				}
			}

			private sealed partial class RulePrototypeAnnotation
			{
				/// <summary>b to the power exponent, modulo the number this reducer was made for.</summary>
				internal ConsumerParamsStatus PrintModel(ConsumerParamsStatus b, ConsumerParamsStatus exponent)
				{
					return DescriptorGetter.Number(BigInteger.ModPow(DescriptorGetter.Big(b), DescriptorGetter.Big(exponent), DescriptorGetter.Big(wrapperGetter)));
				}
			}
		}
	}

	/// <summary>The network licence server's contract (net.tcp).</summary>
	[ServiceContract]
	internal interface ILicenseService
	{
		[OperationContract]
		byte[] RequestLicense(byte[] request);
	}

	/// <summary>
	/// A session with a network licence server. It lapses when its interval has passed: the timer closes it.
	/// </summary>
	internal class PoolVisitorFilter
	{
		private static readonly Dictionary<string, PoolVisitorFilter> _sessions = new Dictionary<string, PoolVisitorFilter>();
		private readonly ILicenseService _service;
		private readonly ChannelFactory<ILicenseService> _factory;
		internal string recordGetter;
		internal NetTcpBinding _PropertyGetter;
		internal NetworkCredential m_ThreadGetter;
		internal string _AdapterGetter;
		internal Timer m_ComparatorDispatcher;

		internal PoolVisitorFilter(ulong nonce, byte[] fingerprint, Guid session, int count, string server, int interval, Account.RefDispatcher settings, ILicenseService service, ChannelFactory<ILicenseService> factory)
		{
			_AdapterGetter = session.ToString();
			recordGetter = server;
			_service = service;
			_factory = factory;
		}

		internal static void PatchGetter(string id, PoolVisitorFilter session)
		{
			lock (_sessions)
				_sessions[id] = session;
		}

		/// <summary>Closes every session.</summary>
		internal static void CalculateGetter()
		{
			lock (_sessions)
			{
				foreach (var session in _sessions.Values.ToList())
					session.DestroyGetter(null);
			}
		}

		internal static void AddGetter(bool closing)
		{
			CalculateGetter();
		}

		internal void DestroyGetter(object state)
		{
			m_ComparatorDispatcher?.Dispose();
			try { _factory?.Close(); }
			catch { _factory?.Abort(); }
			lock (_sessions)
				_sessions.Remove(_AdapterGetter);
		}
	}
}
