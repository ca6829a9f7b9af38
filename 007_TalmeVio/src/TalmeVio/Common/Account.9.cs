using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace TalmeVio.Common
{
    internal partial class Account : LicenseProvider
    {
        [GeneratedCode("wsdl", "2.0.50727.42")]
        internal delegate void ReaderDispatcher(Object sender, ServerStructStruct e);
        internal struct ParamsThreadLicense
        {
            public IntPtr m_ConfigurationGetter;
            public Account.BroadcasterGetterConsumer m_BridgeGetter;
            public Account.BroadcasterGetterConsumer _CallbackGetter;
            public int m_RepositoryGetter;
        }
    }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Interface | AttributeTargets.Parameter | AttributeTargets.Delegate, AllowMultiple = true, Inherited = false)]
    [ComVisible(true)]
    sealed class PageGetter : Attribute
    {
        private bool _DicGetter;
        private bool m_FacadeGetter;
        private bool _MethodGetter;
        private string m_BaseGetter;
        public PageGetter() : base()
        {
            _DicGetter = true;
            m_FacadeGetter = true;
            _MethodGetter = true;
            m_BaseGetter = "";
        }

        public bool MapModel()
        {
            return _DicGetter;
        }
        public void InstantiateModel(bool e)
        {
            _DicGetter = e;
        }
        public bool CustomizeModel()
        {
            return m_FacadeGetter;
        }
        public void OrderModel(bool e)
        {
            m_FacadeGetter = e;
        }
        public string CalcModel()
        {
            return m_BaseGetter;
        }
        public void ViewModel(string e)
        {
            m_BaseGetter = e;
        }
        public bool StopModel()
        {
            return _MethodGetter;
        }
        public void PostModel(bool e)
        {
            _MethodGetter = e;
        }
    }

}

namespace TalmeVio.Excel.Licensing.Instances
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
    sealed class PropertyPrototypeInstance : Attribute
    {
    }

}
