/*
 * Coordinates license loading, saving and notification. A shared ModelSingletonStrategy and
 * several static multicast events are held here, and all state changes run under the lock on
 * Account.m_Composer. Entry points pass license text, bytes or a file path to
 * Account.MapDispatcher, then call SetSerializer. SetSerializer runs a one-time reflection pass
 * and fires the worker event. Each event that can be fired before anyone subscribes has a
 * companion timer. The timer retries every 2000 ms until a subscriber exists, fires once and is
 * then stopped.
 */
namespace TalmeVio.Excel.Licensing.Annotations;

using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading;
using TalmeVio.Common;
using TalmeVio.Excel.Licensing.Instances;

using TalmeVio.Excel.Licensing.States;
using TalmeVio.Strategies;

static class InterceptorPrototypeAnnotation
{
    #region Methods

    /// <summary>
    /// Shared instance that DisableSerializer hands out. It is created when the class initializes
    /// and nothing in this file replaces it.
    /// </summary>
    static ModelSingletonStrategy m_VisitorModel = new ModelSingletonStrategy();
    /// <summary>
    /// DisableSerializer runs its MapDispatcher setup only while both this flag and regModel are
    /// false. Nothing in this file sets either flag.
    /// </summary>
    internal static bool itemModel = false;
    internal static bool regModel = false;
    /// <summary>
    /// Retry timer for m_WorkerModel. It exists only while a SetSerializer notification is waiting
    /// for a subscriber.
    /// </summary>
    static internal Timer m_ParamsModel = null;
    /// <summary>
    /// Retry timer for rulesModel, owned by ReflectSerializer and ConcatSerializer.
    /// </summary>
    static internal Timer m_StubModel = null;
    /// <summary>
    /// Retry timer for _PoolModel and parameterModel, owned by ComputeSerializer and
    /// SortSerializer.
    /// </summary>
    static internal Timer _RegistryModel = null;

    /// <summary>Licensing system proprietary method - not for general use.</summary>
	public static ModelSingletonStrategy DisableSerializer()
    {
        // This lock object is shared with every other entry point here and in the other licensing
        // classes. Monitor locks are reentrant, so the nested lock taken by SetSerializer on the
        // same thread does not deadlock.
        lock(Account.m_Composer)
        {
            // Setup runs only while both flags are false. Otherwise the call just returns the
            // shared instance, so callers can invoke this repeatedly to reach the same object.
            if (itemModel == false && regModel == false)
            {
                new Account().MapDispatcher(LicenseManager.CurrentContext, Type.GetTypeFromHandle(CodePrototypeInstance.GetTypeHandle(33554488)), null, true, false, false, false, "", "", null, false, false, false);
                SetSerializer();
            }

            return m_VisitorModel;
        }

    }

    /// <summary>
    /// Sends the connection ID to OrderSerializer subscribers first, then to RegisterSerializer
    /// subscribers. With no subscribers, the null-conditional calls do nothing, and this method
    /// takes no lock.
    /// </summary>
    internal static void ValidateSerializer(string e)
    {
        _IteratorModel?.Invoke(e);
        m_InvocationModel?.Invoke(e);
    }

    /// <summary>
    /// Fire-or-retry: if either event has a subscriber, any pending timer is stopped and both
    /// events fire now. Otherwise one repeating 2000 ms timer is started, and SortSerializer fires
    /// them later. The null check keeps a second call from creating a second timer.
    /// </summary>
    internal static void ComputeSerializer() 
    {
        lock(Account.m_Composer)
        {
            if (_PoolModel != null || parameterModel != null) 
            {
                if (_RegistryModel != null) 
                {
                    // Stopping the timer before dropping the reference keeps an already scheduled
                    // callback from starting another round.
                    _RegistryModel.Change(Timeout.Infinite, Timeout.Infinite);
                    _RegistryModel = null;
                }
                _PoolModel?.Invoke();
                parameterModel?.Invoke();
            }    
            else {
                if (_RegistryModel == null)  {
                    _RegistryModel = new Timer(SortSerializer, null, 2000, 2000);
                }
            }
        }
    }

    /// <summary>
    /// Timer callback; it runs on a thread-pool thread. Both events fire only when a subscriber
    /// exists and the timer is still set. Because the timer is nulled under the lock, overlapping
    /// callbacks fire the events at most once.
    /// </summary>
    internal static void SortSerializer(object e) 
    {
        lock(Account.m_Composer)
        {
            if (_PoolModel != null || parameterModel != null) 
            {
                if (_RegistryModel != null) 
                {
                    _RegistryModel.Change(Timeout.Infinite, Timeout.Infinite);
                    _RegistryModel = null;
                    _PoolModel?.Invoke();
                    parameterModel?.Invoke();
                }
            }    
        }
    }

    /// <summary>
    /// Process-wide latch for the one-time part of SetSerializer. It is set before the scan begins,
    /// so a scan that throws is not retried.
    /// </summary>
    internal static bool algoModel = false;

    /// <summary>Licensing system proprietary method - not for general use.</summary>
    internal static void SetSerializer() {

        // When CalculateMessage(104) is false, everything is skipped, including the worker
        // notification and its retry timer.
        if (SchemaParamsStatus.CalculateMessage(104) == false) {
            return;
        }

        if (algoModel == false) {
            algoModel = true;
            // MoveSerializer has no retry timer. Only handlers subscribed before this first run
            // are ever called.
            issuerModel?.Invoke();

            // name is compared with each attribute's type full name, and fName with that
            // attribute's Feature property.
            string name = SchemaParamsStatus.FlushMessage(12348);
            string fName = SchemaParamsStatus.FlushMessage(12428);

            try {
                // A type qualifies only if it carries a directly applied (non-inherited) attribute
                // matching both name and fName. Then each public method of that type carrying the
                // same attribute is invoked with a null target and no arguments, so those methods
                // must be static and parameterless.
                Type[] types = typeof(InterceptorPrototypeAnnotation).Assembly.GetTypes();
                for (int i=0; i<types.Length; i++) {
                    object[] attrs = types[i].GetCustomAttributes(false);
                    bool exc = false;
                    for (int j=0; j<attrs.Length; j++) {
                        if (attrs[j].GetType().FullName == name) {
                            if (((ObfuscationAttribute)attrs[j]).Feature == fName) {
                                exc = true;
                                break;
                            }
                        }
                    }
                    if (exc == true) {
                        var meths = types[i].GetMethods();
                        foreach (var meth in meths) {
                            attrs = meth.GetCustomAttributes(false);
                            for (int j=0; j<attrs.Length; j++) {
                                if (attrs[j].GetType().FullName == name) {
                                    if (((ObfuscationAttribute)attrs[j]).Feature == fName) {
                                        meth.Invoke(null, new object[0]);
                                    }
                                }
                            }

                        }
                    }
                }
            } catch {}
        }

        // Same fire-or-retry pattern as ComputeSerializer, applied to m_WorkerModel (the
        // GetSerializer event) with the m_ParamsModel timer.
        lock(Account.m_Composer) 
        {
            if (m_WorkerModel != null) {
                if (m_ParamsModel != null) {
                    m_ParamsModel.Change(Timeout.Infinite, Timeout.Infinite);
                    m_ParamsModel = null;
                }
                m_WorkerModel?.Invoke();
            }
            else {
                if (m_ParamsModel == null) {
                    m_ParamsModel = new Timer(CallSerializer, null, 2000, 2000);
                }
            }
        }
    }
    /// <summary>
    /// Retry callback for m_WorkerModel. It fires only if a subscriber now exists and the timer has
    /// not already been cleared by SetSerializer or an earlier callback.
    /// </summary>
    internal static void CallSerializer(object e) {
        lock(Account.m_Composer) 
        {
            if (m_WorkerModel != null && m_ParamsModel != null) {
                m_ParamsModel.Change(Timeout.Infinite, Timeout.Infinite);
                m_ParamsModel = null;                
                m_WorkerModel?.Invoke();
            }
        }
    }

    internal delegate void SingletonSingletonStrategy();
    /// <summary>
    /// Backing field for GetSerializer; null means no subscribers, which is what the fire-or-retry
    /// checks test.
    /// </summary>
    static SingletonSingletonStrategy m_WorkerModel = null;
    internal static event SingletonSingletonStrategy GetSerializer
    {
        // Lock-free subscribe: read the current delegate, build the combined one, and store it
        // only if the field still holds what was read. If another thread changed the field in
        // between, CompareExchange returns the new value and the loop retries with it. The event
        // accessors below all use this same loop.
        add
        {
            SingletonSingletonStrategy m_Sandbox;
            SingletonSingletonStrategy IrSandbox = m_WorkerModel;
            do
            {
                m_Sandbox = IrSandbox;
                // Delegate.Combine with a null first argument returns value itself, so the first
                // subscriber simply becomes the field.
                SingletonSingletonStrategy IrTmp = (SingletonSingletonStrategy)Delegate.Combine(m_Sandbox, value);
                IrSandbox = Interlocked.CompareExchange(ref m_WorkerModel, IrTmp, m_Sandbox);
            }
            while ((object)IrSandbox != m_Sandbox);
        }
        remove
        {
            SingletonSingletonStrategy m_Sandbox;
            SingletonSingletonStrategy IrSandbox = m_WorkerModel;
            do
            {
                m_Sandbox = IrSandbox;
                // Delegate.Remove drops the last matching occurrence. Removing the final
                // subscriber leaves null, so later notifications go back to retry mode.
                SingletonSingletonStrategy IrTmp = (SingletonSingletonStrategy)Delegate.Remove(m_Sandbox, value);
                IrSandbox = Interlocked.CompareExchange(ref m_WorkerModel, IrTmp, m_Sandbox);
            }
            while ((object)IrSandbox != m_Sandbox);
        }
    }

    /// <summary>Licensing system proprietary method - not for general use.</summary>
    public delegate void RecordPrototypeInstance ();
    static RecordPrototypeInstance _PoolModel = null;
    /// <summary>
    /// Public event backed by _PoolModel. ComputeSerializer and SortSerializer fire it together
    /// with MapSerializer.
    /// </summary>
    public static event RecordPrototypeInstance AssetSerializer
    {
        add
        {
            RecordPrototypeInstance m_Sandbox;
            RecordPrototypeInstance IrSandbox = _PoolModel;
            do
            {
                m_Sandbox = IrSandbox;
                RecordPrototypeInstance IrTmp = (RecordPrototypeInstance)Delegate.Combine(m_Sandbox, value);
                IrSandbox = Interlocked.CompareExchange(ref _PoolModel, IrTmp, m_Sandbox);
            }
            while ((object)IrSandbox != m_Sandbox);
        }
        remove
        {
            RecordPrototypeInstance m_Sandbox;
            RecordPrototypeInstance IrSandbox = _PoolModel;
            do
            {
                m_Sandbox = IrSandbox;
                RecordPrototypeInstance IrTmp = (RecordPrototypeInstance)Delegate.Remove(m_Sandbox, value);
                IrSandbox = Interlocked.CompareExchange(ref _PoolModel, IrTmp, m_Sandbox);
            }
            while ((object)IrSandbox != m_Sandbox);
        }
    }

    /// <summary>Licensing system proprietary method - not for general use.</summary>
    public delegate void RefModel();
    static RefModel parameterModel = null;
    /// <summary>
    /// Public event backed by parameterModel; it fires right after AssetSerializer on the same
    /// trigger.
    /// </summary>
    public static event RefModel MapSerializer
    {
        add
        {
            RefModel m_Sandbox;
            RefModel IrSandbox = parameterModel;
            do
            {
                m_Sandbox = IrSandbox;
                RefModel IrTmp = (RefModel)Delegate.Combine(m_Sandbox, value);
                IrSandbox = Interlocked.CompareExchange(ref parameterModel, IrTmp, m_Sandbox);
            }
            while ((object)IrSandbox != m_Sandbox);
        }
        remove
        {
            RefModel m_Sandbox;
            RefModel IrSandbox = parameterModel;
            do
            {
                m_Sandbox = IrSandbox;
                RefModel IrTmp = (RefModel)Delegate.Remove(m_Sandbox, value);
                IrSandbox = Interlocked.CompareExchange(ref parameterModel, IrTmp, m_Sandbox);
            }
            while ((object)IrSandbox != m_Sandbox);
        }
    }

    /// <summary>Licensing system proprietary method - not for general use.</summary>
    public delegate void ProducerDeSerializer(string connectionID);
    static ProducerDeSerializer _IteratorModel = null;
    /// <summary>
    /// Public event that receives the connection ID from ValidateSerializer, ahead of
    /// RegisterSerializer.
    /// </summary>
    public static event ProducerDeSerializer OrderSerializer
    {
        add
        {
            ProducerDeSerializer m_Sandbox;
            ProducerDeSerializer IrSandbox = _IteratorModel;
            do
            {
                m_Sandbox = IrSandbox;
                ProducerDeSerializer IrTmp = (ProducerDeSerializer)Delegate.Combine(m_Sandbox, value);
                IrSandbox = Interlocked.CompareExchange(ref _IteratorModel, IrTmp, m_Sandbox);
            }
            while ((object)IrSandbox != m_Sandbox);
        }
        remove
        {
            ProducerDeSerializer m_Sandbox;
            ProducerDeSerializer IrSandbox = _IteratorModel;
            do
            {
                m_Sandbox = IrSandbox;
                ProducerDeSerializer IrTmp = (ProducerDeSerializer)Delegate.Remove(m_Sandbox, value);
                IrSandbox = Interlocked.CompareExchange(ref _IteratorModel, IrTmp, m_Sandbox);
            }
            while ((object)IrSandbox != m_Sandbox);
        }
    }

    /// <summary>Licensing system proprietary method - not for general use.</summary>
    public delegate void ListAdapterException(string connectionID);
    static ListAdapterException m_InvocationModel = null;
    /// <summary>
    /// Public event that receives the connection ID from ValidateSerializer, after OrderSerializer.
    /// </summary>
    public static event ListAdapterException RegisterSerializer
    {
        add
        {
            ListAdapterException m_Sandbox;
            ListAdapterException IrSandbox = m_InvocationModel;
            do
            {
                m_Sandbox = IrSandbox;
                ListAdapterException IrTmp = (ListAdapterException)Delegate.Combine(m_Sandbox, value);
                IrSandbox = Interlocked.CompareExchange(ref m_InvocationModel, IrTmp, m_Sandbox);
            }
            while ((object)IrSandbox != m_Sandbox);
        }
        remove
        {
            ListAdapterException m_Sandbox;
            ListAdapterException IrSandbox = m_InvocationModel;
            do
            {
                m_Sandbox = IrSandbox;
                ListAdapterException IrTmp = (ListAdapterException)Delegate.Remove(m_Sandbox, value);
                IrSandbox = Interlocked.CompareExchange(ref m_InvocationModel, IrTmp, m_Sandbox);
            }
            while ((object)IrSandbox != m_Sandbox);
        }
    }

    internal delegate void ThreadPrototypeInstance();
    static ThreadPrototypeInstance rulesModel = null;
    /// <summary>
    /// Internal event backed by rulesModel. ReflectSerializer and ConcatSerializer fire it.
    /// </summary>
    internal static event ThreadPrototypeInstance EnableSerializer
    {
        add
        {
            ThreadPrototypeInstance m_Sandbox;
            ThreadPrototypeInstance IrSandbox = rulesModel;
            do
            {
                m_Sandbox = IrSandbox;
                ThreadPrototypeInstance IrTmp = (ThreadPrototypeInstance)Delegate.Combine(m_Sandbox, value);
                IrSandbox = Interlocked.CompareExchange(ref rulesModel, IrTmp, m_Sandbox);
            }
            while ((object)IrSandbox != m_Sandbox);
        }
        remove
        {
            ThreadPrototypeInstance m_Sandbox;
            ThreadPrototypeInstance IrSandbox = rulesModel;
            do
            {
                m_Sandbox = IrSandbox;
                ThreadPrototypeInstance IrTmp = (ThreadPrototypeInstance)Delegate.Remove(m_Sandbox, value);
                IrSandbox = Interlocked.CompareExchange(ref rulesModel, IrTmp, m_Sandbox);
            }
            while ((object)IrSandbox != m_Sandbox);
        }
    }

    static SingletonSingletonStrategy issuerModel = null;
    /// <summary>
    /// Internal event backed by issuerModel. Only the one-time branch of SetSerializer fires it.
    /// </summary>
    internal static event SingletonSingletonStrategy MoveSerializer
    {
        add
        {
            SingletonSingletonStrategy m_Sandbox;
            SingletonSingletonStrategy IrSandbox = issuerModel;
            do
            {
                m_Sandbox = IrSandbox;
                SingletonSingletonStrategy IrTmp = (SingletonSingletonStrategy)Delegate.Combine(m_Sandbox, value);
                IrSandbox = Interlocked.CompareExchange(ref issuerModel, IrTmp, m_Sandbox);
            }
            while ((object)IrSandbox != m_Sandbox);
        }
        remove
        {
            SingletonSingletonStrategy m_Sandbox;
            SingletonSingletonStrategy IrSandbox = issuerModel;
            do
            {
                m_Sandbox = IrSandbox;
                SingletonSingletonStrategy IrTmp = (SingletonSingletonStrategy)Delegate.Remove(m_Sandbox, value);
                IrSandbox = Interlocked.CompareExchange(ref issuerModel, IrTmp, m_Sandbox);
            }
            while ((object)IrSandbox != m_Sandbox);
        }
    }
    /// <summary>
    /// Same fire-or-retry pattern as ComputeSerializer, for rulesModel with the m_StubModel timer.
    /// </summary>
    internal static void ReflectSerializer() {
        lock(Account.m_Composer)
        {
            if (rulesModel != null) {
                if (m_StubModel != null) {
                    m_StubModel.Change(Timeout.Infinite, Timeout.Infinite);
                    m_StubModel = null;
                }
                rulesModel?.Invoke();
            }
            else {
                if (m_StubModel == null) {
                    m_StubModel = new Timer(ConcatSerializer, null, 2000, 2000);
                }
            }
        }

    }
    /// <summary>
    /// Retry callback for rulesModel. Clearing m_StubModel under the lock means the event fires at
    /// most once per timer.
    /// </summary>
    internal static void ConcatSerializer(object e) 
    {
        lock(Account.m_Composer)
        {
            if (rulesModel != null && m_StubModel != null) {
                m_StubModel.Change(Timeout.Infinite, Timeout.Infinite);
                m_StubModel = null;
                rulesModel?.Invoke();
            }
        }
    }

    /// <summary>
    /// Converts the text through Account.PrepareDispatcher and keeps the text, so ConnectSerializer
    /// also writes the two-line text file.
    /// </summary>
    public static void SearchSerializer (string licenseText) {
        ConnectSerializer(Account.PrepareDispatcher(licenseText), licenseText);
    }

    /// <summary>
    /// Passing null text makes ConnectSerializer store only the binary data.
    /// </summary>
    public static void SelectSerializer (byte[] licenseData) {
        ConnectSerializer (licenseData, null);
    }

    /// <summary>
    /// Exits early when CalculateMessage(108) is false. The license bytes are stored as Base64 in
    /// the current LicenseManager context, and failures there are ignored.
    /// </summary>
    public static void ConnectSerializer(byte[] licenseData, string licenseText) {

        if (SchemaParamsStatus.CalculateMessage(108) == false) {
            return;
        }

        try {
            var t = LicenseManager.CurrentContext;
            if (t != null) {
                t.SetSavedLicenseKey(Type.GetTypeFromHandle(CodePrototypeInstance.GetTypeHandle(33554447)), Convert.ToBase64String(licenseData));
            }
        }
        catch {}

        // The key derived here selects every path used below.
        string licenseKey = Account.ConcatDispatcher(SchemaParamsStatus.FlushMessage(3412));

        try {
            // First the binary data goes to the SetDispatcher path. If text is given, a two-line
            // file follows: the text, then Base64 of RemoveMessage applied to the data.
            string path = Account.SetDispatcher (licenseKey);
            Account.AwakeDispatcher (path, licenseData);
            if (licenseText != null) {
                string path1 = Account.CallDispatcher(licenseKey);
                File.WriteAllLines(path1, new string[] {licenseText, Convert.ToBase64String (SchemaParamsStatus.RemoveMessage(licenseData))});
            }

        }
        catch (Exception)
        {
            // Fallback on any exception in the primary writes. The binary data goes to the
            // ReflectDispatcher path instead, and failure is swallowed. If only the text file
            // failed, the data ends up written in both places.
            try {
                string path = Account.ReflectDispatcher(licenseKey);
                Account.AwakeDispatcher (path, licenseData);
            }
            catch {}
        }
    }

    /// <summary>
    /// Returns whatever Account._Status currently holds.
    /// </summary>
    public static byte[] PopSerializer() {
        return Account._Status;
    }

    /// <summary>
    /// A readable existing file goes down the byte path through QuerySerializer. Otherwise the path
    /// string itself is passed to MapDispatcher with null data. File.Exists is also false for null
    /// or empty paths and for inaccessible files.
    /// </summary>
    public static void RateSerializer(string path)
    {
        if (File.Exists(path))
        {
            byte[] licenseData = File.ReadAllBytes(path);
            QuerySerializer(licenseData);
		}
        else {
            lock(Account.m_Composer) 
            {
				new Account().MapDispatcher (LicenseManager.CurrentContext, Type.GetTypeFromHandle(CodePrototypeInstance.GetTypeHandle(33554495)), null, true, true, false, false, "", path, null, false, false, false);
				SetSerializer();
            }
        }
    }

    /// <summary>
    /// Loads license bytes through MapDispatcher and then runs SetSerializer, all under one lock so
    /// no other licensing call interleaves.
    /// </summary>
    public static void QuerySerializer (byte[] licenseData) {

        lock(Account.m_Composer) 
        {
			new Account().MapDispatcher (LicenseManager.CurrentContext, Type.GetTypeFromHandle(CodePrototypeInstance.GetTypeHandle(33554495)), null, true, true, false, false, "", "", licenseData, false, false, false);
			SetSerializer();
        }
    }

    #endregion
}
