using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Zennorio.Core.HardwareInfo;

namespace Zennorio.Utils
{
    /// <summary>
    /// Helpers shared by the Zennorio libraries: a silent error log, the TLS fix, and system
    /// information sent with update and login requests. None of the Try* members throw.
    /// </summary>
    public static class ZennorioUtils
    {
        #region Silent error log

        private const int MaxPendingSilentErrors = 100;

        private static readonly object silentErrorLock = new object();
        private static readonly Queue<(DateTime, string, Exception, string, string, int)> pendingSilentErrors = new Queue<(DateTime, string, Exception, string, string, int)>();
        private static Action<(DateTime, string, Exception, string, string, int)> silentErrorLog;

        /// <summary>
        /// Raised for errors the libraries handle themselves: (UTC time, message, exception, caller
        /// file, caller member, caller line). Errors raised while nobody listens are kept (up to
        /// 100) and handed to the first subscriber, so errors from before the app's log is set up
        /// are not lost.
        /// </summary>
        public static event Action<(DateTime, string, Exception, string, string, int)> SilentErrorLog
        {
            add
            {
                (DateTime, string, Exception, string, string, int)[] pending;
                lock (silentErrorLock)
                {
                    silentErrorLog += value;
                    pending = pendingSilentErrors.ToArray();
                    pendingSilentErrors.Clear();
                }
                foreach (var item in pending)
                    Invoke(value, item);
            }
            remove
            {
                lock (silentErrorLock)
                    silentErrorLog -= value;
            }
        }

        public static void RaiseSilentErrorLog(string message, Exception ex, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            var item = (DateTime.UtcNow, message, ex, file, member, line);
            Action<(DateTime, string, Exception, string, string, int)> handler;
            lock (silentErrorLock)
            {
                handler = silentErrorLog;
                if (handler == null)
                {
                    if (pendingSilentErrors.Count >= MaxPendingSilentErrors)
                        pendingSilentErrors.Dequeue();
                    pendingSilentErrors.Enqueue(item);
                    return;
                }
            }
            Invoke(handler, item);
        }

        private static void Invoke(Action<(DateTime, string, Exception, string, string, int)> handler, (DateTime, string, Exception, string, string, int) item)
        {
            try
            {
                handler(item);
            }
            catch
            {
                // a failing log handler must not take down the code that reports the error
            }
        }

        /// <summary>
        /// Adds the pair to <paramref name="dictionary"/> (e.g. <see cref="Exception.Data"/>) without
        /// throwing: an existing key is kept, and keys or values the dictionary refuses are skipped.
        /// </summary>
        public static bool SafeAdd(this IDictionary dictionary, object key, object value)
        {
            try
            {
                if (dictionary == null || key == null || dictionary.Contains(key))
                    return false;
                dictionary.Add(key, value);
                return true;
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region TLS

        /// <summary>
        /// Enables TLS 1.1 and 1.2 for <see cref="ServicePointManager"/> connections, which .NET
        /// Framework on Windows 7 leaves off. Call before the first HTTP request.
        /// </summary>
        public static bool TryApplyWin7TlsFix(out Exception exception)
        {
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                exception = null;
                return true;
            }
            catch (Exception ex)
            {
                exception = ex;
                return false;
            }
        }

        #endregion

        #region System information

        private const string UuidFileName = "uid.txt";
        private const string WindowsNTCurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        private static readonly object uuidLock = new object();
        private static string hardwareUuid;
        private static bool hardwareUuidRead;

        private static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

        /// <summary>
        /// Returns the SMBIOS system UUID (WMI Win32_ComputerSystemProduct) in lower case. Where
        /// there is none (not Windows, WMI failure, placeholder values), a random id is created once
        /// and kept in <paramref name="appDataDirPath"/>, so the same machine keeps sending the same
        /// id. Returns null if neither works.
        /// </summary>
        public static string TryGetSystemUUID(string appDataDirPath)
        {
            try
            {
                lock (uuidLock)
                {
                    if (!hardwareUuidRead)
                    {
                        hardwareUuid = TryReadHardwareUuid();
                        hardwareUuidRead = true;
                    }
                    if (hardwareUuid != null)
                        return hardwareUuid;

                    if (string.IsNullOrEmpty(appDataDirPath))
                        return null;

                    string filePath = Path.Combine(appDataDirPath, UuidFileName);
                    if (File.Exists(filePath))
                    {
                        string stored = File.ReadAllText(filePath).Trim();
                        if (Guid.TryParse(stored, out Guid guid))
                            return guid.ToString("D");
                    }

                    string created = Guid.NewGuid().ToString("D");
                    Directory.CreateDirectory(appDataDirPath);
                    File.WriteAllText(filePath, created);
                    return created;
                }
            }
            catch (Exception ex)
            {
                RaiseSilentErrorLog("Failed to get system UUID!", ex);
                return null;
            }
        }

        private static string TryReadHardwareUuid()
        {
            if (!IsWindows)
                return null;

            try
            {
                WmiHelper.Result result = WmiHelper.Search(new WmiHelper.Query("Win32_ComputerSystemProduct", "UUID"));
                string value = result.GetFirstValidValue("UUID");
                // boards without a UUID report all zeros or all Fs
                if (!Guid.TryParse(value, out Guid guid) || guid == Guid.Empty || guid == new Guid("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF"))
                    return null;
                return guid.ToString("D");
            }
            catch (Exception ex)
            {
                RaiseSilentErrorLog("Failed to read the system UUID from WMI!", ex);
                return null;
            }
        }

        /// <summary>
        /// E.g. "Windows 10 Pro 22H2"; off Windows the runtime's OS description. Null on failure.
        /// </summary>
        public static string TryGetOSFriendlyVersion()
        {
            try
            {
                if (!IsWindows)
                    return RuntimeInformation.OSDescription;

                string productName = GetWindowsNTCurrentVersionValue("ProductName") as string;
                if (string.IsNullOrWhiteSpace(productName))
                    return RuntimeInformation.OSDescription;

                string release = (GetWindowsNTCurrentVersionValue("DisplayVersion") ?? GetWindowsNTCurrentVersionValue("ReleaseId") ?? GetWindowsNTCurrentVersionValue("CSDVersion")) as string;
                return string.IsNullOrWhiteSpace(release) ? productName : productName + " " + release;
            }
            catch (Exception ex)
            {
                RaiseSilentErrorLog("Failed to get OS friendly version!", ex);
                return null;
            }
        }

        /// <summary>
        /// The OS build number (e.g. 19045), or null if unknown.
        /// </summary>
        public static int? TryGetOsBuildNumber()
        {
            try
            {
                if (IsWindows && int.TryParse(GetWindowsNTCurrentVersionValue("CurrentBuildNumber") as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out int build))
                    return build;

                int fromEnvironment = Environment.OSVersion.Version.Build;
                return fromEnvironment >= 0 ? fromEnvironment : (int?)null;
            }
            catch (Exception ex)
            {
                RaiseSilentErrorLog("Failed to get OS build number!", ex);
                return null;
            }
        }

        /// <summary>
        /// The Windows update build revision (the 4th part of e.g. 10.0.19045.3803), or null if
        /// unknown or not Windows.
        /// </summary>
        public static int? TryGetOsBuildNumberUbr()
        {
            try
            {
                if (IsWindows && GetWindowsNTCurrentVersionValue("UBR") is int ubr)
                    return ubr;
                return null;
            }
            catch (Exception ex)
            {
                RaiseSilentErrorLog("Failed to get OS build number UBR!", ex);
                return null;
            }
        }

        private static object GetWindowsNTCurrentVersionValue(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(WindowsNTCurrentVersionKey))
                return key?.GetValue(name);
        }

        #endregion
    }
}
