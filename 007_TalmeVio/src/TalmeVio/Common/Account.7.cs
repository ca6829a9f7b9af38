using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Web.Services;

using System.IO;
using TalmeVio.Excel.Licensing;
using TalmeVio.Excel.Licensing.States;
using TalmeVio.Excel.Licensing.Annotations;

namespace TalmeVio.Common
{
    internal partial class Account : LicenseProvider
    {
        internal partial class RefDispatcher
        {
            static Dictionary<String, Int32> m_CaseIndexDispatcher;

            internal Boolean FindGetter(Byte[] e)
            {
                try
                {
                    MemoryStream o = new MemoryStream(e);
                    BinaryReader p = new BinaryReader(o);
                    o.Position = 0;
                    Byte[] q = p.ReadBytes(p.ReadInt32());
                    Byte[] r = p.ReadBytes((Int32)(o.Length - 4 - q.Length));
                    p.Close();
                    String s = Encoding.Unicode.GetString(r, 0, r.Length);
                    m_SchemaDispatcher.Clear();
                    _MethodDispatcher.Clear();
                    String[] t = s.Split('|');
                    for (Int32 u = 0; u < t.Length / 2; u++)
                    {
                        if (t[u * 2] == null) continue;
                        if (m_CaseIndexDispatcher == null)
                        {
                            Dictionary<String, Int32> y = new Dictionary<String, Int32>(72);
                            y.Add(SchemaParamsStatus.FlushMessage(9354), 0);
                            y.Add(SchemaParamsStatus.FlushMessage(9398), 1);
                            y.Add(SchemaParamsStatus.FlushMessage(9432), 2);
                            y.Add(SchemaParamsStatus.FlushMessage(9474), 3);
                            y.Add(SchemaParamsStatus.FlushMessage(9502), 4);
                            y.Add(SchemaParamsStatus.FlushMessage(9522), 5);
                            y.Add(SchemaParamsStatus.FlushMessage(9544), 6);
                            y.Add(SchemaParamsStatus.FlushMessage(9566), 7);
                            y.Add(SchemaParamsStatus.FlushMessage(9592), 8);
                            y.Add(SchemaParamsStatus.FlushMessage(9620), 9);
                            y.Add(SchemaParamsStatus.FlushMessage(9630), 10);
                            y.Add(SchemaParamsStatus.FlushMessage(9640), 11);
                            y.Add(SchemaParamsStatus.FlushMessage(9652), 12);
                            y.Add(SchemaParamsStatus.FlushMessage(9660), 13);
                            y.Add(SchemaParamsStatus.FlushMessage(9684), 14);
                            y.Add(SchemaParamsStatus.FlushMessage(9710), 15);
                            y.Add(SchemaParamsStatus.FlushMessage(9736), 16);
                            y.Add(SchemaParamsStatus.FlushMessage(9746), 17);
                            y.Add(SchemaParamsStatus.FlushMessage(9768), 18);
                            y.Add(SchemaParamsStatus.FlushMessage(9796), 19);
                            y.Add(SchemaParamsStatus.FlushMessage(2534), 20);
                            y.Add(SchemaParamsStatus.FlushMessage(9816), 21);
                            y.Add(SchemaParamsStatus.FlushMessage(9850), 22);
                            y.Add(SchemaParamsStatus.FlushMessage(9884), 23);
                            y.Add(SchemaParamsStatus.FlushMessage(9908), 24);
                            y.Add(SchemaParamsStatus.FlushMessage(9952), 25);
                            y.Add(SchemaParamsStatus.FlushMessage(9984), 26);
                            y.Add(SchemaParamsStatus.FlushMessage(10022), 27);
                            y.Add(SchemaParamsStatus.FlushMessage(10054), 28);
                            y.Add(SchemaParamsStatus.FlushMessage(2468), 29);
                            y.Add(SchemaParamsStatus.FlushMessage(10098), 30);
                            y.Add(SchemaParamsStatus.FlushMessage(10142), 31);
                            y.Add(SchemaParamsStatus.FlushMessage(10166), 32);
                            y.Add(SchemaParamsStatus.FlushMessage(10202), 33);
                            y.Add(SchemaParamsStatus.FlushMessage(10220), 34);
                            y.Add(SchemaParamsStatus.FlushMessage(10250), 35);
                            y.Add(SchemaParamsStatus.FlushMessage(10274), 36);
                            y.Add(SchemaParamsStatus.FlushMessage(10310), 37);
                            y.Add(SchemaParamsStatus.FlushMessage(10332), 38);
                            y.Add(SchemaParamsStatus.FlushMessage(10366), 39);
                            y.Add(SchemaParamsStatus.FlushMessage(10382), 40);
                            y.Add(SchemaParamsStatus.FlushMessage(10430), 41);
                            y.Add(SchemaParamsStatus.FlushMessage(10484), 42);
                            y.Add(SchemaParamsStatus.FlushMessage(10510), 43);
                            y.Add(SchemaParamsStatus.FlushMessage(10544), 44);
                            y.Add(SchemaParamsStatus.FlushMessage(10592), 45);
                            y.Add(SchemaParamsStatus.FlushMessage(10618), 46);
                            y.Add(SchemaParamsStatus.FlushMessage(10644), 47);
                            y.Add(SchemaParamsStatus.FlushMessage(10682), 48);
                            y.Add(SchemaParamsStatus.FlushMessage(10728), 49);
                            y.Add(SchemaParamsStatus.FlushMessage(10764), 50);
                            y.Add(SchemaParamsStatus.FlushMessage(10794), 51);
                            y.Add(SchemaParamsStatus.FlushMessage(10818), 52);
                            y.Add(SchemaParamsStatus.FlushMessage(10858), 53);
                            y.Add(SchemaParamsStatus.FlushMessage(10898), 54);
                            y.Add(SchemaParamsStatus.FlushMessage(10942), 55);
                            y.Add(SchemaParamsStatus.FlushMessage(10974), 56);
                            y.Add(SchemaParamsStatus.FlushMessage(11012), 57);
                            y.Add(SchemaParamsStatus.FlushMessage(11050), 58);
                            y.Add(SchemaParamsStatus.FlushMessage(11100), 59);
                            y.Add(SchemaParamsStatus.FlushMessage(11158), 60);
                            y.Add(SchemaParamsStatus.FlushMessage(11206), 61);
                            y.Add(SchemaParamsStatus.FlushMessage(11248), 62);
                            y.Add(SchemaParamsStatus.FlushMessage(11284), 63);
                            y.Add(SchemaParamsStatus.FlushMessage(11336), 64);
                            y.Add(SchemaParamsStatus.FlushMessage(11392), 65);
                            y.Add(SchemaParamsStatus.FlushMessage(11444), 66);
                            y.Add(SchemaParamsStatus.FlushMessage(11488), 67);
                            y.Add(SchemaParamsStatus.FlushMessage(11518), 68);
                            y.Add(SchemaParamsStatus.FlushMessage(11562), 69);
                            y.Add(SchemaParamsStatus.FlushMessage(11606), 70);
                            y.Add(SchemaParamsStatus.FlushMessage(11632), 71);
                            m_CaseIndexDispatcher = y;
                        }
                        Int32 z;
                        if (!m_CaseIndexDispatcher.TryGetValue(t[u * 2], out z)) continue;
                        switch (z)
                        {
                            case 0:
                                { _MockDispatcher = ResolveGetter(t[u * 2 + 1]); continue; }
                            case 1:
                                { m_AnnotationDispatcher = ResolveGetter(t[u * 2 + 1]); continue; }
                            case 2:
                                { _AccountDispatcher = EnableGetter(t[u * 2 + 1]); continue; }
                            case 3:
                                { m_FactoryDispatcher = EnableGetter(t[u * 2 + 1]); continue; }
                            case 4:
                                { _ObjectDispatcher = ResolveGetter(t[u * 2 + 1]); continue; }
                            case 5:
                                { exceptionDispatcher = ResolveGetter(t[u * 2 + 1]); continue; }
                            case 6:
                                { consumerDispatcher = ResolveGetter(t[u * 2 + 1]); continue; }
                            case 7:
                                { m_DefinitionDispatcher = ResolveGetter(t[u * 2 + 1]); continue; }
                            case 8:
                                { predicateDispatcher = ResolveGetter(t[u * 2 + 1]); continue; }
                            case 9:
                                { m_ServerDispatcher = ResolveGetter(t[u * 2 + 1]); continue; }
                            case 10:
                                { m_MapperDispatcher = ResolveGetter(t[u * 2 + 1]); continue; }
                            case 11:
                                { advisorDispatcher = ResolveGetter(t[u * 2 + 1]); continue; }
                            case 12:
                                { _ExpressionDispatcher = ResolveGetter(t[u * 2 + 1]); continue; }
                            case 13:
                                { _ResolverDispatcher = ResolveGetter(t[u * 2 + 1]); continue; }
                            case 14:
                                { proxyDispatcher = ResolveGetter(t[u * 2 + 1]); continue; }
                            case 15:
                                { _GlobalDispatcher = EnableGetter(t[u * 2 + 1]); continue; }
                            case 16:
                                { taskDispatcher = ResolveGetter(t[u * 2 + 1]); continue; }
                            case 17:
                                { testsDispatcher = ResolveGetter(t[u * 2 + 1]); continue; }
                            case 18:
                                { _DatabaseDispatcher = ResolveGetter(t[u * 2 + 1]); continue; }
                            case 19:
                                { _ComposerDispatcher = ResolveGetter(t[u * 2 + 1]); continue; }
                            case 20:
                                { writerDispatcher = EnableGetter(t[u * 2 + 1]); continue; }
                            case 21:
                                { _DecoratorDispatcher = ResolveGetter(t[u * 2 + 1]); continue; }
                            case 22:
                                { contextDispatcher = WriteGetter(t[u * 2 + 1]); continue; }
                            case 23:
                                { m_StatusDispatcher = EnableGetter(t[u * 2 + 1]); continue; }
                            case 24:
                                { _AttrDispatcher = WriteGetter(t[u * 2 + 1]); continue; }
                            case 25:
                                { m_TemplateDispatcher = WriteGetter(t[u * 2 + 1]); continue; }
                            case 26:
                                { _QueueDispatcher = ResolveGetter(t[u * 2 + 1]); continue; }
                            case 27:
                                { m_EventDispatcher = ResolveGetter(t[u * 2 + 1]); continue; }
                            case 28:
                                { paramDispatcher = WriteGetter(t[u * 2 + 1]); continue; }
                            case 29:
                                { _PrinterDispatcher = ResolveGetter(t[u * 2 + 1]); continue; }
                            case 30:
                                { _MerchantDispatcher = InvokeGetter(t[u * 2 + 1]); continue; }
                            case 31:
                                { m_SystemDispatcher = ResolveGetter(t[u * 2 + 1]); continue; }
                            case 32:
                                { m_BroadcasterDispatcher = WriteGetter(t[u * 2 + 1]); continue; }
                            case 33:
                                { _ListenerDispatcher = ResolveGetter(t[u * 2 + 1]); continue; }
                            case 34:
                                { _ParserDispatcher = WriteGetter(t[u * 2 + 1]); continue; }
                            case 35:
                                { authenticationDispatcher = ResolveGetter(t[u * 2 + 1]); continue; }
                            case 36:
                                { m_StateDispatcher = WriteGetter(t[u * 2 + 1]); continue; }
                            case 37:
                                { m_HelperDispatcher = ResolveGetter(t[u * 2 + 1]); continue; }
                            case 38:
                                { m_ClientDispatcher = WriteGetter(t[u * 2 + 1]); continue; }
                            case 39:
                                { collectionDispatcher = ResolveGetter(t[u * 2 + 1]); continue; }
                            case 40:
                                { _ContainerDispatcher = ResolveGetter(t[u * 2 + 1]); continue; }
                            case 41:
                                { errorDispatcher = ResolveGetter(t[u * 2 + 1]); continue; }
                            case 42:
                                { m_MappingDispatcher = ResolveGetter(t[u * 2 + 1]); continue; }
                            case 43:
                                { fieldDispatcher = ResolveGetter(t[u * 2 + 1]); continue; }
                            case 44:
                                { setterDispatcher = ResolveGetter(t[u * 2 + 1]); continue; }
                            case 45:
                                { m_ConfigurationDispatcher = ResolveGetter(t[u * 2 + 1]); continue; }
                            case 46:
                                { _BridgeDispatcher = ResolveGetter(t[u * 2 + 1]); continue; }
                            case 47:
                                { _CallbackDispatcher = ResolveGetter(t[u * 2 + 1]); continue; }
                            case 48:
                                { _StrategyDispatcher = ResolveGetter(t[u * 2 + 1]); continue; }
                            case 49:
                                { _TagDispatcher = ResolveGetter(t[u * 2 + 1]); continue; }
                            case 50:
                                { _ProductDispatcher = ResolveGetter(t[u * 2 + 1]); continue; }
                            case 51:
                                { m_RoleDispatcher = ResolveGetter(t[u * 2 + 1]); continue; }
                            case 52:
                                { m_ProcessDispatcher = ResolveGetter(t[u * 2 + 1]); continue; }
                            case 53:
                                { m_RequestDispatcher = ResolveGetter(t[u * 2 + 1]); continue; }
                            case 54:
                                { filterDispatcher = ResolveGetter(t[u * 2 + 1]); continue; }
                            case 55:
                                { _RepositoryDispatcher = ResolveGetter(t[u * 2 + 1]); continue; }
                            case 56:
                                { _ObserverDispatcher = EnableGetter(t[u * 2 + 1]); continue; }
                            case 57:
                                { policyDispatcher = EnableGetter(t[u * 2 + 1]); continue; }
                            case 58:
                                { creatorDispatcher = EnableGetter(t[u * 2 + 1]); continue; }
                            case 59:
                                { exporterDispatcher = EnableGetter(t[u * 2 + 1]); continue; }
                            case 60:
                                { m_ProccesorDispatcher = EnableGetter(t[u * 2 + 1]); continue; }
                            case 61:
                                { indexerDispatcher = EnableGetter(t[u * 2 + 1]); continue; }
                            case 62:
                                { _ValueDispatcher = EnableGetter(t[u * 2 + 1]); continue; }
                            case 63:
                                { identifierDispatcher = EnableGetter(t[u * 2 + 1]); continue; }
                            case 64:
                                { wrapperDispatcher = EnableGetter(t[u * 2 + 1]); continue; }
                            case 65:
                                { _ConfigDispatcher = EnableGetter(t[u * 2 + 1]); continue; }
                            case 66:
                                { interpreterDispatcher = EnableGetter(t[u * 2 + 1]); continue; }
                            case 67:
                                { m_DescriptorDispatcher = ResolveGetter(t[u * 2 + 1]); continue; }
                            case 68:
                                { pageDispatcher = WriteGetter(t[u * 2 + 1]); continue; }
                            case 69:
                                { m_DicDispatcher = EnableGetter(t[u * 2 + 1]); continue; }
                            case 70:
                                { m_FacadeDispatcher = EnableGetter(t[u * 2 + 1]); continue; }
                            case 71:
                                break;
                            default:
                                {
                                    continue;
                                }
                        }
                        String v = EnableGetter(t[u * 2 + 1]);
                        String[] w = v.Split('|');
                        for (Int32 x = 0; x < w.Length / 2; x++)
                        {
                            _MethodDispatcher.Add(w[x * 2].Replace(SchemaParamsStatus.FlushMessage(11662), SchemaParamsStatus.FlushMessage(6736)), w[x * 2 + 1].Replace(SchemaParamsStatus.FlushMessage(11662), SchemaParamsStatus.FlushMessage(6736)));
                        }
                    }
                    if (m_EventDispatcher || _PrinterDispatcher || m_SystemDispatcher || _ListenerDispatcher || authenticationDispatcher || m_HelperDispatcher) collectionDispatcher = false;
                    if (_ObjectDispatcher) _AccountDispatcher = m_FactoryDispatcher;
                }
                catch
                {
                    return false;
                }
                return true;
            }

            internal Boolean ResolveGetter(String e)
            {
                if (e == SchemaParamsStatus.FlushMessage(1104)) return true; else return false;
            }

            internal Int32 WriteGetter(String e)
            {
                return Convert.ToInt32(e);
            }

            internal String EnableGetter(String e)
            {
                if (e.Length > 0)
                {
                    Byte[] o = Convert.FromBase64String(e);
                    return Encoding.Unicode.GetString(o, 0, o.Length).Trim();
                }
                return "";
            }

            internal DateTime InvokeGetter(String e)
            {
                String o = e.Substring(0, 4);
                String p = e.Substring(4, 2);
                String q = e.Substring(6, 2);
                String r = SchemaParamsStatus.FlushMessage(1098);
                String s = SchemaParamsStatus.FlushMessage(1104);
                if (e.Length > 8)
                {
                    r = e.Substring(8, 2);
                    s = e.Substring(10, 2);
                }
                Boolean t = e.EndsWith(SchemaParamsStatus.FlushMessage(6726));
                if (t) return new DateTime(Convert.ToInt32(o), Convert.ToInt32(p), Convert.ToInt32(q), Convert.ToInt32(r), Convert.ToInt32(s), 0, DateTimeKind.Utc).ToLocalTime();
                else return new DateTime(Convert.ToInt32(o), Convert.ToInt32(p), Convert.ToInt32(q), Convert.ToInt32(r), Convert.ToInt32(s), 0);
            }

            internal static Boolean CountGetter() { return true; }
            internal static Boolean ListGetter() { return false; }
        }

        internal class InstanceDispatcher
        {
            Object customerDispatcher;

            public InstanceDispatcher(String e)
            {
                customerDispatcher = new Account.ProccesorDispatcherPool(e);
            }

            public Byte[] AssetGetter(Byte[] e)
            {
                return ((Account.ProccesorDispatcherPool)customerDispatcher).Activate(e);
            }
        }

        [System.Web.Services.WebServiceBindingAttribute(Name = "ActivationServiceSoap", Namespace = "http://tempuri.org/")]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        [System.Diagnostics.DebuggerStepThroughAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
        internal class ProccesorDispatcherPool : System.Web.Services.Protocols.SoapHttpClientProtocol
        {
            private System.Threading.SendOrPostCallback ruleDispatcher;
            private ReaderDispatcher interceptorDispatcher;

            public ProccesorDispatcherPool(String e)
            {
                this.Url = e;
            }

            public event ReaderDispatcher CalcGetter
            {
                add
                {
                    ReaderDispatcher e = interceptorDispatcher;
                    ReaderDispatcher o;
                    do
                    {
                        o = e;
                        ReaderDispatcher p = (ReaderDispatcher)System.Delegate.Combine(o, value);
                        e = System.Threading.Interlocked.CompareExchange<ReaderDispatcher>(ref interceptorDispatcher, p, o);
                    }
                    while ((Object)e != (Object)o);
                }
                remove
                {
                    ReaderDispatcher e = interceptorDispatcher;
                    ReaderDispatcher o;
                    do
                    {
                        o = e;
                        ReaderDispatcher p = (ReaderDispatcher)System.Delegate.Remove(o, value);
                        e = System.Threading.Interlocked.CompareExchange<ReaderDispatcher>(ref interceptorDispatcher, p, o);
                    }
                    while ((Object)e != (Object)o);
                }
            }

            [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/Activate", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
            [return: System.Xml.Serialization.XmlElementAttribute(DataType = "base64Binary")]
            public Byte[] Activate([System.Xml.Serialization.XmlElementAttribute(DataType = "base64Binary")] Byte[] license)
            {
                return (Byte[])Invoke(SchemaParamsStatus.FlushMessage(11678), new object[] { license })[0];
            }

            public System.IAsyncResult CreateGetter(Byte[] e, System.AsyncCallback o, Object p)
            {
                return BeginInvoke(SchemaParamsStatus.FlushMessage(11678), new object[] { e }, o, p);
            }

            public Byte[] ReadGetter(System.IAsyncResult e)
            {
                Object[] o = EndInvoke(e);
                return ((Byte[])(o[0]));
            }

            public void DeleteGetter(Byte[] e)
            {
                this.MapGetter(e, null);
            }

            public void MapGetter(Byte[] e, Object o)
            {
                if ((this.ruleDispatcher == null))
                {
                    this.ruleDispatcher = new System.Threading.SendOrPostCallback(this.InstantiateGetter);
                }
                this.InvokeAsync(SchemaParamsStatus.FlushMessage(11678), new object[] { e }, this.ruleDispatcher, o);
            }

            private void InstantiateGetter(Object e)
            {
                if ((this.interceptorDispatcher != null))
                {
                    System.Web.Services.Protocols.InvokeCompletedEventArgs o = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(e));
                    this.interceptorDispatcher(this, new ServerStructStruct(o.Results, o.Error, o.Cancelled, o.UserState));
                }
            }

            public void CloneGetter(Object e)
            {
                base.CancelAsync(e);
            }
        }

        [System.Diagnostics.DebuggerStepThroughAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        internal class ServerStructStruct : System.ComponentModel.AsyncCompletedEventArgs
        {
            private Object[] m_SpecificationDispatcher;

            internal ServerStructStruct(Object[] e, System.Exception o, Boolean p, Object q) : base(o, p, q)
            {
                m_SpecificationDispatcher = e;
            }

            public Byte[] Result
            {
                get
                {
                    base.RaiseExceptionIfNecessary();
                    return ((Byte[])(m_SpecificationDispatcher[0]));
                }
            }
        }

        private class InitializerDispatcher
        {

            internal static System.Threading.Timer _TokenizerDispatcher;
            static Boolean _ReponseDispatcher = false;
            static Object m_UtilsDispatcher = new Object();

            internal static void ViewGetter(Object e)
            {
                Boolean o = false;
                try
                {
                    Monitor.Enter(m_UtilsDispatcher, ref o);
                    if (!_ReponseDispatcher && Account._Setter)
                    {
                        _ReponseDispatcher = true;
                        Account.EnableDispatcher(true);
                        RegisterGetter();
                    }
                }
                finally
                {
                    if (o) Monitor.Exit(m_UtilsDispatcher);
                }
            }

            public static void RegisterGetter()
            {
                if (_TokenizerDispatcher != null) _TokenizerDispatcher.Dispose();
                _TokenizerDispatcher = null;
            }
        }

        internal partial class ImporterDispatcher
        {
            internal static ImporterDispatcher _PublisherDispatcher;
            internal System.Threading.Timer serviceDispatcher;
            UInt64 valDispatcher;
            Byte[] _ClassDispatcher;
            Int32 m_ConnectionDispatcher;
            String m_TokenDispatcher;
            DateTime watcherDispatcher;
            Guid _AttributeDispatcher;
            Int32 _ManagerDispatcher;
            Account.RefDispatcher m_ProducerDispatcher;

            internal static void StopGetter(Account.RefDispatcher e)
            {
                if (e.filterDispatcher)
                {
                    String o = e.wrapperDispatcher;
                    if (e.fieldDispatcher)
                    {
                        if (Account._Configuration)
                        {
                            ProductRecordRecord.parameterGetter = new System.Threading.Timer(new ProductRecordRecord().PushGetter, null, Account.bridge, 30000);
                        }

                        try { Account.CustomizeDispatcher(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle, false); }
                        catch { }
                    }
                    Account.ShowMessage(o);
                }

                InterceptorPrototypeAnnotation.ReflectSerializer();
                if (e.fieldDispatcher)
                {
                    try { Account.CalcDispatcher(Account.ViewDispatcher(), 1); }
                    catch { }
                }
            }

            public ImporterDispatcher(UInt64 e, Byte[] o, Guid p, Int32 q, String r, Int32 s, Account.RefDispatcher t)
            {
                valDispatcher = e;
                _ClassDispatcher = o;
                _AttributeDispatcher = p;
                m_ConnectionDispatcher = q;
                m_TokenDispatcher = r;
                _ManagerDispatcher = s;
                m_ProducerDispatcher = t;
                watcherDispatcher = System.DateTime.Now;
            }

            public void PostGetter()
            {
                if (serviceDispatcher != null)
                {
                    try
                    {
                        serviceDispatcher.Change(-1, -1);
                        serviceDispatcher.Dispose();
                        serviceDispatcher = null;
                    }
                    catch { }
                }
                _PublisherDispatcher = null;
            }

            internal void CheckGetter()
            {
                try
                {
                    Byte[] e = BitConverter.GetBytes(valDispatcher);
                    RandomNumberGenerator o = RandomNumberGenerator.Create();
                    Byte[] p = new Byte[8];
                    o.GetBytes(p);

                    Byte[] q = new Byte[33 + _ClassDispatcher.Length];
                    q[0] = 2;
                    Array.Copy(e, 0, q, 1, 8);
                    Array.Copy(p, 0, q, 9, 8);
                    Array.Copy(_AttributeDispatcher.ToByteArray(), 0, q, 17, 16);
                    Array.Copy(_ClassDispatcher, 0, q, 33, _ClassDispatcher.Length);

                    Account.InstanceDispatcher r = new Account.InstanceDispatcher(m_TokenDispatcher);
                    Byte[] s = r.AssetGetter(q);
                    if (s != null && s.Length >= 8)
                    {
                        Byte[] t = new Byte[0];
                        SymmetricAlgorithm u = SchemaParamsStatus.NewMessage();
                        u.Mode = CipherMode.CBC;
                        ICryptoTransform v = u.CreateDecryptor(Account.merchant, Account._System);
                        MemoryStream w = new MemoryStream();
                        CryptoStream x = new CryptoStream(w, v, CryptoStreamMode.Write);
                        x.Write(s, 0, s.Length);
                        x.FlushFinalBlock();
                        t = w.ToArray();
                        w.Close();
                        x.Close();
                        if (t != null && t.Length == 8)
                        {
                            if (Account.FillDispatcher(t, p, 0, 0, 8))
                            {
                                watcherDispatcher = System.DateTime.Now;
                            }
                        }
                    }
                }
                catch { }
            }
        }
    }
}
