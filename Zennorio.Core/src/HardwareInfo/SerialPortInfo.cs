/*
 * Describes one serial port by its port name and an optional device description, and finds the
 * ports present on the machine. FindAll and FindAllAsync query three WMI classes and parse each
 * result into ports. They add the names from SerialPort.GetPortNames and from the SetupAPI scan,
 * then pass the combined list to WmiHelper.Merge with Merge as the combining function. The raw WMI
 * results of the latest full search are kept in LastWmiResults, which is shared across threads
 * through Interlocked. FindQuick skips WMI and uses only the SetupAPI scan. Ports are equal when
 * their names match ignoring case, and they sort with COM ports first in numeric order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Zennorio.Core.HardwareInfo {
    /// <summary>
    /// This struct represents information about a serial port.
    /// It also contains methods to find available ports on the system.
    /// </summary>
    public struct SerialPortInfo : IEquatable<SerialPortInfo>, IComparable<SerialPortInfo> {

        #region Fields

        /// <summary>
        /// Shared by all callers; it is read and written only through LastWmiResults.
        /// </summary>
        private static ReadOnlyCollection<WmiHelper.Result> lastResults;

        #endregion

        #region Constructor

        /// <summary>
        /// Trims both names, then strips the port name from the end of the device name, first in
        /// parentheses and then bare. Example: port " COM3 " with device "USB Serial Device (COM3)"
        /// gives PortName "COM3" and DeviceName "USB Serial Device", and a device named "Port COM3"
        /// becomes "Port". A blank port name throws ArgumentException.
        /// </summary>
        public SerialPortInfo(string portName, string deviceName = null) {
            if (string.IsNullOrWhiteSpace(portName))
                throw new ArgumentException("Invalid port name!");

            PortName = portName.Trim();
            DeviceName = deviceName?.Trim();
            DeviceName = RemoveSuffixIfPresent(DeviceName, "(" + PortName + ")");
            DeviceName = RemoveSuffixIfPresent(DeviceName, PortName);
        }

        #endregion

        #region Properties

        public string PortName { get; }
        public string DeviceName { get; }

        #endregion

        #region Equality and Comparison

        /// <summary>
        /// Only PortName is compared, ignoring case, so two COM3 entries with different device
        /// names are equal. GetHashCode uses the same comparer to stay consistent with this.
        /// </summary>
        public bool Equals(SerialPortInfo other) {
            return string.Equals(PortName, other.PortName, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj) {
            if (obj is SerialPortInfo) {
                SerialPortInfo i = (SerialPortInfo)obj;
                return Equals(i);
            }
            return false;
        }

        public override int GetHashCode() {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(PortName);
        }

        public static bool operator ==(SerialPortInfo port1, SerialPortInfo port2) {
            return port1.Equals(port2);
        }

        public static bool operator !=(SerialPortInfo port1, SerialPortInfo port2) {
            return !(port1 == port2);
        }

        /// <summary>
        /// COM-named ports come before all others and are ordered by number, so COM2 comes before
        /// COM10, which a plain string compare would reverse. Two non-COM names fall back to
        /// case-insensitive ordinal order.
        /// </summary>
        public int CompareTo(SerialPortInfo other) {
            if (IsComPortName && other.IsComPortName) {
                int thisNumber = GetComPortNumber();
                int otherNumber = other.GetComPortNumber();
                return thisNumber.CompareTo(otherNumber);
            }
            else if (IsComPortName && !other.IsComPortName) {
                return -1;
            }
            else if (!IsComPortName && other.IsComPortName) {
                return 1;
            }
            else {
                return StringComparer.OrdinalIgnoreCase.Compare(this.PortName, other.PortName);
            }
        }

        private bool IsComPortName {
            get { return PortName.StartsWith("COM", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Parses the text after the COM prefix as an integer, so "COM12" gives 12. A remainder
        /// that is not an integer, as in "COMX", makes int.Parse throw FormatException.
        /// </summary>
        private int GetComPortNumber() {
            return int.Parse(PortName.Substring("COM".Length), NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        #endregion

        #region Utility Methods

        /// <summary>
        /// Removes a case-insensitive suffix and any whitespace before it; null or empty inputs
        /// come back unchanged.
        /// </summary>
        private static string RemoveSuffixIfPresent(string str, string suffix) {
            if (!string.IsNullOrEmpty(str) && !string.IsNullOrEmpty(suffix)) {
                if (str.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    return str.Substring(0, str.Length - suffix.Length).TrimEnd();
            }
            return str;
        }

        #endregion

        #region Find

        /// <summary>
        /// CompareExchange with null as both the new value and the comparand never changes the
        /// field and returns its current value. This gives an atomic read that pairs with the
        /// atomic Exchange in the setter.
        /// </summary>
        public static ReadOnlyCollection<WmiHelper.Result> LastWmiResults {
            get { return Interlocked.CompareExchange(ref lastResults, null, null); }
            private set { Interlocked.Exchange(ref lastResults, value); }
        }

        /// <summary>
        /// Runs the three WMI searches one after another and publishes their results before
        /// parsing. Each parser reads a fixed index, so the parse order must match the order of the
        /// results array.
        /// </summary>
        public static SerialPortInfo[] FindAll() {
            WmiHelper.Result[] results = new[] {
                WmiHelper.Search(MsserialQuery),
                WmiHelper.Search(PnPEntityQuery),
                WmiHelper.Search(Win32SerialQuery)
            };
            LastWmiResults = new ReadOnlyCollection<WmiHelper.Result>(results);

            // Sources are joined in this order: MSSerial_PortName, Win32_PnPEntity,
            // Win32_SerialPort, SerialPort.GetPortNames, then SetupAPI. The flat array goes to
            // WmiHelper.Merge together with Merge.
            var query =
                from i in new[] { ParseMsserial(results[0]), ParsePnPEntity(results[1]), ParseWin32Serial(results[2]) }.SelectMany(i => i)
                    .Concat(GetPortNames())
                    .Concat(SetupApiDll.FindPorts())
                select i;
            return WmiHelper.Merge(query.ToArray(), Merge);
        }

        /// <summary>
        /// Uses the same sources as FindAll, but each WMI search is awaited and the token is
        /// checked after it. If the token is cancelled at a check, an empty array is returned and
        /// LastWmiResults stays unchanged. Parsing, GetPortNames, the SetupAPI scan and the merge
        /// run on the thread pool through Task.Run.
        /// </summary>
        public static async Task<SerialPortInfo[]> FindAllAsync(CancellationToken token) {
            List<WmiHelper.Result> results = new List<WmiHelper.Result>(3);
            results.Add(await WmiHelper.SearchAsync(MsserialQuery, token));
            if (token.IsCancellationRequested)
                return new SerialPortInfo[0];
            results.Add(await WmiHelper.SearchAsync(PnPEntityQuery, token));
            if (token.IsCancellationRequested)
                return new SerialPortInfo[0];
            results.Add(await WmiHelper.SearchAsync(Win32SerialQuery, token));
            if (token.IsCancellationRequested)
                return new SerialPortInfo[0];
            LastWmiResults = new ReadOnlyCollection<WmiHelper.Result>(results);

            return await Task.Run(() => {
                var query =
                   from i in new[] { ParseMsserial(results[0]), ParsePnPEntity(results[1]), ParseWin32Serial(results[2]) }.SelectMany(i => i)
                       .Concat(GetPortNames())
                       .Concat(SetupApiDll.FindPorts())
                   select i;
                return WmiHelper.Merge(query.ToArray(), Merge);
            });
        }

        /// <summary>
        /// Uses only the SetupAPI scan, so it skips the WMI queries. It misses devices that have no
        /// PortName registry value or no readable description, and it leaves LastWmiResults
        /// unchanged.
        /// </summary>
        public static SerialPortInfo[] FindQuick() {
            return SetupApiDll.FindPorts();
        }

        public static Task<SerialPortInfo[]> FindQuickAsync() {
            return Task.Run(() => SetupApiDll.FindPorts());
        }

        /// <summary>
        /// Names from System.IO.Ports have no device description. Any exception yields an empty
        /// array so that the other sources still count.
        /// </summary>
        private static SerialPortInfo[] GetPortNames() {
            try {
                return (from portName in System.IO.Ports.SerialPort.GetPortNames()
                        select new SerialPortInfo(portName)).ToArray();
            }
            catch {
                return new SerialPortInfo[0];
            }
        }

        #endregion

        #region MSSerial

        private static WmiHelper.Query MsserialQuery {
            get {
                return new WmiHelper.Query(
                    "MSSerial_PortName",
                    new[] { "PortName", "InstanceName" });
            }
        }

        /// <summary>
        /// PortName gives the port name and InstanceName the device description.
        /// </summary>
        private static SerialPortInfo[] ParseMsserial(WmiHelper.Result result) {
            if (result == null)
                throw new ArgumentNullException("result");

            return ParseResult(result, "PortName", "InstanceName");
        }

        #endregion
        #region Win32_PnPEntity

        private static WmiHelper.Query PnPEntityQuery {
            get {
                return new WmiHelper.Query(
                    "Win32_PnPEntity",
                    new[] { "Name" });
            }
        }


        /// <summary>
        /// Win32_PnPEntity has no port property, so each entity's Name is read, and every
        /// COM&lt;n&gt; token found in it becomes a port whose device text is the whole Name.
        /// Example: "USB Serial Port (COM4)" yields port COM4 with device name "USB Serial Port"
        /// once the constructor strips the suffix. Names without such a token add nothing.
        /// </summary>
        private static SerialPortInfo[] ParsePnPEntity(WmiHelper.Result result) {
            if (result == null)
                throw new ArgumentNullException("result");

            var query = from i in ParseResult(result, "Name", null)
                        select i.PortName;
            List<SerialPortInfo> ports = new List<SerialPortInfo>();
            foreach (string i in query) {
                foreach (string portName in FindPortNames(i))
                    ports.Add(new SerialPortInfo(portName, i));
            }
            return ports.ToArray();
        }

        #endregion
        #region Win32_SerialPort

        private static WmiHelper.Query Win32SerialQuery {
            get {
                return new WmiHelper.Query(
                    "Win32_SerialPort",
                    new[] { "DeviceID", "Name" });
            }
        }

        /// <summary>
        /// DeviceID gives the port name and Name the device description.
        /// </summary>
        private static SerialPortInfo[] ParseWin32Serial(WmiHelper.Result result) {
            if (result == null)
                throw new ArgumentNullException("result");

            return ParseResult(result, "DeviceID", "Name");
        }

        #endregion

        #region Utility Methods

        /// <summary>
        /// Builds one port for each WMI instance. When the port property is empty, the device text
        /// is used as the port name, and instances where both are empty are skipped.
        /// </summary>
        private static SerialPortInfo[] ParseResult(WmiHelper.Result result, string portNameProperty, string deviceNameProperty) {
            if (result == null)
                throw new ArgumentNullException("result");

            List<SerialPortInfo> ports = new List<SerialPortInfo>();
            foreach (WmiHelper.Result.ClassInstance i in result.Instances) {
                string portName = i.GetValidValue(portNameProperty);
                string deviceName = i.GetValidValue(deviceNameProperty);
                if (string.IsNullOrEmpty(portName))
                    portName = deviceName;
                if (!string.IsNullOrEmpty(portName))
                    ports.Add(new SerialPortInfo(portName, deviceName));
            }
            return ports.ToArray();
        }

        private static string[] FindPortNames(string str) {
            if (string.IsNullOrEmpty(str))
                return new string[0];

            // The lowercase literal "com0com" is removed first because the case-insensitive regex
            // would otherwise match "com0" inside it and add a port named com0.
            str = str.Replace("com0com", string.Empty);

            return
                (from Match m in PortNameRegex.Matches(str)
                 select m.Value).ToArray();
        }

        /// <summary>
        /// Keeps port1's port name and whichever device name WmiHelper.SelectLongerString picks
        /// from the two. The result goes through the constructor again, so the suffix stripping is
        /// applied again.
        /// </summary>
        private static SerialPortInfo Merge(SerialPortInfo port1, SerialPortInfo port2) {
            string newDeviceName = WmiHelper.SelectLongerString(port1.DeviceName, port2.DeviceName);
            return new SerialPortInfo(port1.PortName, newDeviceName);
        }

        #endregion
        #region Port Name Regex
        /// <summary>
        /// Matches COM followed by one or more digits in any casing, such as "COM4" or "com12". The
        /// pattern is not anchored, so the match is found anywhere in the text.
        /// </summary>
        private static readonly Regex PortNameRegex = new Regex(@"COM\d+", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        #endregion

    }

}
