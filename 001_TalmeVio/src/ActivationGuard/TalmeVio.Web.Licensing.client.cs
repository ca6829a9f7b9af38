/*
 * Provides a licensing provider's helper layer: a seedable xorshift number generator that keeps
 * its state in four shared words, plus the routines that activate a license online and keep it
 * alive. Both activation paths build a request from a fresh 8-byte nonce and a fingerprint label,
 * send it (over a KeyedTransformer endpoint list or a WCF net.tcp channel), verify the signed
 * reply and check that it echoes the nonce. On success they start a periodic heartbeat timer. On
 * failure they record a Licensed code and, unless NoScreen is set, show a message and may end the
 * process. RefreshLicenseState loads or rebuilds the product, edition, build and server settings
 * kept in user data, and starts the 500 ms check timer once.
 */
using System;
using System.IO;
using System.Threading;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Timers;
using StringTable;
using LicenseEngine;
using LicenseStatus;
using Timer = System.Threading.Timer;

namespace ActivationGuard
{
    partial class CubedLicenseProvider : LicenseProvider
    {
        /// <summary>
        /// Hashes the string's bytes and returns them as hex with no separators, two uppercase
        /// characters per byte. Null or empty input gives an empty string without hashing. The
        /// bytes come from Encoding.Default, so the same text can hash differently where the
        /// default code page differs.
        /// </summary>
        internal static string ToHashHex(string s)
        {
            if (s == null || s.Length == 0)
            {
                return string.Empty;
            }
            byte[] bytes = System.Text.Encoding.Default.GetBytes(s);
            byte[] result = CryptoProvider.ComputeHash(bytes);
            return BitConverter.ToString(result).Replace("-", "");
        }

        /// <summary>
        /// Finds the folder of this assembly. The design-time ITypeResolutionService from the
        /// license context is tried first, then the CodeBase URI, then the module's file path.
        /// </summary>
        internal static string GetLicenseDirectory(LicenseContext lc)
        {
            String DIR = null;

            if (lc != null)
            {
                ITypeResolutionService rs = (ITypeResolutionService)lc.GetService(typeof(ITypeResolutionService));
                if (rs != null)
                {
                    // The service is asked by assembly name, so a design-time host can report
                    // where it loaded the assembly rather than where the running code sits.
                    DIR = Path.GetDirectoryName(rs.GetPathOfAssembly(typeof(CubedLicenseProvider).Assembly.GetName()));
                }
            }
            if (DIR != null)
                return DIR;

            DIR = typeof(CubedLicenseProvider).Assembly.CodeBase;

            if (DIR.StartsWith("file:///"))
            {
                DIR = DIR.Replace("file:///", "");
            }
            else
            {
                DIR = typeof(CubedLicenseProvider).Module.FullyQualifiedName;
            }

            return Path.GetDirectoryName(DIR);
        }

        /// <summary>
        /// Only the first state word takes the seed, and the other three are fixed constants, so
        /// equal seeds always replay the same sequence across every Next method and FillBuffer.
        /// </summary>
        internal void SeedState(int rS)
        {
            this.stateWord0 = (UInt32)rS;
            this.stateWord1 = SeedWord1;
            this.stateWord2 = SeedWord2;
            this.stateWord3 = SeedWord3;
        }

        /// <summary>
        /// Performs one xorshift step (shifts 11, 8 and 19) and keeps the low 31 bits, so the
        /// result is never negative.
        /// </summary>
        internal int NextInt()
        {
            UInt32 endian = (stateWord0 ^ (stateWord0 << 11));
            stateWord0 = stateWord1;
            stateWord1 = stateWord2;
            stateWord2 = stateWord3;
            stateWord3 = stateWord3 ^ (stateWord3 >> 19) ^ (endian ^ (endian >> 8));

            UInt32 t = stateWord3 & 0x7FFFFFFF;

            // A draw of exactly 0x7FFFFFFF is discarded and another step is taken, so the range is
            // 0 to Int32.MaxValue - 1.
            if (t == 0x7FFFFFFF)//we never want to return Int32.MaxValue
            {
                return NextInt();
            }

            return (Int32)t;
        }

        /// <summary>
        /// Scales the low 31 bits of a fresh draw by IntRangeScale and maxValue, then truncates. A
        /// maxValue of zero always returns 0, and only negative values throw.
        /// </summary>
        internal int NextBelow(int maxValue)
        {
            if (maxValue < 0)
            {
                throw new System.Exception("maxValue (" + maxValue + ") must be greater than zero.");
            }

            UInt32 endian = (stateWord0 ^ (stateWord0 << 11));
            stateWord0 = stateWord1;
            stateWord1 = stateWord2;
            stateWord2 = stateWord3;

            UInt32 tst = stateWord3 ^ (stateWord3 >> 19) ^ (endian ^ (endian >> 8));
            stateWord3 = tst;

            //(int)(Math.random() * max)
            return (int)(IntRangeScale * (0x7FFFFFFF & tst) * maxValue);
        }

        /// <summary>
        /// Wraps the raw range draw and clamps any result outside minValue..maxValue to maxValue.
        /// Equal bounds return that bound.
        /// </summary>
        internal int NextIntInRange(int minValue, int maxValue)
        {
            int ret = NextIntRangeRaw(minValue, maxValue);
            if (ret < minValue || ret > maxValue)
            {
                return maxValue;
            }

            return ret;
        }

        /// <summary>
        /// Advances the state once, then maps the draw into the range. The order of the bounds is
        /// checked before the state moves, so a throw leaves the sequence untouched.
        /// </summary>
        private int NextIntRangeRaw(int minValue, int maxValue)
        {
            if (minValue > maxValue)
            {
                throw new System.Exception("The lower bound is greater than upper bound.");
            }

            UInt32 endian = this.stateWord0 ^ (this.stateWord0 << 11);
            this.stateWord0 = this.stateWord1;
            this.stateWord1 = this.stateWord2;
            this.stateWord2 = this.stateWord3;

            UInt32 tst = stateWord3 ^ (stateWord3 >> 19) ^ (endian ^ (endian >> 8));
            stateWord3 = tst;

            // The subtraction wraps for wide spans. For example, min = Int32.MinValue and max =
            // Int32.MaxValue gives -1, which the branch below detects.
            int range = maxValue - minValue;

            // first check to see if the range is less than zero, due to overflow.
            if (range < 0)
            {
                // Random.Next(Int32.MinValue, Int32.MaxValue)
                return minValue + (int)(UnsignedRangeScale * tst * ((Int64)maxValue - minValue));
            }

            // The current Random.Next(Int32, Int32) implementation.
            return minValue + (int)(IntRangeScale * (0x7FFFFFFF & tst) * range);
        }

        /// <summary>
        /// Returns the low 31 bits of one step times IntRangeScale, with no upper bound applied,
        /// unlike NextBelow.
        /// </summary>
        internal double NextDouble()
        {
            //(Math.random(),double maxValue = Int32.MaxValue)
            UInt32 endian = (stateWord0 ^ (stateWord0 << 11));
            stateWord0 = stateWord1;
            stateWord1 = stateWord2;
            stateWord2 = stateWord3;

            UInt32 tst = (stateWord3 ^ (stateWord3 >> 19) ^ (endian ^ (endian >> 8)));
            stateWord3 = tst;

            return (IntRangeScale * (0x7FFFFFFF & tst));
        }

        /// <summary>
        /// Fills the buffer four bytes per step, low byte first, working on local copies of the
        /// state that are stored back once at the end.
        /// </summary>
        internal void FillBuffer(byte[] buffer)
        {
            UInt32 num = this.stateWord0;
            UInt32 num2 = this.stateWord1;
            UInt32 num3 = this.stateWord2;
            UInt32 num4 = this.stateWord3;
            int i = 0;
            UInt32 num5;
            // Looping while i < Length - 3 writes whole words only. For a length of 10 the bound
            // is 7, so bytes 0-7 come from two steps and the tail handles bytes 8 and 9.
            for (int j = buffer.Length - 3; i < j;)
            {
                num5 = (num ^ num << 11);
                num = num2;
                num2 = num3;
                num3 = num4;
                num4 ^= num4 >> 19 ^ (num5 ^ num5 >> 8);
                buffer[i++] = (byte)num4;
                buffer[i++] = (byte)(num4 >> 8);
                buffer[i++] = (byte)(num4 >> 16);
                buffer[i++] = (byte)(num4 >> 24);
            }
            // One more step supplies the remaining 1 to 3 bytes. An empty buffer skips both the
            // loop and this step, so the state does not move.
            if (i < buffer.Length)
            {
                num5 = (num ^ num << 11);
                num = num2;
                num2 = num3;
                num3 = num4;
                num4 ^= num4 >> 19 ^ (num5 ^ num5 >> 8);
                buffer[i++] = (byte)num4;
                if (i < buffer.Length)
                {
                    buffer[i++] = (byte)(num4 >> 8);
                    if (i < buffer.Length)
                    {
                        buffer[i++] = (byte)(num4 >> 16);
                        if (i < buffer.Length)
                        {
                            buffer[i] = (byte)(num4 >> 24);
                        }
                    }
                }
            }
            // Writing back last keeps the stream continuous, so later calls go on from the words
            // just used.
            this.stateWord0 = num;
            this.stateWord1 = num2;
            this.stateWord2 = num3;
            this.stateWord3 = num4;
        }

        /// <summary>
        /// Returns the whole 32-bit result of one step, with no masking.
        /// </summary>
        internal UInt32 NextUInt()
        {
            UInt32 endian = (stateWord0 ^ (stateWord0 << 11));
            stateWord0 = stateWord1;
            stateWord1 = stateWord2;
            stateWord2 = stateWord3;

            return (stateWord3 = stateWord3 ^ (stateWord3 >> 19) ^ (endian ^ (endian >> 8)));
        }

        /// <summary>
        /// Masks off the top bit of one step. Unlike NextInt, this can return Int32.MaxValue.
        /// </summary>
        internal int NextNonNegativeInt()
        {
            UInt32 endian = (stateWord0 ^ (stateWord0 << 11));
            stateWord0 = stateWord1;
            stateWord1 = stateWord2;
            stateWord2 = stateWord3;
            UInt32 tst = stateWord3 ^ (stateWord3 >> 19) ^ (endian ^ (endian >> 8));
            stateWord3 = tst;

            return ((Int32)(0x7FFFFFFF & tst));
        }

        /// <summary>
        /// Hands out the bits of one 32-bit draw one at a time, from the bit in HighBitMask
        /// downward. It returns true when the current bit is clear.
        /// </summary>
        internal Boolean NextBit()
        {
            // A mask of 1 means the previous word's last bit was used, so a new word is drawn and
            // the mask restarts at HighBitMask.
            if (this.bitMask == 1)
            {
                UInt32 endian = (stateWord0 ^ (stateWord0 << 11));
                stateWord0 = stateWord1;
                stateWord1 = stateWord2;
                stateWord2 = stateWord3;
                this.lastValue = stateWord3 = stateWord3 ^ (stateWord3 >> 19) ^ (endian ^ (endian >> 8));
                this.bitMask = CubedLicenseProvider.HighBitMask;
                return ((this.lastValue & this.bitMask) == 0);
            }
            // Shifts the mask right before testing, so each call moves one bit lower within
            // lastValue.
            return ((this.lastValue & (this.bitMask = (this.bitMask >> 1))) == 0);
        }

        //License Methods
        void Placeholder()
        {
        }

        /// <summary>
        /// Compares the current time with the previous tick in 100-ns file-time units. If the two
        /// are less than 10,000,000 apart (one second) in either direction, the process is
        /// terminated with exit code 1.
        /// </summary>
        private static void OnClockTick(object sender, ElapsedEventArgs e)
        {
            if (Math.Abs(DateTime.Now.ToFileTimeUtc() - lastCheckTime.ToFileTimeUtc()) < 10000000)
            {
                TerminateProcess(GetCurrentProcess(), 1);
            }

            // The time is recorded on every tick that survives, so each check measures against the
            // previous tick only.
            lastCheckTime = DateTime.Now;
        }

        /// <summary>
        /// Compares count bytes starting at the two offsets. If either span runs past its array, it
        /// returns false instead of throwing. A count of zero within bounds returns true.
        /// </summary>
        private static bool BytesMatch(byte[] serverData, byte[] origArray, int serverIndex, int index, int count)
        {
            if (serverIndex + count > serverData.Length || index + count > origArray.Length)
            {
                return false;
            }

            for (int i = 0; i < count; i++)
            {
                if (serverData[serverIndex + i] != origArray[index + i])
                {
                    return false;
                }
            }

            return true;

        }

        /// <summary>
        /// Runs when activation fails outright. The RenewMessage is shown only when IsAllowImport
        /// is set. When IsAllowVirtualMachine is set, it may first arm the shutdown timer and
        /// disable the main window, and it finally terminates the process with code 1.
        /// </summary>
        private static void HandleFailureNotice(ClientSettings LicenseType)
        {
            //reveal the invalid message if possible
            if (LicenseType.IsAllowImport)
            {
                // The window is disabled before the message is shown, so the user cannot keep
                // working while the message is open.
                String InvalidMsg = LicenseType.RenewMessage;
                if (LicenseType.IsAllowVirtualMachine)
                {
                    if (CubedLicenseProvider.watchdogEnabled)
                    {
                        // When the watchdog is on, the timer fires after watchdogDelay and then
                        // every 30 s, so the shutdown can still happen if the message is never
                        // dismissed.
                        DelayedShutdown.ShutdownTimer = new Timer(new TimerCallback(new DelayedShutdown().Shutdown), null, CubedLicenseProvider.watchdogDelay, 30000);
                    }
                    try
                    {
                        CubedLicenseProvider.EnableWindow(Process.GetCurrentProcess().MainWindowHandle, false);
                    }
                    catch { }
                }
                CubedLicenseProvider.ShowMessage(InvalidMsg);
            }
            // Listeners are notified whatever the flags say, and before the process can be
            // terminated below.
            AppEvents.NotifyLicenseFailure();
            if (LicenseType.IsAllowVirtualMachine)
            {
                try
                {
                    CubedLicenseProvider.TerminateProcess(CubedLicenseProvider.GetCurrentProcess(), 1);
                }
                catch { }
            }
        }

        /// <summary>
        /// Same sequence as HandleFailureNotice, but for revoked or over-limit licenses. It is
        /// gated by IsAllowScreenshot and shows DeactivationMessage, while IsAllowVirtualMachine
        /// still decides the window lock and termination.
        /// </summary>
        private static void HandleRevocationNotice(ClientSettings LicenseType)
        {
            if (LicenseType.IsAllowScreenshot)
            {
                String InvalidMsg = LicenseType.DeactivationMessage;
                if (LicenseType.IsAllowVirtualMachine)
                {
                    if (CubedLicenseProvider.watchdogEnabled)
                    {
                        DelayedShutdown.ShutdownTimer = new Timer(new TimerCallback(new DelayedShutdown().Shutdown), null, CubedLicenseProvider.watchdogDelay, 30000);
                    }
                    try
                    {
                        CubedLicenseProvider.EnableWindow(Process.GetCurrentProcess().MainWindowHandle, false);
                    }
                    catch { }
                }
                CubedLicenseProvider.ShowMessage(InvalidMsg);
            }
            AppEvents.NotifyLicenseFailure();
            if (LicenseType.IsAllowVirtualMachine)
            {
                try
                {
                    CubedLicenseProvider.TerminateProcess(CubedLicenseProvider.GetCurrentProcess(), 1);
                }
                catch { }
            }
        }

        /// <summary>
        /// Activates through the KeyedTransformer endpoint(s) in Screen.ServerUrl. It returns true
        /// only after the decrypted reply passes the signature check and echoes this call's nonce.
        /// Every failure path sets licenseReturnType and returns false, and any exception becomes
        /// InvalidLicense.
        /// </summary>
        internal static bool TryActivateWithServers(byte[] IVector, byte[] Key, byte[] sentByte, ClientSettings Screen, ClientSettings LicenseType, ref Licensed licenseReturnType, bool NoScreen)
        {
            bool ret = false;
            try
            {
                // A fresh random nonce per call. The reply must contain it at offsets 1-8, which
                // ties each answer to this request.
                byte[] randomFps = new byte[8];
                using (RandomNumberGenerator rndObj = RandomNumberGenerator.Create())
                {
                    rndObj.GetBytes(randomFps);
                }
                ulong fpRandom = BitConverter.ToUInt64(randomFps, 0);

                // The label defaults to the build code in UTF-16. Configured fingerprint info
                // replaces it unless it is empty or still holds the default marker text.
                byte[] fpLabelBytes = System.Text.Encoding.Unicode.GetBytes(GetBuildCode(true, true, true, true, true, true, true));
                string configFPInfo = GetConfiguredFingerprintInfo();
                if (configFPInfo != null && configFPInfo.Length > 0 && configFPInfo != "Use default FP Info")
                    fpLabelBytes = System.Text.Encoding.Unicode.GetBytes(configFPInfo);

                var transLength = BitConverter.GetBytes(sentByte.Length);

                // Layout: byte 0 is 0x00, bytes 1-8 are the nonce, byte 9 is the label length,
                // bytes 10-13 are the payload length, then the label, then sentByte.
                byte[] requestBin = new byte[1 + 8 + 1 + fpLabelBytes.Length + sentByte.Length + 4];
                requestBin[0] = 0x00;
                Array.Copy(randomFps, 0, requestBin, 1, 8);
                // Convert.ToByte throws for lengths over 255 (a label over 127 UTF-16 characters),
                // and the catch below turns that into InvalidLicense.
                requestBin[1 + 8] = Convert.ToByte(fpLabelBytes.Length);
                Array.Copy(transLength, 0, requestBin, 1 + 8 + 1, 4);
                Array.Copy(fpLabelBytes, 0, requestBin, 1 + 8 + 1 + 4, fpLabelBytes.Length);
                Array.Copy(sentByte, 0, requestBin, 1 + 8 + 1 + 4 + fpLabelBytes.Length, sentByte.Length);

                byte[] finalret = null;
                // This records which endpoint answered, so the heartbeat later talks to the same
                // server.
                string currentEndpoint = Screen.ServerUrl;
                //try first endpoint
                if (Screen.ServerUrl.IndexOf(";") > 0) //endpoint is a CSV list
                {
                    // The list is used only when a ';' appears after position 0. Endpoints are
                    // tried in order, and the first non-empty reply wins.
                    string[] EndpointParts = Screen.ServerUrl.Split(';');
                    Exception capturedException = null;
                    foreach (String tmpEndpoint in EndpointParts)
                    {
                        try
                        {
                            string trimmedEndPoint = tmpEndpoint.Trim();
                            KeyedTransformer Updz = new KeyedTransformer(trimmedEndPoint);
                            finalret = Updz.Activate2(requestBin);
                            if (finalret != null && finalret.Length > 0)
                            {
                                currentEndpoint = trimmedEndPoint;
                                break;
                            }
                        }
                        catch (Exception UpdzE)
                        {
                            capturedException = UpdzE; //ignore, try the next endpoint
                        }
                    }
                    // If every endpoint failed, only the last exception is rethrown. If none threw
                    // but all replies were empty, the code falls through to the empty-reply check
                    // below.
                    if ((finalret == null || finalret.Length == 0) && capturedException != null)
                    {
                        throw capturedException;
                    }
                }
                else
                {
                    KeyedTransformer Updz = new KeyedTransformer(Screen.ServerUrl);
                    finalret = Updz.Activate2(requestBin);
                }

                // A leading 0x01 is checked before decryption, so an over-limit answer is reported
                // even though it is not encrypted.
                if (finalret != null && finalret.Length > 0 && finalret[0] == 0x01)
                {
                    licenseReturnType = Licensed.ExceededConsumptionLimit;
                    if (!NoScreen)
                    {
                        HandleRevocationNotice(LicenseType);
                    }
                    return false;
                }

                if (finalret == null || finalret.Length == 0)
                {
                    licenseReturnType = Licensed.InvalidLicense;
                    if (!NoScreen)
                    {
                        HandleFailureNotice(LicenseType);
                    }
                    return false;
                }

                byte[] sBin = new byte[0];
                // Decrypts in CBC mode with the caller's Key and IVector. FlushFinalBlock
                // completes the last block, and bad padding throws into the catch below.
                SymmetricAlgorithm cSym = CryptoProvider.CreateCipher();
                cSym.Mode = CipherMode.CBC;
                ICryptoTransform cTransform = cSym.CreateDecryptor(Key, IVector);
                MemoryStream xMemo = new MemoryStream();
                CryptoStream xCrypto = new CryptoStream(xMemo, cTransform, CryptoStreamMode.Write);
                xCrypto.Write(finalret, 0, finalret.Length);
                xCrypto.FlushFinalBlock();
                sBin = xMemo.ToArray();
                xMemo.Close();
                xCrypto.Close();
                // Only a signed reply is parsed. Its layout is an Int32 length, that many
                // fingerprint bytes, then everything else as the info block.
                if (LicenseType.VerifySignature(sBin))
                {
                    // split sBin back
                    MemoryStream sBinStream = new MemoryStream(sBin);
                    BinaryReader sBinReader = new BinaryReader(sBinStream);
                    sBinStream.Position = 0;

                    byte[] fingerPrintReceived = sBinReader.ReadBytes(sBinReader.ReadInt32());
                    byte[] infoFPRandom = sBinReader.ReadBytes((int)(sBinStream.Length - 4L - fingerPrintReceived.Length));

                    sBinReader.Close();
                    // The info block must start with 0x00. Any other leading byte is treated as
                    // over-limit rather than invalid.
                    if (infoFPRandom.Length > 0 && infoFPRandom[0] == 0x00)
                    {
                        if (BytesMatch(randomFps, infoFPRandom, 0, 1, 8))
                        {
                            byte[] bTranID = new byte[16];
                            // Info layout: a 16-byte transaction GUID at offset 9, an Int32
                            // consume time at 25 and an Int32 call time at 29. A block shorter
                            // than 33 bytes throws and ends as InvalidLicense.
                            Array.Copy(infoFPRandom, 9, bTranID, 0, 16);
                            Guid tacTransID = new Guid(bTranID);
                            int consumeTime = BitConverter.ToInt32(infoFPRandom, 25);
                            int calltime = BitConverter.ToInt32(infoFPRandom, 29);


                            //clean up in Heartbeat object (for case of previous call forcibly exited).
                            if (LicenseHeartbeat.Instance != null)
                                LicenseHeartbeat.Instance.StopTimer();

                            // The heartbeat keeps the nonce, label, transaction id and endpoint so
                            // later calls repeat this session's identity.
                            LicenseHeartbeat.Instance = new LicenseHeartbeat(fpRandom, fpLabelBytes, tacTransID, consumeTime, currentEndpoint, calltime, LicenseType);
                            // The call time is in seconds, so a value of 30 makes the first beat
                            // and each later one 30,000 ms apart.
                            LicenseHeartbeat.Instance.HeartbeatTimer = new Timer(new TimerCallback(LicenseHeartbeat.Instance.CheckHeartbeat), null, calltime * 1000, calltime * 1000);
                            ret = true;
                        }
                        else
                        {
                            licenseReturnType = Licensed.InvalidLicense;
                            if (!NoScreen)
                            {
                                HandleFailureNotice(LicenseType);
                            }
                            ret = false;
                        }
                    }
                    else
                    {
                        licenseReturnType = Licensed.ExceededConsumptionLimit;
                        if (!NoScreen)
                        {
                            HandleRevocationNotice(LicenseType);
                        }
                        ret = false;
                    }
                }
                else
                {
                    licenseReturnType = Licensed.InvalidLicense;
                    if (!NoScreen)
                    {
                        HandleFailureNotice(LicenseType);
                    }
                    ret = false;
                }
            }
            catch (System.Exception)
            {
                licenseReturnType = Licensed.InvalidLicense;
                if (!NoScreen)
                {
                    HandleFailureNotice(LicenseType);
                }
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Lets every net.tcp session send its final notice at exit. Failures are swallowed because
        /// the process is ending anyway.
        /// </summary>
        private static void OnProcessExit(object sender, System.EventArgs e)
        {
            try
            {
                NetTcpLicenseSession.NotifyAll(true);
            }
            catch { }
        }

        /// <summary>
        /// Activates through a WCF net.tcp channel at Screen.ProxyUrl. It returns true and the new
        /// session token in transID only when the signed reply echoes this call's nonce. Otherwise
        /// it sets licenseReturnType and returns false, with transID left empty.
        /// </summary>
        internal static bool TryActivateOverNetTcp(byte[] IVector, byte[] Key, ClientSettings Screen, ClientSettings LicenseType, ref Licensed licenseReturnType, bool NoScreen, bool isFirst, out String transID, System.ServiceModel.SecurityMode securityMode, System.Net.NetworkCredential WcfCred)
        {
            transID = "";
            try
            {
                // The flag ensures the exit handler is added once, however many sessions are
                // opened.
                if (!handlersHooked)
                {
                    handlersHooked = true;
                    AppDomain.CurrentDomain.ProcessExit += new EventHandler(OnProcessExit);
                }

                byte[] randomFps = new byte[8];
                using (RandomNumberGenerator rndObj = RandomNumberGenerator.Create())
                {
                    rndObj.GetBytes(randomFps);
                }
                ulong fpRandom = BitConverter.ToUInt64(randomFps, 0);

                // The label is chosen the same way as in TryActivateWithServers.
                byte[] fpLabelBytes = System.Text.Encoding.Unicode.GetBytes(GetBuildCode(true, true, true, true, true, true, true));
                string configFPInfo = GetConfiguredFingerprintInfo();
                if (configFPInfo != null && configFPInfo.Length > 0 && configFPInfo != "Use default FP Info")
                    fpLabelBytes = System.Text.Encoding.Unicode.GetBytes(configFPInfo);

                byte[] machineName = System.Text.Encoding.Unicode.GetBytes(Environment.MachineName.ToString());

                // Layout: 0x00, the 8-byte nonce, the label length byte, the label, the
                // machine-name length byte, then the machine name. Unlike the server path, no
                // payload is sent here.
                byte[] requestBin = new byte[1 + 8 + 1 + fpLabelBytes.Length + 1 + machineName.Length];
                requestBin[0] = 0x00;
                Array.Copy(randomFps, 0, requestBin, 1, 8);
                requestBin[1 + 8] = Convert.ToByte(fpLabelBytes.Length);
                Array.Copy(fpLabelBytes, 0, requestBin, 1 + 8 + 1, fpLabelBytes.Length);

                // Each length fits in one byte, so a machine name over 127 characters makes
                // Convert.ToByte throw and ends as InvalidLicense.
                requestBin[1 + 8 + 1 + fpLabelBytes.Length] = Convert.ToByte(machineName.Length);
                Array.Copy(machineName, 0, requestBin, 1 + 8 + 1 + fpLabelBytes.Length + 1, machineName.Length);


                //pass them to the WCF object
                EndpointAddress licEndpoint = new EndpointAddress(new System.Uri(Screen.ProxyUrl));
                // The binding uses the caller's security mode. Windows credentials are attached
                // only when supplied, otherwise the factory's defaults apply.
                NetTcpBinding UpzBinding = new NetTcpBinding(securityMode);

                UpzBinding.MaxConnections = 4500;

                ChannelFactory<ILicenseExchange> UpzChannel = new ChannelFactory<ILicenseExchange>(UpzBinding, licEndpoint);
                if (WcfCred != null)
                {
                    UpzChannel.Credentials.Windows.ClientCredential = WcfCred;
                }


                ILicenseExchange licVS = UpzChannel.CreateChannel();

                byte[] sentByte = licVS.ProcessRequest(requestBin);

                // A leading 0x01 again means over-limit and is checked before any verification.
                if (sentByte != null && sentByte.Length > 0 && sentByte[0] == 0x01)
                {
                    licenseReturnType = Licensed.ExceededConsumptionLimit;
                    if (!NoScreen)
                    {
                        HandleRevocationNotice(LicenseType);
                    }

                    return false;
                }

                if (sentByte == null || sentByte.Length == 0)
                {
                    licenseReturnType = Licensed.InvalidLicense;
                    if (!NoScreen)
                    {
                        HandleFailureNotice(LicenseType);
                    }
                    return false;
                }

                byte[] finalret = sentByte;

                
                // This reply is not decrypted. It is checked with the static VerifySignedResponse
                // and then split like the decrypted reply on the server path.
                if (ClientSettings.VerifySignedResponse(finalret))
                {
                    // split finalret back
                    MemoryStream finalretStream = new MemoryStream(finalret);
                    BinaryReader finalretReader = new BinaryReader(finalretStream);
                    finalretStream.Position = 0;

                    byte[] fingerPrintReceived = finalretReader.ReadBytes(finalretReader.ReadInt32());
                    byte[] infoFPRandom = finalretReader.ReadBytes((int)(finalretStream.Length - 4L - fingerPrintReceived.Length));

                    finalretReader.Close();
                    if (infoFPRandom.Length > 0 && infoFPRandom[0] == 0x00)
                    {
                        if (BytesMatch(randomFps, infoFPRandom, 0, 1, 8))
                        {
                            byte[] bTranID = new byte[16];
                            Array.Copy(infoFPRandom, 9, bTranID, 0, 16);
                            Guid tacTransID = new Guid(bTranID);
                            int consumeTime = BitConverter.ToInt32(infoFPRandom, 25);
                            int calltime = BitConverter.ToInt32(infoFPRandom, 29);

                            // The first activation stops every existing session before this one is
                            // registered, so only sessions from later calls run alongside it.
                            if (isFirst)
                            {
                                NetTcpLicenseSession.StopAll();
                            }

                            // The session keeps the live proxy and factory, plus the address,
                            // binding settings and credential needed to set up the channel again.
                            NetTcpLicenseSession UpzChannelOBJ = new NetTcpLicenseSession(fpRandom, fpLabelBytes, tacTransID, consumeTime, Screen.ProxyUrl, calltime, LicenseType, licVS, UpzChannel);

                            UpzChannelOBJ.EndpointUrl = Screen.ProxyUrl;
                            UpzChannelOBJ.Binding = new NetTcpBinding(securityMode);
                            UpzChannelOBJ.Binding.MaxConnections = 4500;
                            UpzChannelOBJ.Credential = WcfCred;

                            // It is registered under its token before its timer starts, so the
                            // token returned to the caller can already be looked up.
                            NetTcpLicenseSession.RegisterSession(UpzChannelOBJ.SessionToken, UpzChannelOBJ);
                            UpzChannelOBJ.PollTimer = new Timer(new TimerCallback(UpzChannelOBJ.SendHeartbeat), null, (int)calltime * 1000, (int)calltime * 1000);

                            transID = UpzChannelOBJ.SessionToken;
                            return true;
                        }
                        else
                        {
                            licenseReturnType = Licensed.InvalidLicense;
                            if (!NoScreen)
                            {
                                HandleFailureNotice(LicenseType);
                            }
                            return false;
                        }
                    }
                    else
                    {
                        licenseReturnType = Licensed.ExceededConsumptionLimit;
                        if (!NoScreen)
                        {
                            HandleRevocationNotice(LicenseType);
                        }
                        return false;
                    }
                }
                else
                {
                    licenseReturnType = Licensed.InvalidLicense;
                    if (!NoScreen)
                    {
                        HandleFailureNotice(LicenseType);
                    }
                    return false;
                }
            }
            catch (System.Exception)
            {
                licenseReturnType = Licensed.InvalidLicense;
                if (!NoScreen)
                {
                    HandleFailureNotice(LicenseType);
                }
                return false;
            }
        }

        /// <summary>
        /// A background refresh always forces a reread. With forceRead set, stored values are never
        /// reused, so the codes are rebuilt and written back.
        /// </summary>
        static void OnBackgroundWork(object sender, DoWorkEventArgs e)
        {
            RefreshLicenseState(true);
        }

        //License
        internal static void RefreshLicenseState(Boolean forceRead)
        {
            if (!isInitialized || forceRead)
            {
                // The flag is set before any work, so a failure below does not cause a retry on
                // the next unforced call.
                isInitialized = true;
                String fingerprint = "";
                bool userDataLoaded = false;
                CheckContext UserData = null;
                try
                {
                    fingerprint = GetFingerprint(false); //fingerprint
                    // Registry data is read first and file data second, into the same context.
                    ReadUserDataFromRegistry(ref UserData, null, fingerprint); //User data from Registry
                    ReadUserDataFromFile(ref UserData, null, fingerprint); //User data from File

                    if (!forceRead && UserData != null && UserData.CustomerEmail != null && UserData.CustomerEmail.Length > 0)
                    {
                        // The stored form is product\edition\build. Fewer than three parts, or bad
                        // base64 in CustomerCompany, throws and is swallowed, which leaves
                        // userDataLoaded false so everything is rebuilt.
                        String[] parts = UserData.CustomerEmail.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                        productCode = parts[0].Trim();
                        editionCode = parts[1].Trim();
                        buildCode = parts[2].Trim();
                        serverAddress = System.Text.Encoding.Unicode.GetString(System.Convert.FromBase64String(UserData.CustomerCompany));
                        userDataLoaded = true;
                    }
                }
                catch { }

                // A blocked state overrides stored data, which forces a rebuild below.
                if (GetStateValue() == CubedLicenseProvider.BlockedStateValue)
                {
                    userDataLoaded = false;
                }

                if (!userDataLoaded)
                {
                    // When nothing usable was loaded, the codes come from the getters. The last
                    // getter argument is false here, while the activation label passes true.
                    productCode = GetProductCode(true, true, true, true, true, true, false);
                    editionCode = GetEditionCode(true, true, true, true, true, true, false);
                    buildCode = GetBuildCode(true, true, true, true, true, true, false);

                    // Fallback addresses are tried in the order B, C, A, and the first non-empty
                    // one wins. If all are empty, serverAddress keeps its current value.
                    if (CubedLicenseProvider.fallbackAddressB != null && CubedLicenseProvider.fallbackAddressB.Length > 0)
                    {
                        CubedLicenseProvider.serverAddress = CubedLicenseProvider.fallbackAddressB;
                    }
                    else if (CubedLicenseProvider.fallbackAddressC != null && CubedLicenseProvider.fallbackAddressC.Length > 0)
                    {
                        CubedLicenseProvider.serverAddress = CubedLicenseProvider.fallbackAddressC;
                    }
                    else if (CubedLicenseProvider.fallbackAddressA != null && CubedLicenseProvider.fallbackAddressA.Length > 0)
                    {
                        CubedLicenseProvider.serverAddress = CubedLicenseProvider.fallbackAddressA;
                    }

                    if (UserData == null) UserData = new CheckContext();
                    // The data is written in the same backslash-joined, base64 form that the
                    // reader above parses. An empty code would be dropped by RemoveEmptyEntries on
                    // the next read, which forces a rebuild.
                    UserData.CustomerEmail = productCode + @"\" + editionCode + @"\" + buildCode;
                    UserData.CustomerCompany = System.Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(CubedLicenseProvider.serverAddress));
                    WriteUserData(ref UserData, typeof(CubedLicenseProvider), false, fingerprint); //Write user data to file (if it exists) and to registry
                }

                bool lockTaken = false;
                try
                {
                    // Entering with lockTaken means the finally block releases the lock only if it
                    // was actually acquired.
                    Monitor.Enter(CubedLicenseProvider.syncLock, ref lockTaken);
                    // The check timer starts only on an unforced call that reused stored data. The
                    // watcherStarted flag, tested under the lock, keeps it to one timer.
                    if (!forceRead)
                    {
                        if (userDataLoaded)
                        {
                            if (!CubedLicenseProvider.watcherStarted)
                            {
                                CubedLicenseProvider.watcherStarted = true;
                                // The first check runs 500 ms after start and then every 500 ms.
                                LicenseCheckTimer.checkTimer = new Timer(new TimerCallback(LicenseCheckTimer.OnTimerElapsed), null, 500, 500);
                                AppEvents.Exiting += new AppEvents.AppEventHandler(CubedLicenseProvider.DetachFromAppEvents); //Clean up on exit
                            }
                        }
                    }
                }
                finally
                {
                    if (lockTaken) Monitor.Exit(CubedLicenseProvider.syncLock);
                }
            }
        }

        /// <summary>
        /// Unsubscribes from AppEvents.Exiting at most once, guarded by handlerDetached. A newly
        /// built delegate removes the earlier one because delegates compare equal by target and
        /// method.
        /// </summary>
        private static void DetachFromAppEvents()
        {
            if (!CubedLicenseProvider.handlerDetached)
            {
                CubedLicenseProvider.handlerDetached = true;
                try
                {
                    AppEvents.Exiting -= new AppEvents.AppEventHandler(CubedLicenseProvider.DetachFromAppEvents);
                }
                catch { }
            }
        }
    }
}
