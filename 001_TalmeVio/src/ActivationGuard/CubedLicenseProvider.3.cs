/*
 * Keeps the application running only while its license checks keep passing, and ends the process
 * when they fail. LicenseHeartbeat sends a pulse through KeyedTransformer made of a type byte, the
 * client id, a random nonce, the session id and the payload. It decrypts the reply and refreshes
 * its last-contact time when the nonce comes back; once a timer tick finds the timeout exceeded,
 * it records a heartbeat failure and calls EnforceLicense. NetTcpLicenseSession does the same over
 * a WCF channel, keeps sessions in a shared static dictionary and reopens the channel after
 * errors. ExpiryWatcher counts runs against RetryCounters and shuts down at the limit, while
 * DelayedShutdown is a watchdog timer callback that forces the process to exit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
namespace ActivationGuard
{
    internal partial class CubedLicenseProvider : LicenseProvider
    {
        /// <summary>
        /// Class to run heart beat timer
        /// </summary>
        internal class LicenseHeartbeat
        {
            /// <summary>
            /// The current heartbeat; StopTimer sets it back to null even when no timer exists.
            /// </summary>
            internal static CubedLicenseProvider.LicenseHeartbeat Instance;
            /// <summary>
            /// Disabled and disposed by StopTimer; CheckHeartbeat has the TimerCallback signature
            /// used for its ticks.
            /// </summary>
            internal Timer HeartbeatTimer;
            UInt64 clientId; // id sent for pulse
            byte[] payload; // token
            /// <summary>
            /// Compared against the time since lastContact; with 300, the first tick more than five
            /// minutes after the last matched reply stops the application.
            /// </summary>
            int timeoutSeconds; // seconds allowed since the last successful pulse
            string serverAddress; // pulse url
            /// <summary>
            /// Set to the construction time, so the timeout window starts counting before any pulse
            /// has succeeded.
            /// </summary>
            DateTime lastContact; // last time a pulse was successful
            Guid sessionId;
            int retryLimit;
            CubedLicenseProvider.ClientSettings settings;

            /// <summary>
            /// Shuts the application down for a failed license. TransferMessage is shown only when
            /// IsAllowPrint is set. ExitApplication always runs, and a hard TerminateProcess
            /// follows only when IsAllowVirtualMachine is set.
            /// </summary>
            internal static void EnforceLicense(CubedLicenseProvider.ClientSettings settings)
            {
                if (settings.IsAllowPrint)
                {
                    string message = settings.TransferMessage;
                    if (settings.IsAllowVirtualMachine)
                    {
                        if (CubedLicenseProvider.watchdogEnabled)
                        {
                            // Arms a watchdog that calls DelayedShutdown.Shutdown after
                            // watchdogDelay milliseconds, so the process still ends if the message
                            // box or ExitApplication never returns; Shutdown disposes the timer on
                            // its first run, so the 30000 ms period does not repeat.
                            CubedLicenseProvider.DelayedShutdown.ShutdownTimer = new Timer(new TimerCallback(new CubedLicenseProvider.DelayedShutdown().Shutdown), null, CubedLicenseProvider.watchdogDelay, 30000);
                        }
                        try
                        {
                            // Blocks input to the main window while the message is up; exceptions
                            // are ignored, for example when the process has no window handle.
                            CubedLicenseProvider.EnableWindow(Process.GetCurrentProcess().MainWindowHandle, false);
                        }
                        catch
                        {
                        }
                    }
                    // Shown before exiting so the user sees why the application is closing.
                    CubedLicenseProvider.ShowMessage(message);
                }
                // Requests a normal exit whether or not a message was shown.
                LicenseEngine.AppEvents.ExitApplication();
                if (settings.IsAllowVirtualMachine)
                {
                    try
                    {
                        // Forces the process to end with exit code 1 in case the normal exit
                        // leaves it running; any exception is ignored.
                        CubedLicenseProvider.TerminateProcess(CubedLicenseProvider.GetCurrentProcess(), 1);
                    }
                    catch
                    {
                    }
                }
            }

            /// <summary>
            /// Stores the pulse parameters and starts the timeout window at the current time.
            /// </summary>
            public LicenseHeartbeat(UInt64 clientId, byte[] payload, Guid sessionId, int timeoutSeconds, string serverAddress, int retryLimit, ClientSettings settings)
            {
                this.clientId = clientId;
                this.payload = payload;
                this.sessionId = sessionId;
                this.timeoutSeconds = timeoutSeconds;
                this.serverAddress = serverAddress;
                this.retryLimit = retryLimit;
                this.settings = settings;
                lastContact = DateTime.Now;
            }

            /// <summary>
            /// Change(-1, -1) cancels pending ticks before the timer is disposed; exceptions are
            /// swallowed so a timer that is already disposed cannot stop the shutdown path.
            /// </summary>
            public void StopTimer()
            {
                if (HeartbeatTimer != null)
                {
                    try
                    {
                        HeartbeatTimer.Change(-1, -1);
                        HeartbeatTimer.Dispose();
                        HeartbeatTimer = null;
                    }
                    catch
                    {
                    }
                }
                Instance = null;
            }

            // in HTTP mode do pulse ping back
            internal void RenewLease()
            {
                // Sends a one-off pulse with type byte 2 and only refreshes lastContact on a
                // matched reply; unlike CheckHeartbeat it never checks the timeout. Any exception
                // is swallowed, so lastContact stays unchanged and the next timed check sees the
                // full elapsed time.
                try
                {
                    // create raw byte array with the following:
                    // Byte 0 = 2
                    // Bytes 1-8 = clientId
                    // Bytes 9-16 = random nonce
                    // Bytes 17-32 = sessionId
                    // Rest of bytes = payload
                    byte[] idBytes = BitConverter.GetBytes(clientId);
                    // A fresh random nonce for each request means a reply recorded from an earlier
                    // pulse cannot match this one.
                    RandomNumberGenerator random = RandomNumberGenerator.Create();
                    byte[] nonce = new byte[8];
                    random.GetBytes(nonce);
                    // The header is 1 + 8 + 8 + 16 = 33 bytes, so a 20-byte payload gives a
                    // 53-byte request; BitConverter writes clientId in the machine's byte order.
                    byte[] request = new byte[33 + payload.Length];
                    request[0] = 2;
                    Array.Copy(idBytes, 0, request, 1, 8);
                    Array.Copy(nonce, 0, request, 9, 8);
                    Array.Copy(sessionId.ToByteArray(), 0, request, 17, 16);
                    Array.Copy(payload, 0, request, 33, payload.Length);
                    KeyedTransformer client = new KeyedTransformer(serverAddress);
                    // A null reply or one shorter than 8 bytes is treated as no contact and leaves
                    // lastContact alone.
                    byte[] response = client.Activate2(request);
                    if (response != null)
                    {
                        if (response.Length >= 8)
                        {
                            // decrypt and check the nonce echoed in the response
                            byte[] decrypted = new byte[0];
                            // The reply is decrypted in CBC mode with the provider's shared
                            // responseKey and responseIv; a reply that cannot be decrypted throws
                            // and ends in the empty catch.
                            SymmetricAlgorithm cipher = StringTable.CryptoProvider.CreateCipher();
                            cipher.Mode = CipherMode.CBC;
                            ICryptoTransform decryptor = cipher.CreateDecryptor(CubedLicenseProvider.responseKey, CubedLicenseProvider.responseIv);
                            MemoryStream stream = new MemoryStream();
                            CryptoStream cryptoStream = new CryptoStream(stream, decryptor, CryptoStreamMode.Write);
                            cryptoStream.Write(response, 0, response.Length);
                            // FlushFinalBlock processes the last block before ToArray reads the
                            // plaintext; without it the final bytes would be missing.
                            cryptoStream.FlushFinalBlock();
                            decrypted = stream.ToArray();
                            stream.Close();
                            cryptoStream.Close();
                            if (decrypted != null)
                            {
                                // Only a plaintext of exactly 8 bytes that equals the nonce sent
                                // in this request counts as contact.
                                if (decrypted.Length == 8)
                                {
                                    if (CubedLicenseProvider.BytesMatch(decrypted, nonce, 0, 0, 8))
                                    {
                                        lastContact = DateTime.Now;
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// Timer callback that checks the timeout before pulsing, so a successful pulse in this
            /// tick only counts toward the next one. With a timeout of 120, a last contact 130
            /// seconds ago ends the application, while exactly 120 seconds still pulses.
            /// </summary>
            internal void CheckHeartbeat(object state)
            {
                if ((DateTime.Now - lastContact).TotalSeconds > timeoutSeconds)
                {
                    // A limited license keeps the failure only in its in-memory status; otherwise
                    // it is written back to the disk or assembly the license came from, so the
                    // failure still holds after a restart.
                    if (LicenseEngine.AppEvents.GetState().IsLimited)
                    {
                        LicenseEngine.AppEvents.GetState().Status = LicenseStatus.Licensed.HeartBeatFailure;
                    }
                    else
                    {
                        if (LicenseEngine.AppEvents.GetState().GetSource() == LicenseStorage.LicenseSource.HDD)
                        {
                            LicenseEngine.AppEvents.GetState().WriteStatusToDisk(LicenseStatus.Licensed.HeartBeatFailure);
                        }
                        if (LicenseEngine.AppEvents.GetState().GetSource() == LicenseStorage.LicenseSource.ExternalAssembly)
                        {
                            LicenseEngine.AppEvents.GetState().WriteStatusToAssembly(LicenseStatus.Licensed.HeartBeatFailure);
                        }
                    }
                    // The timer is stopped before enforcing so no further ticks run while the
                    // application shuts down; StopChecks halts the engine's other checks.
                    StopTimer();
                    LicenseEngine.AppEvents.StopChecks();
                    LicenseHeartbeat.EnforceLicense(settings);
                }
                else
                {
                    try
                    {
                        // create raw byte array with the following:
                        // Byte 0 = 1
                        // Bytes 1-8 = clientId
                        // Bytes 9-16 = random nonce
                        // Bytes 17-32 = sessionId
                        // Rest of bytes = payload
                        byte[] idBytes = BitConverter.GetBytes(clientId);
                        RandomNumberGenerator random = RandomNumberGenerator.Create();
                        byte[] nonce = new byte[8];
                        random.GetBytes(nonce);
                        byte[] request = new byte[33 + payload.Length];
                        // Type byte 1 marks a routine timed pulse, as opposed to the 2 sent by
                        // RenewLease.
                        request[0] = 1;
                        Array.Copy(idBytes, 0, request, 1, 8);
                        Array.Copy(nonce, 0, request, 9, 8);
                        Array.Copy(sessionId.ToByteArray(), 0, request, 17, 16);
                        Array.Copy(payload, 0, request, 33, payload.Length);
                        KeyedTransformer client = new KeyedTransformer(serverAddress);
                        byte[] response = client.Activate2(request);
                        if (response != null)
                        {
                            if (response.Length >= 8)
                            {
                                // decrypt and check the nonce echoed in the response
                                byte[] decrypted = new byte[0];
                                SymmetricAlgorithm cipher = StringTable.CryptoProvider.CreateCipher();
                                cipher.Mode = CipherMode.CBC;
                                ICryptoTransform decryptor = cipher.CreateDecryptor(CubedLicenseProvider.responseKey, CubedLicenseProvider.responseIv);
                                MemoryStream stream = new MemoryStream();
                                CryptoStream cryptoStream = new CryptoStream(stream, decryptor, CryptoStreamMode.Write);
                                cryptoStream.Write(response, 0, response.Length);
                                cryptoStream.FlushFinalBlock();
                                decrypted = stream.ToArray();
                                stream.Close();
                                cryptoStream.Close();
                                if (decrypted != null)
                                {
                                    if (decrypted.Length == 8)
                                    {
                                        if (CubedLicenseProvider.BytesMatch(decrypted, nonce, 0, 0, 8))
                                        {
                                            lastContact = DateTime.Now;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Class to manage heart beat sessions over net.tcp channels
        /// </summary>
        internal class NetTcpLicenseSession
        {
            /// <summary>
            /// Registry of active sessions by key, shared by all instances; the static members that
            /// iterate, look up or remove entries lock on this dictionary.
            /// </summary>
            static Dictionary<string, NetTcpLicenseSession> Sessions = new Dictionary<string, NetTcpLicenseSession>();
            internal Timer PollTimer;
            UInt64 clientId; // id sent for pulse
            byte[] payload; // token
            int timeoutSeconds; // seconds allowed since the last successful pulse
            string serverAddress; // pulse url
            DateTime lastContact; // last time a pulse was successful
            Guid sessionId;
            int retryLimit;
            /// <summary>
            /// A null channel means the next SendHeartbeat calls OpenChannel before sending.
            /// </summary>
            ILicenseExchange channel;
            CubedLicenseProvider.ClientSettings settings;
            /// <summary>
            /// Used by OpenChannel to create new channels; it is replaced when CreateChannel fails.
            /// </summary>
            ChannelFactory<ILicenseExchange> channelFactory;
            /// <summary>
            /// Binding, EndpointUrl and Credential are only read when OpenChannel has to rebuild
            /// the factory.
            /// </summary>
            internal NetTcpBinding Binding;
            internal NetworkCredential Credential;
            internal string EndpointUrl;
            /// <summary>
            /// A new GUID for each instance, passed to RemoveSession when this session times out.
            /// </summary>
            internal string SessionToken;
            /// <summary>
            /// True while OpenChannel runs; SendHeartbeat returns at once in that case so pulses do
            /// not overlap a reconnect.
            /// </summary>
            bool isConnecting;

            static void EnforceSettings(CubedLicenseProvider.ClientSettings settings)
            {
                CubedLicenseProvider.LicenseHeartbeat.EnforceLicense(settings);
            }

            /// <summary>
            /// Stops every session's timer but keeps the entries and their channels; CloseAll is
            /// the variant that closes channels and empties the registry.
            /// </summary>
            internal static void StopAll()
            {
                lock (Sessions)
                {
                    foreach (KeyValuePair<string, CubedLicenseProvider.NetTcpLicenseSession> entry in Sessions)
                    {
                        entry.Value.StopTimer();
                    }
                }
            }

            /// <summary>
            /// A key that is not registered is ignored.
            /// </summary>
            internal static void StopSession(string key)
            {
                lock (Sessions)
                {
                    if (Sessions.ContainsKey(key))
                    {
                        Sessions[key].StopTimer();
                    }
                }
            }

            internal static int GetSessionCount()
            {
                return Sessions.Count;
            }

            /// <summary>
            /// Closes each channel before clearing, so no entry is dropped while its connection is
            /// still open.
            /// </summary>
            internal static void CloseAll()
            {
                lock (Sessions)
                {
                    foreach (KeyValuePair<string, CubedLicenseProvider.NetTcpLicenseSession> entry in Sessions)
                    {
                        entry.Value.CloseChannel();
                    }
                    Sessions.Clear();
                }
            }

            /// <summary>
            /// Closes the channel and then removes the entry; an unknown key does nothing.
            /// </summary>
            internal static void CloseSession(string key)
            {
                lock (Sessions)
                {
                    if (Sessions.ContainsKey(key))
                    {
                        Sessions[key].CloseChannel();
                        Sessions.Remove(key);
                    }
                }
            }

            /// <summary>
            /// Drops all entries without stopping their timers or closing their channels.
            /// </summary>
            internal static void ClearSessions()
            {
                lock (Sessions)
                {
                    Sessions.Clear();
                }
            }

            /// <summary>
            /// Dictionary.Add throws ArgumentException if the key is already registered.
            /// </summary>
            internal static void RegisterSession(string key, CubedLicenseProvider.NetTcpLicenseSession session)
            {
                Sessions.Add(key, session);
            }

            /// <summary>
            /// Close is used for a healthy channel and Abort for a faulted one, because Close on a
            /// faulted channel throws. If Close fails, the catch aborts instead. The finally clears
            /// channel in every case, so the next SendHeartbeat reopens it.
            /// </summary>
            internal void CloseChannel()
            {
                IChannel openChannel = null;
                try
                {
                    if (channel != null)
                    {
                        openChannel = channel as IChannel;
                        if (openChannel.State != CommunicationState.Faulted)
                        {
                            ((ICommunicationObject)openChannel).Close();
                        }
                        else
                        {
                            openChannel.Abort();
                        }
                    }
                }
                catch
                {
                    if (openChannel != null)
                    {
                        openChannel.Abort();
                    }
                }
                finally
                {
                    channel = null;
                }
            }

            /// <summary>
            /// Tries the current factory first. If that fails, it replaces channelFactory with one
            /// built from Binding and EndpointUrl, plus Credential when set. Errors in that rebuild
            /// are swallowed, and isConnecting is reset on every path.
            /// </summary>
            internal void OpenChannel()
            {
                isConnecting = true;
                try
                {
                    channel = channelFactory.CreateChannel();
                }
                catch
                {
                    try
                    {
                        channelFactory = new ChannelFactory<ILicenseExchange>(Binding, new EndpointAddress(new Uri(EndpointUrl)));
                        if (Credential != null)
                        {
                            channelFactory.Credentials.Windows.ClientCredential = Credential;
                        }
                        channelFactory.CreateChannel();
                    }
                    catch
                    {
                    }
                }
                isConnecting = false;
            }

            /// <summary>
            /// Pulses every session while holding the lock, so a slow request delays other registry
            /// operations; state is passed through, and true selects type byte 2.
            /// </summary>
            internal static void NotifyAll(object state)
            {
                lock (Sessions)
                {
                    foreach (KeyValuePair<string, CubedLicenseProvider.NetTcpLicenseSession> entry in Sessions)
                    {
                        entry.Value.SendHeartbeat(state);
                    }
                }
            }

            /// <summary>
            /// Pulses only the session with this key, if it is registered.
            /// </summary>
            internal static void NotifySession(object state, string key)
            {
                lock (Sessions)
                {
                    if (Sessions.ContainsKey(key))
                    {
                        Sessions[key].SendHeartbeat(state);
                    }
                }
            }

            /// <summary>
            /// Each session gets its own SessionToken, and its timeout window starts at
            /// construction.
            /// </summary>
            public NetTcpLicenseSession(UInt64 clientId, byte[] payload, Guid sessionId, int timeoutSeconds, string serverAddress, int retryLimit, CubedLicenseProvider.ClientSettings settings, ILicenseExchange channel, ChannelFactory<ILicenseExchange> channelFactory)
            {
                SessionToken = Guid.NewGuid().ToString();
                this.clientId = clientId;
                this.payload = payload;
                this.sessionId = sessionId;
                this.timeoutSeconds = timeoutSeconds;
                this.serverAddress = serverAddress;
                this.retryLimit = retryLimit;
                this.settings = settings;
                this.channel = channel;
                lastContact = DateTime.Now;
                this.channelFactory = channelFactory;
            }

            /// <summary>
            /// Unlike LicenseHeartbeat.StopTimer, this leaves the registry and any static instance
            /// untouched.
            /// </summary>
            public void StopTimer()
            {
                if (PollTimer != null)
                {
                    try
                    {
                        PollTimer.Change(-1, -1);
                        PollTimer.Dispose();
                        PollTimer = null;
                    }
                    catch
                    {
                    }
                }
            }

            /// <summary>
            /// Pulses over the channel, opening it first if needed, and then applies the timeout
            /// check. The check runs even when the send failed, but not when the call returned
            /// early because a reconnect was in progress.
            /// </summary>
            internal void SendHeartbeat(object state)
            {
                // if in the middle of re-connecting then forget the pulse back as next one will
                // we do not attempt multiple pulse backs at the same time
                if (isConnecting)
                {
                    return;
                }

                // check channel is correctly connected
                if (channel == null)
                {
                    OpenChannel();
                }

                if (channel != null)
                {
                    try
                    {
                        // create raw byte array with the following:
                        // Byte 0 = 2 when state is true, otherwise 1
                        // Bytes 1-8 = clientId
                        // Bytes 9-16 = random nonce
                        // Bytes 17-32 = sessionId
                        // Rest of bytes = payload
                        byte[] idBytes = BitConverter.GetBytes(clientId);
                        RandomNumberGenerator random = RandomNumberGenerator.Create();
                        byte[] nonce = new byte[8];
                        random.GetBytes(nonce);
                        byte[] request = new byte[33 + payload.Length];
                        // heart beat check back
                        if (state is bool)
                        {
                            if ((bool)state)
                            {
                                request[0] = 2;
                            }
                            else
                            {
                                request[0] = 1;
                            }
                        }
                        else
                        {
                            request[0] = 1;
                        }
                        Array.Copy(idBytes, 0, request, 1, 8);
                        Array.Copy(nonce, 0, request, 9, 8);
                        Array.Copy(sessionId.ToByteArray(), 0, request, 17, 16);
                        Array.Copy(payload, 0, request, 33, payload.Length);
                        // The pulse is sent synchronously on the calling thread.
                        byte[] response = channel.ProcessRequest(request);
                        // the response echoes the nonce and the session id after a length-prefixed block
                        if (response != null)
                        {
                            if (response.Length >= 8)
                            {
                                byte[] verified = response;
                                // The reply is only parsed after VerifyResponse accepts it; a
                                // rejected reply leaves lastContact unchanged.
                                if (ClientSettings.VerifyResponse(verified))
                                {
                                    MemoryStream stream = new MemoryStream(verified);
                                    BinaryReader reader = new BinaryReader(stream);
                                    stream.Position = 0;
                                    // The reply holds an Int32 length N, then N header bytes, then
                                    // the echo; a 60-byte reply with N = 24 gives a 60 - 4 - 24 =
                                    // 32-byte echo. BinaryReader reads the length as
                                    // little-endian.
                                    byte[] header = reader.ReadBytes(reader.ReadInt32());
                                    byte[] echo = reader.ReadBytes((int)(stream.Length - 4 - header.Length));
                                    reader.Close();
                                    // Contact counts only when both the nonce of this request and
                                    // the session id are found in the echo.
                                    if (CubedLicenseProvider.BytesMatch(nonce, echo, 0, 0, 8) && CubedLicenseProvider.BytesMatch(sessionId.ToByteArray(), echo, 0, 8, 16))
                                    {
                                        lastContact = DateTime.Now;
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                        // abort channel
                        try
                        {
                            // Any failure tears the channel down and then reopens it, so the next
                            // tick uses a fresh connection; errors from both steps are ignored.
                            CloseChannel();
                        }
                        catch
                        {
                        }
                        // re-connect channel
                        try
                        {
                            OpenChannel();
                        }
                        catch
                        {
                        }
                    }
                }

                // now check if it should stop license, as the pulse may have worked again
                if ((DateTime.Now - lastContact).TotalSeconds > timeoutSeconds)
                {
                    // Status is handled as in LicenseHeartbeat.CheckHeartbeat: in memory for
                    // limited licenses, otherwise written to the license source.
                    if (LicenseEngine.AppEvents.GetState().IsLimited)
                    {
                        LicenseEngine.AppEvents.GetState().Status = LicenseStatus.Licensed.HeartBeatFailure;
                    }
                    else
                    {
                        if (LicenseEngine.AppEvents.GetState().GetSource() == LicenseStorage.LicenseSource.HDD)
                        {
                            LicenseEngine.AppEvents.GetState().WriteStatusToDisk(LicenseStatus.Licensed.HeartBeatFailure);
                        }
                        if (LicenseEngine.AppEvents.GetState().GetSource() == LicenseStorage.LicenseSource.ExternalAssembly)
                        {
                            LicenseEngine.AppEvents.GetState().WriteStatusToAssembly(LicenseStatus.Licensed.HeartBeatFailure);
                        }
                    }
                    StopTimer();
                    // The session is removed from the engine by its SessionToken before the other
                    // checks stop and the application is shut down.
                    LicenseEngine.AppEvents.RemoveSession(SessionToken);
                    LicenseEngine.AppEvents.StopChecks();
                    NetTcpLicenseSession.EnforceSettings(settings);
                }
            }
        }

        private partial class TypeProbe
        {
            /// <summary>
            /// The current probe; Release disposes WatchTimer and clears it.
            /// </summary>
            internal static TypeProbe Instance;
            internal Timer WatchTimer;
            internal RetryCounters Counters;
            bool isActive;
            ClientSettings settings;
            CheckContext context;
            Type targetType;
            byte[] referenceBytes;
            byte[] candidateBytes;

            /// <summary>
            /// The arrays start out empty and are then replaced by the arguments, so a null
            /// argument still ends up as null.
            /// </summary>
            public TypeProbe(ClientSettings settings, CheckContext context, Type targetType, byte[] referenceBytes, byte[] candidateBytes)
            {
                this.referenceBytes = new byte[0];
                this.candidateBytes = new byte[0];
                this.settings = settings;
                this.context = context;
                this.targetType = targetType;
                this.referenceBytes = referenceBytes;
                this.candidateBytes = candidateBytes;
            }

            /// <summary>
            /// Disposes the timer if present; Instance is cleared in either case.
            /// </summary>
            public void Release()
            {
                if (WatchTimer != null)
                {
                    WatchTimer.Dispose();
                }
                Instance = null;
            }
        }

        /// <summary>
        /// Attempt count and its limit; the object is held by reference by the watchers that share
        /// it.
        /// </summary>
        private class RetryCounters
        {
            internal int Limit;
            internal int Attempts;
        }

        private class ExpiryWatcher
        {
            internal static CubedLicenseProvider.ExpiryWatcher Instance;
            internal RetryCounters Counters;
            internal Timer CheckTimer;
            /// <summary>
            /// Ensures this watcher adds to Attempts only once, however many times CheckExpiry
            /// runs.
            /// </summary>
            bool counted;
            CubedLicenseProvider.ClientSettings settings;
            Assembly assembly;

            public ExpiryWatcher(CubedLicenseProvider.ClientSettings settings, Assembly assembly)
            {
                this.assembly = assembly;
                this.settings = settings;
            }

            /// <summary>
            /// Disposes CheckTimer if set and always clears Instance.
            /// </summary>
            public void ReleaseTimer()
            {
                if (CheckTimer != null)
                {
                    CheckTimer.Dispose();
                }
                Instance = null;
            }

            /// <summary>
            /// Disposes CheckTimer first so it fires at most once, counts one attempt, then decides
            /// whether to end the application. When count-limited with Limit 3, it ends on the
            /// third counted attempt (3 &lt;= 3). When not count-limited, any attempt count above
            /// zero ends it.
            /// </summary>
            internal void CheckExpiry(object state)
            {
                try
                {
                    CheckTimer.Dispose();
                }
                catch
                {
                }
                if (!counted)
                {
                    Counters.Attempts++;
                    counted = true;
                }
                try
                {
                    if ((settings.IsCountLimited && Counters.Limit <= Counters.Attempts) || (!settings.IsCountLimited && Counters.Attempts > 0))
                    {
                        // The expiry status written depends on IsHeartbeatEnabled.
                        if (settings != null && settings.IsHeartbeatEnabled)
                        {
                            LicenseEngine.AppEvents.GetState().SetStatus(LicenseStatus.Licensed.TrialPeriodExpired);
                        }
                        else
                        {
                            LicenseEngine.AppEvents.GetState().SetStatus(LicenseStatus.Licensed.HeartBeatNotRun);
                        }
                        // Persists the status just set to the disk or assembly the license came
                        // from.
                        if (LicenseEngine.AppEvents.GetState().GetSource() == LicenseStorage.LicenseSource.HDD)
                        {
                            LicenseEngine.AppEvents.GetState().WriteStatusToDisk(LicenseEngine.AppEvents.GetState().GetStatus());
                        }
                        if (LicenseEngine.AppEvents.GetState().GetSource() == LicenseStorage.LicenseSource.ExternalAssembly)
                        {
                            LicenseEngine.AppEvents.GetState().WriteStatusToAssembly(LicenseEngine.AppEvents.GetState().GetStatus());
                        }
                        // When IsAllowTransfer is set, SupportMessage is shown, with the watchdog
                        // and window disabling applied under IsAllowVirtualMachine as in
                        // EnforceLicense.
                        if (settings.IsAllowTransfer)
                        {
                            if (settings.IsAllowVirtualMachine)
                            {
                                if (CubedLicenseProvider.watchdogEnabled)
                                {
                                    CubedLicenseProvider.DelayedShutdown.ShutdownTimer = new Timer(new TimerCallback(new CubedLicenseProvider.DelayedShutdown().Shutdown), null, CubedLicenseProvider.watchdogDelay, 30000);
                                }
                                try
                                {
                                    CubedLicenseProvider.EnableWindow(Process.GetCurrentProcess().MainWindowHandle, false);
                                }
                                catch
                                {
                                }
                            }
                            string message = settings.SupportMessage;
                            CubedLicenseProvider.ShowMessage(message);
                        }
                        // Exits whether or not a message was shown; the surrounding catch swallows
                        // every exception in this path.
                        LicenseEngine.AppEvents.ExitApplication();
                        if (settings.IsAllowVirtualMachine)
                        {
                            try
                            {
                                CubedLicenseProvider.TerminateProcess(CubedLicenseProvider.GetCurrentProcess(), 1);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch
                {
                }
            }
        }

        private class DelayedShutdown
        {
            /// <summary>
            /// Only one watchdog is held at a time; assigning a new timer replaces the reference to
            /// the old one.
            /// </summary>
            internal static Timer ShutdownTimer;

            /// <summary>
            /// Disposes the timer first so the periodic callback does not repeat, asks the
            /// application to exit, then terminates the process with exit code 1 in case it is
            /// still running.
            /// </summary>
            internal void Shutdown(object state)
            {
                ShutdownTimer.Dispose();
                LicenseEngine.AppEvents.ExitApplication();
                try
                {
                    CubedLicenseProvider.TerminateProcess(CubedLicenseProvider.GetCurrentProcess(), 1);
                }
                catch
                {
                }
            }
        }
    }
}
