/*
 * Gives callers static and instance access to licensing state kept in Common.Account.
 * GetterSingletonStrategy has two static helpers that call Account directly. NewModel runs two
 * Account calls under the Account._Writer monitor. RemoveModel sends a flag set and a string to
 * Account.CountDispatcher and hands back six booleans. ModelSingletonStrategy copies one
 * Account.RefDispatcher snapshot into fields that it exposes through properties and get/set method
 * pairs, and it reads and writes a separate stored string under the Account.m_Composer lock.
 * RoleRecordRecord reaches a ModelSingletonStrategy through
 * InterceptorPrototypeAnnotation.DisableSerializer.
 */
using System;

namespace TalmeVio.Strategies
{
    /// <summary>
    /// Stateless wrapper whose methods forward to static members of Common.Account.
    /// </summary>
    class GetterSingletonStrategy
    {
        /// <summary>
        /// The flags are passed on in a different order from the parameter list. NewDispatcher
        /// receives (e, p, q, o, r, s), so the second argument o becomes its fourth argument, and p
        /// and q move up one place each.
        /// </summary>
        public static string NewModel(bool e, bool o, bool p, bool q, bool r, bool s)
        {
            // Monitor.Enter(object, ref bool) sets sLocked only once the lock is actually held, so
            // the finally block releases only a lock this call acquired.
            bool sLocked = false;
            string result;
            try
            {
                System.Threading.Monitor.Enter(Common.Account._Writer, ref sLocked);
                // EnableDispatcher(false) and NewDispatcher both run while _Writer is held, so no
                // other holder of _Writer can run between them.
                Common.Account.EnableDispatcher(false);
                result = Common.Account.NewDispatcher(e, p, q, o, r, s);
            }
            finally
            {
                // If Enter threw before taking the lock, sLocked is still false and Exit is
                // skipped, because Exit on an unowned monitor would throw
                // SynchronizationLockException.
                if (sLocked)
                {
                    System.Threading.Monitor.Exit(Common.Account._Writer);
                }
            }
            return result;

        }

        /// <summary>
        /// When CalculateMessage(100) is true, all six outputs are false and Account is never
        /// consulted. Otherwise each output is whatever CountDispatcher leaves in the matching ref
        /// local.
        /// </summary>
        public static void RemoveModel(string e, out bool o, out bool p, out bool q, out bool r, out bool s, out bool t)
        {
            if (TalmeVio.Excel.Licensing.States.SchemaParamsStatus.CalculateMessage(100))
            {
                o = false;
                p = false;
                q = false;
                r = false;
                s = false;
                t = false;
                return;
            }

            // All six request flags are switched on, and the caller's string travels in
            // m_StatusDispatcher.
            Common.Account.RefDispatcher refProps = new Common.Account.RefDispatcher();
            refProps.advisorDispatcher = true;
            refProps.m_MapperDispatcher = true;
            refProps.taskDispatcher = true;
            refProps.testsDispatcher = true;
            refProps.m_ServerDispatcher = true;
            refProps._ExpressionDispatcher = true;

            refProps.m_StatusDispatcher = e;

            // Every local starts false and is passed by ref, so any result that CountDispatcher
            // does not write comes back as false.
            bool advisor = false;
            bool client = false;
            bool task = false;
            bool tests = false;
            bool server = false;
            bool @event = false;


            Common.Account.CountDispatcher(0, refProps, ref advisor, ref client, ref task, ref tests, ref server, ref @event);

            // The outputs do not follow the ref-argument order. p takes tests, which is
            // CountDispatcher's fourth ref argument, and q and r take client and task, its second
            // and third.
            o = advisor;
            p = tests;
            q = client;
            r = task;
            s = server;
            t = @event;
        }
    }

}

namespace TalmeVio.Strategies
{
    /// <summary>
    /// Holds one set of license values. The byte[] constructor fills it from Account, and the
    /// parameterless one leaves defaults.
    /// </summary>
    class ModelSingletonStrategy
    {
        /// <summary>
        /// Defaults: ExpirationDate is the current local time, HardwareID is
        /// DefinitionModelWrapper._Publisher, and the name-value list is empty. LicenseServer and
        /// the string behind LoginModel both start as the same FlushMessage(12278) text.
        /// </summary>
        internal ModelSingletonStrategy() : base()
        {
            _InstanceGetter = DateTime.Now;
            _AttributeGetter = TalmeVio.Common.Account.DefinitionModelWrapper._Publisher;
            _ManagerGetter = new System.Collections.SortedList();
            m_DispatcherModel = TalmeVio.Excel.Licensing.States.SchemaParamsStatus.FlushMessage(12278);
            _ModelModel = TalmeVio.Excel.Licensing.States.SchemaParamsStatus.FlushMessage(12278);
        }

        /// <summary>
        /// Sets the same defaults as the parameterless constructor first, then overwrites them from
        /// the RefDispatcher produced for the byte array e.
        /// </summary>
        internal ModelSingletonStrategy(byte[] e) : base()
        {
            _InstanceGetter = DateTime.Now;
            _AttributeGetter = TalmeVio.Common.Account.DefinitionModelWrapper._Publisher;
            _ManagerGetter = new System.Collections.SortedList();
            m_DispatcherModel = TalmeVio.Excel.Licensing.States.SchemaParamsStatus.FlushMessage(12278);
            _ModelModel = TalmeVio.Excel.Licensing.States.SchemaParamsStatus.FlushMessage(12278);

            TalmeVio.Common.Account.RefDispatcher refProps = null;

            // A fresh Account is queried with the current LicenseManager context and the
            // CodePrototypeInstance type, and e is passed among its arguments. The `as` casts mean
            // that a result of any other type ends up as a null refProps.
            Common.Account.StatusGetter stat = (new Common.Account()).MapDispatcher(System.ComponentModel.LicenseManager.CurrentContext, typeof(TalmeVio.Excel.Licensing.Instances.CodePrototypeInstance), null,
                true,
                true,
                false,
                false,
                "",
                "", e, true, false, false) as Common.Account.StatusGetter;
            if (stat != null)
            {
                refProps = stat.queueGetter as Common.Account.RefDispatcher;
            }

            // Without a RefDispatcher there are no values to copy, so construction fails through
            // the ArgumentException in the else branch.
            if (refProps != null)
            {
                // Each field is copied from refProps except three counters. The values behind
                // RateSingleton, ConcatSingleton and InvokeSingleton are forced to 0 and not read
                // from refProps.
                CloneSingleton(refProps.collectionDispatcher);
                TestSingleton(refProps.m_SystemDispatcher);
                Executions = refProps.m_BroadcasterDispatcher;
                QuerySingleton(0);
                ExcludeSingleton(refProps._PrinterDispatcher);
                ExpirationDate = refProps._MerchantDispatcher;
                SortSingleton(refProps.m_EventDispatcher);
                ExpirationDays = refProps.paramDispatcher;
                SearchSingleton(0);
                FindSingleton(refProps.authenticationDispatcher);
                GlobalTime = refProps.m_StateDispatcher;
                CountSingleton(0);
                DeleteSingleton(refProps.m_HelperDispatcher);
                Instances = refProps.m_ClientDispatcher;
                GetSingleton(refProps._ListenerDispatcher);
                Runtime = refProps._ParserDispatcher;

                // Clears the list before copying, so only the entries from _MethodDispatcher
                // remain. Keys and values are stored as their ToString() text, and SortedList
                // keeps them ordered by key.
                NewSingleton().Clear();
                System.Collections.IDictionaryEnumerator refPropsEnum = refProps._MethodDispatcher.GetEnumerator();
                while (refPropsEnum.MoveNext())
                {
                    NewSingleton().Add(refPropsEnum.Key.ToString(), refPropsEnum.Value.ToString());
                }

                InsertModel(refProps._MockDispatcher);
                LicenseServer = refProps.writerDispatcher;
                FloatingLicense = refProps.m_AnnotationDispatcher;
                DefineModel(refProps._AccountDispatcher);
                HardwareID = refProps.m_StatusDispatcher;
                RegisterSingleton(refProps.predicateDispatcher);
                AwakeSingleton(refProps.m_MapperDispatcher);
                VerifySingleton(refProps.taskDispatcher);
                CollectSingleton(refProps.m_ServerDispatcher);
                FlushSingleton(refProps.testsDispatcher);
                ResetSingleton(refProps._ExpressionDispatcher);

                InsertSingleton(refProps.advisorDispatcher);
                LogoutSingleton(refProps.m_TemplateDispatcher);
                TrialRestricted = refProps._DatabaseDispatcher;
            }
            else
            {
                // Both the message and the parameter name of the exception come from
                // SchemaParamsStatus.FlushMessage.
                throw new ArgumentException(TalmeVio.Excel.Licensing.States.SchemaParamsStatus.FlushMessage(12296), TalmeVio.Excel.Licensing.States.SchemaParamsStatus.FlushMessage(12330));
            }
        }

        /// <summary>
        /// These fields back the properties and get/set method pairs below. Most accessors read or
        /// write one field directly, with no checks. recordModel and adapterModel are internal and
        /// only affect what LicenseStatus returns.
        /// </summary>
        private DateTime _InstanceGetter;
        private bool _CustomerGetter;
        private bool ruleGetter;
        private int m_InterceptorGetter;
        private int m_ReaderGetter;
        private int m_SpecificationGetter;
        private int initializerGetter;
        private int _TokenizerGetter;
        private bool reponseGetter;
        private bool _UtilsGetter;
        private int _ImporterGetter;
        private bool m_PublisherGetter;
        private int serviceGetter;
        private int valGetter;
        private int _ClassGetter;
        private bool _ConnectionGetter;
        private bool m_TokenGetter;
        private bool m_WatcherGetter;
        private string _AttributeGetter;
        private System.Collections.SortedList _ManagerGetter;
        private TalmeVio.Excel.Licensing.Filters.OpenWebOptions producerGetter;
        private TalmeVio.Excel.Licensing.Filters.OpenWebOptions infoGetter;
        private TalmeVio.Excel.Licensing.Filters.OpenWebOptions m_ComparatorGetter;
        private Serialization.FirstWeekOfYear _ProcGetter;
        private bool messageModel;
        private string m_DispatcherModel;
        private bool m_GetterModel;
        private string _ModelModel;
        private bool _SingletonModel;
        private bool m_SerializerModel;
        private bool _StructModel;
        private bool m_PrototypeModel;
        private bool codeModel;
        private bool _PropertyModel;
        private bool threadModel;
        internal bool recordModel;
        internal TalmeVio.Excel.Licensing.Filters.OpenWebOptions adapterModel;

        /// <summary>
        /// Method forms of the FloatingLicense property. They read and write the same m_GetterModel
        /// field.
        /// </summary>
        public bool CalculateModel()
        {
            return FloatingLicense;
        }
        public void ChangeModel(bool e)
        {
            FloatingLicense = e;
        }
        public string LoginModel()
        {
            return _ModelModel;
        }
        public void DefineModel(string e)
        {
            _ModelModel = e;
        }

        /// <summary>
        /// The getter returns adapterModel only when recordModel is true and adapterModel is
        /// Forecast, Viewer, Designer or BudgetAdmin. Otherwise it returns producerGetter. The
        /// setter writes only producerGetter, so with recordModel true and adapterModel Viewer,
        /// setting Designer still reads back Viewer.
        /// </summary>
        public TalmeVio.Excel.Licensing.Filters.OpenWebOptions LicenseStatus
        {
            get
            {
                if ((this.recordModel && ((this.adapterModel == TalmeVio.Excel.Licensing.Filters.OpenWebOptions.Forecast) || (this.adapterModel == TalmeVio.Excel.Licensing.Filters.OpenWebOptions.Viewer) || (this.adapterModel == TalmeVio.Excel.Licensing.Filters.OpenWebOptions.Designer) || (this.adapterModel == TalmeVio.Excel.Licensing.Filters.OpenWebOptions.BudgetAdmin))))
                {
                    return this.adapterModel;
                }
                return this.producerGetter;
            }
            set
            {
                this.producerGetter = value;
            }
        }
        public TalmeVio.Excel.Licensing.Filters.OpenWebOptions AwakeModel()
        {
            return infoGetter;
        }
        public void VisitModel(TalmeVio.Excel.Licensing.Filters.OpenWebOptions e)
        {
            infoGetter = e;
        }
        public TalmeVio.Excel.Licensing.Filters.OpenWebOptions VerifyModel()
        {
            return m_ComparatorGetter;
        }
        public void DestroyModel(TalmeVio.Excel.Licensing.Filters.OpenWebOptions e)
        {
            m_ComparatorGetter = e;
        }
        public Serialization.FirstWeekOfYear LicenseLocation
        {
            get
            {
                return _ProcGetter;
            }

            set
            {
                _ProcGetter = value;
            }
        }
        public bool CancelModel()
        {
            return messageModel;
        }
        public void InsertModel(bool e)
        {
            messageModel = e;
        }
        /// <summary>
        /// Backed by m_GetterModel. The constructor fills it from refProps.m_AnnotationDispatcher.
        /// </summary>
        public bool FloatingLicense
        {
            get
            {
                return m_GetterModel;
            }

            set
            {
                m_GetterModel = value;
            }
        }
        /// <summary>
        /// Starts as the FlushMessage(12278) text and is replaced by refProps.writerDispatcher when
        /// built from bytes.
        /// </summary>
        public string LicenseServer
        {
            get
            {
                return m_DispatcherModel;
            }

            set
            {
                m_DispatcherModel = value;
            }
        }
        /// <summary>
        /// Backed by _InstanceGetter. Both constructors seed it with DateTime.Now before any copy
        /// from refProps.
        /// </summary>
        public DateTime ExpirationDate
        {
            get
            {
                return _InstanceGetter;
            }

            set
            {
                _InstanceGetter = value;
            }
        }
        public bool RevertModel()
        {
            return _CustomerGetter;
        }
        public void ExcludeSingleton(bool e)
        {
            _CustomerGetter = e;
        }
        public bool ComputeSingleton()
        {
            return ruleGetter;
        }
        public void SortSingleton(bool e)
        {
            ruleGetter = e;
        }
        public int ExpirationDays
        {
            get
            {
                return m_InterceptorGetter;
            }

            set
            {
                m_InterceptorGetter = value;
            }
        }
        public int ConcatSingleton()
        {
            return m_ReaderGetter;
        }
        public void SearchSingleton(int e)
        {
            m_ReaderGetter = e;
        }
        public int Executions
        {
            get
            {
                return m_SpecificationGetter;
            }

            set
            {
                m_SpecificationGetter = value;
            }
        }
        public int RateSingleton()
        {
            return _TokenizerGetter;
        }
        public void QuerySingleton(int e)
        {
            _TokenizerGetter = e;
        }
        public bool PrintSingleton()
        {
            return reponseGetter;
        }
        public void TestSingleton(bool e)
        {
            reponseGetter = e;
        }
        public bool ManageSingleton()
        {
            return _UtilsGetter;
        }
        public void GetSingleton(bool e)
        {
            _UtilsGetter = e;
        }
        public int Runtime
        {
            get
            {
                return _ImporterGetter;
            }

            set
            {
                _ImporterGetter = value;
            }
        }
        public bool MoveSingleton()
        {
            return m_PublisherGetter;
        }
        public void FindSingleton(bool e)
        {
            m_PublisherGetter = e;
        }
        public int GlobalTime
        {
            get
            {
                return serviceGetter;
            }

            set
            {
                serviceGetter = value;
            }
        }
        public int InvokeSingleton()
        {
            return valGetter;
        }
        public void CountSingleton(int e)
        {
            valGetter = e;
        }
        public int Instances
        {
            get
            {
                return _ClassGetter;
            }

            set
            {
                _ClassGetter = value;
            }
        }
        public bool ReadSingleton()
        {
            return _ConnectionGetter;
        }
        public void DeleteSingleton(bool e)
        {
            _ConnectionGetter = e;
        }
        public bool InstantiateSingleton()
        {
            return m_TokenGetter;
        }
        public void CloneSingleton(bool e)
        {
            m_TokenGetter = e;
        }
        /// <summary>
        /// Under the m_Composer lock, a TagRecordRecord is looked up through ListDispatcher and
        /// then CreateDispatcher, and a new empty one is used if both leave w null. The method
        /// returns its _PoolDispatcher with FlushMessage(11662) text replaced by FlushMessage(6736)
        /// text. Any exception, including a null _PoolDispatcher, returns "".
        /// </summary>
        public string OrderSingleton()
        {
            try
            {
                lock (Common.Account.m_Composer)
                {
                    Common.Account.LoginDispatcher(true);
                    Common.Account.TagRecordRecord w = null;
                    Common.Account.ListDispatcher(ref w, null, true);
                    Common.Account.CreateDispatcher(ref w, null, true);
                    if (w == null) w = new Common.Account.TagRecordRecord();
                    return w._PoolDispatcher.Replace(TalmeVio.Excel.Licensing.States.SchemaParamsStatus.FlushMessage(11662), TalmeVio.Excel.Licensing.States.SchemaParamsStatus.FlushMessage(6736));
                }
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// The mirror of OrderSingleton. It stores e with FlushMessage(6736) text turned back into
        /// FlushMessage(11662) text, then passes the record and this type to DeleteDispatcher.
        /// Exceptions are swallowed, so a null e does nothing visible.
        /// </summary>
        public void RunSingleton(string e)
        {
            try
            {
                lock (Common.Account.m_Composer)
                {
                    Common.Account.LoginDispatcher(true);
                    Common.Account.TagRecordRecord w = null;
                    Common.Account.ListDispatcher(ref w, null, true);
                    Common.Account.CreateDispatcher(ref w, null, true);
                    if (w == null) w = new Common.Account.TagRecordRecord();
                    w._PoolDispatcher = e.Replace(TalmeVio.Excel.Licensing.States.SchemaParamsStatus.FlushMessage(6736), TalmeVio.Excel.Licensing.States.SchemaParamsStatus.FlushMessage(11662));

                    Common.Account.DeleteDispatcher(ref w, this.GetType(), true, null);
                }
            }
            catch
            {
            }
        }
        public bool ViewSingleton()
        {
            return m_WatcherGetter;
        }
        public void RegisterSingleton(bool e)
        {
            m_WatcherGetter = e;
        }
        /// <summary>
        /// Backed by _AttributeGetter. It starts as DefinitionModelWrapper._Publisher and is
        /// replaced by refProps.m_StatusDispatcher.
        /// </summary>
        public string HardwareID
        {
            get
            {
                return _AttributeGetter;
            }

            set
            {
                _AttributeGetter = value;
            }
        }
        /// <summary>
        /// Returns the field itself rather than a copy, so callers change this object's list, as
        /// the constructor does with Clear and Add.
        /// </summary>
        public System.Collections.SortedList NewSingleton()
        {
            return _ManagerGetter;
        }
        public void RemoveSingleton(System.Collections.SortedList e)
        {
            _ManagerGetter = e;
        }
        public bool ChangeSingleton()
        {
            return _SingletonModel;
        }
        public void FlushSingleton(bool e)
        {
            _SingletonModel = e;
        }
        public bool DefineSingleton()
        {
            return m_SerializerModel;
        }
        public void CollectSingleton(bool e)
        {
            m_SerializerModel = e;
        }
        public bool PrepareSingleton()
        {
            return _StructModel;
        }
        public void AwakeSingleton(bool e)
        {
            _StructModel = e;
        }
        public bool AddSingleton()
        {
            return m_PrototypeModel;
        }
        public void VerifySingleton(bool e)
        {
            m_PrototypeModel = e;
        }
        public bool IncludeSingleton()
        {
            return codeModel;
        }
        public void ResetSingleton(bool e)
        {
            codeModel = e;
        }
        public bool CancelSingleton()
        {
            return _PropertyModel;
        }
        public void InsertSingleton(bool e)
        {
            _PropertyModel = e;
        }
        /// <summary>
        /// Backed by threadModel. The byte[] constructor fills it from
        /// refProps._DatabaseDispatcher.
        /// </summary>
        public bool TrialRestricted
        {
            get
            {
                return threadModel;
            }

            set
            {
                threadModel = value;
            }
        }
        public int UpdateSingleton()
        {
            return initializerGetter;
        }
        public void LogoutSingleton(int e)
        {
            initializerGetter = e;
        }
    }

}

namespace TalmeVio.Excel.Licensing.Records
{
    /// <summary>
    /// Static entry point to the ModelSingletonStrategy that
    /// InterceptorPrototypeAnnotation.DisableSerializer returns.
    /// </summary>
    static class RoleRecordRecord
    {
        /// <summary>
        /// Calls DisableSerializer on every call and does not cache the result.
        /// </summary>
        public static Strategies.ModelSingletonStrategy ForgotSingleton()
        {
            return Annotations.InterceptorPrototypeAnnotation.DisableSerializer();
        }
        public static TalmeVio.Excel.Licensing.Filters.OpenWebOptions LicenseStatus
        {
            get
            {
                // Calls DisableSerializer again and reads that object's LicenseStatus. A null
                // result from DisableSerializer would make this property throw
                // NullReferenceException.
                return global::TalmeVio.Excel.Licensing.Annotations.InterceptorPrototypeAnnotation.DisableSerializer().LicenseStatus;
            }
        }
    }

}
