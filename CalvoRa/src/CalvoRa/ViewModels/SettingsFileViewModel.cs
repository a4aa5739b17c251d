/*
 * Keeps the application's user settings in memory and persists them as a JSON file in the main
 * view model's app-data file system. The constructor subscribes to language changes and then loads
 * the file; each property setter validates its value, sets a shared dirty flag under a lock and
 * raises a change notification. Save writes every setting back, but only when that flag is set,
 * and disposal calls Save. Older file formats are read through a chain in which each version's
 * reader first calls the previous one and then adds its own keys. A few static properties read
 * command-line arguments rather than the file.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using static CalvoRa.Model.Common.FileFormats.InclinometerElastometerBin;
using CalvoRa.Model.Common.Project;
using Zennorio.Translation2;
using Zennorio.WPF.Utils;
using Mechanical3.Core;
using Mechanical3.DataStores;
using Mechanical3.IO.FileSystems;
using static Mechanical3.MVVM.PropertyChangedBase;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CalvoRa.ViewModels
{
    public class SettingsFileViewModel : Disposable, ITranslationChangeHandler
    {
        /// <summary>
        /// Written as the "version" property on every save and reported as the expected version
        /// when Load meets a version it has no reader for.
        /// </summary>
        private const int FormatVersion = 4;

        private static readonly FilePath FileName = FilePath.FromFileName("settings.json");
        private readonly MainViewModel mainVM;

        /// <summary>
        /// Guards hasChanged; Load and Save hold it for their whole run, and because C# locks are
        /// reentrant, setters called from inside Load can still take it through MarkChanged.
        /// </summary>
        private readonly object syncLock = new object();
        /// <summary>
        /// Dirty flag: set by every effective setter change and by a language change, and cleared
        /// after a successful Load or Save; Save writes nothing while it is false.
        /// </summary>
        private bool hasChanged;
        private bool rememberAccount = true;
        private string anemometerDevice;
        private bool showAdvancedParameters;
        private float referenceWindSpeedInKmh = 120f;
        private TimeSpan statisticalWindowLength = LegacyCalvoRaProject.DefaultStatisticalWindowLength;
        private TimeSpan maxMergeError = LegacyCalvoRaProject.DefaultMaxMergeError;
        private bool isRalriVio;
        private double ralriVioC1;
        private double ralriVioC2;
        private WindowRect mainWindowRect;
        private bool autoDetectAnemometer = true;
        private bool _showCorruptFileWarningMessageBox;
        private TimeSpan _compassDuration = CompassViewModel.DefaultSnakeDuration;

        /// <summary>
        /// Subscribing before Load means language changes made while reading the file reach
        /// AfterLanguageChange, but the reset of hasChanged at the end of Load clears any mark they
        /// leave.
        /// </summary>
        public SettingsFileViewModel(MainViewModel main)
        {
            if (main.NullReference())
            {
                throw new ArgumentNullException(nameof(main)).Store();
            }

            mainVM = main;

            Translation.Current.Subscribe(this);
            Load();
        }

        /// <summary>
        /// Only a managed dispose saves, and Save runs before base.OnDispose, so unsaved changes
        /// are written on shutdown.
        /// </summary>
        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                Save();
            }

            base.OnDispose(disposing);
        }

        private void MarkChanged()
        {
            lock (syncLock)
            {
                hasChanged = true;
            }
        }

        /// <summary>
        /// A missing file leaves all defaults in place and marks them changed, so the first Save
        /// creates the file.
        /// </summary>
        private void Load()
        {
            lock (syncLock)
            {
                if (!mainVM.AppDataFileSystem.Exists(FileName))
                {
                    MarkChanged();
                    return;
                }

                using (StreamReader sr = new StreamReader(mainVM.AppDataFileSystem.ReadFile(FileName)))
                using (JsonTextReader reader = new JsonTextReader(sr))
                {
                    // Keeps every JSON string as a raw string, so the (string) casts in the
                    // readers get the text exactly as Save wrote it.
                    reader.DateParseHandling = DateParseHandling.None;

                    // Loading line info keeps the file's line positions on the tokens, which
                    // Json.NET uses in its error messages.
                    JObject obj = (JObject)JToken.ReadFrom(reader, new JsonLoadSettings
                    {
                        LineInfoHandling = LineInfoHandling.Load
                    });

                    // version 1 did not have a "version" property
                    if (obj["DataStore"] != null)
                    {
                        ReadVersion1(obj);
                    }
                    else
                    {
                        // Each reader calls the previous version's reader first; for example, a
                        // version 3 file runs ReadVersion2 and then the calibration fields,
                        // leaving window, auto-detect, warning box and compass duration at their
                        // defaults.
                        int version = (int)obj["version"];
                        switch (version)
                        {
                            case 4: ReadVersion4(obj); break;
                            case 3: ReadVersion3(obj); break;
                            case 2: ReadVersion2(obj); break;
                            default:
                                throw new FormatException("Unknown file format!")
                                    .Store("expectedVersion", FormatVersion)
                                    .Store("actualVersion", version);
                        }
                    }
                }

                // The readers assign through the property setters, which mark the settings
                // changed, so the flag is cleared here to make the freshly loaded state count as
                // saved.
                hasChanged = false;
            }
        }

        /// <summary>
        /// Keys added in version 4 are each optional and keep their defaults when absent;
        /// autoDetectAnemometer and the warning box flag are written to their fields directly, so
        /// no change notification is raised for them.
        /// </summary>
        private void ReadVersion4(JObject obj)
        {
            ReadVersion3(obj);

            if (obj.ContainsKey("window"))
            {
                MainWindowRect = LoadWindowRect((JObject)obj["window"]);
            }

            if (obj.TryGetValue("autoDetectAnemometer", out var val))
            {
                autoDetectAnemometer = (bool)val;
            }
            if (obj.TryGetValue("showCorruptFileWarningMsgBox", out var val2))
            {
                _showCorruptFileWarningMessageBox = (bool)val2;
            }

            if (obj.TryGetValue("compassDuration", out var val3))
            {
                // Stored as total seconds, so a value of 90.0 in the file becomes a 90-second
                // duration; a value of zero or less is rejected by the setter and makes Load
                // throw.
                CompassDuration = TimeSpan.FromSeconds((double)val3);
            }
        }

        /// <summary>
        /// Reads the five flat keys when all are present; any other shape is handed to
        /// WindowRect.Parse.
        /// </summary>
        internal static WindowRect LoadWindowRect(JObject windowObj)
        {
            if (windowObj.ContainsKey("left") &&
                windowObj.ContainsKey("top") &&
                windowObj.ContainsKey("width") &&
                windowObj.ContainsKey("height") &&
                windowObj.ContainsKey("isMaximized"))
            {
                bool isMaximized = (bool)windowObj["isMaximized"];
                Point p = new Point((int)windowObj["left"], (int)windowObj["top"]);
                Size s = new Size((int)windowObj["width"], (int)windowObj["height"]);
                return new WindowRect(isMaximized, p, s);
            }
            else
            {
                return WindowRect.Parse(windowObj);
            }
        }

        /// <summary>
        /// The calibration coefficients go through setters that validate them, so a stored
        /// coefficient that fails ElastometerParser.IsValidCalibrationCoefficient makes Load throw.
        /// </summary>
        private void ReadVersion3(JObject obj)
        {
            ReadVersion2(obj);
            IsRalriVio = (bool)obj["isRalriVio"];
            RalriVioC1 = (double)obj["ralriVioCalibrationCoefficient1"];
            RalriVioC2 = (double)obj["ralriVioCalibrationCoefficient2"];
        }

        /// <summary>
        /// Every key here is required; values read into ReferenceWindSpeedInKmh,
        /// StatisticalWindowLength and MaxMergeError are checked by their setters, so an
        /// out-of-range stored value throws during Load.
        /// </summary>
        private void ReadVersion2(JObject obj)
        {
            Translation.Current.Language = new CultureInfo((string)obj["language"]);
            RememberAccount = (bool)obj["rememberAccount"];
            AnemometerDevice = (string)obj["anemometerDevice"];
            ShowAdvancedParameters = (bool)obj["showAdvancedParameters"];
            ReferenceWindSpeedInKmh = (float)obj["referenceWindSpeedInKmh"];
            StatisticalWindowLength = DataStore.Parse<TimeSpan>((string)obj["statisticalWindowLength"], ISO8601Converter.MillisecondsPrecision);
            MaxMergeError = DataStore.Parse<TimeSpan>((string)obj["maxMergeError"], ISO8601Converter.MillisecondsPrecision);
        }

        /// <summary>
        /// Version 1 files carry only the language, nested under "DataStore"; every other setting
        /// keeps its default.
        /// </summary>
        private void ReadVersion1(JObject obj)
        {
            Translation.Current.Language = new CultureInfo((string)obj["DataStore"]["language"]);
        }

        void ITranslationChangeHandler.BeforeLanguageChange()
        {
        }

        /// <summary>
        /// The language is saved from Translation.Current rather than from a field, so a change
        /// only needs to mark the settings dirty.
        /// </summary>
        void ITranslationChangeHandler.AfterLanguageChange()
        {
            MarkChanged();
        }

        public void Save()
        {
            ThrowIfDisposed();

            lock (syncLock)
            {
                if (!hasChanged)
                {
                    return;
                }

                // Disposing the JsonTextWriter closes this StreamWriter as well, since Json.NET
                // closes the underlying writer by default.
                StreamWriter stream = new StreamWriter(mainVM.AppDataFileSystem.CreateFile(FileName, true), Encoding.UTF8);
                // Fixes the line ending so the indented output is written the same way on every
                // run.
                stream.NewLine = "\r\n";
                using (JsonTextWriter writer = new JsonTextWriter(stream))
                {
                    writer.Formatting = Formatting.Indented;

                    // Time spans are written with the same ISO 8601 millisecond converter that
                    // ReadVersion2 parses them with, and the compass duration as a double number
                    // of seconds.
                    JObject obj = new JObject(
                        new JProperty("version", FormatVersion),
                        new JProperty("language", Translation.Current.Language.Name),
                        new JProperty("rememberAccount", RememberAccount),
                        new JProperty("anemometerDevice", AnemometerDevice),
                        new JProperty("showAdvancedParameters", ShowAdvancedParameters),
                        new JProperty("referenceWindSpeedInKmh", ReferenceWindSpeedInKmh),
                        new JProperty("statisticalWindowLength", ISO8601Converter.MillisecondsPrecision.ToString(StatisticalWindowLength)),
                        new JProperty("maxMergeError", ISO8601Converter.MillisecondsPrecision.ToString(MaxMergeError)),
                        new JProperty("isRalriVio", IsRalriVio),
                        new JProperty("ralriVioCalibrationCoefficient1", RalriVioC1),
                        new JProperty("ralriVioCalibrationCoefficient2", RalriVioC2),
                        new JProperty("autoDetectAnemometer", AutoDetectAnemometer),
                        new JProperty("showCorruptFileWarningMsgBox", ShowCorruptFileWarningMessageBox),
                        new JProperty("compassDuration", CompassDuration.TotalSeconds)
                    );
                    // When no window rectangle has been stored, a first-run layout is computed; if
                    // that fails it returns null and the "window" key is left out.
                    WindowRect windowRect = MainWindowRect ?? GetFirstRunMainWindowRect(mainVM.MainWindow);
                    if (windowRect != null)
                    {
                        obj.Add(new JProperty("window", windowRect.ToJSON()));
                    }
                    obj.WriteTo(writer);
                }

                // Only reached after the object has been written, so an exception during writing
                // leaves the settings marked changed.
                hasChanged = false;
            }
        }

        public bool RememberAccount
        {
            get
            {
                ThrowIfDisposed();

                return rememberAccount;
            }
            set
            {
                ThrowIfDisposed();

                if (rememberAccount != value)
                {
                    rememberAccount = value;
                    MarkChanged();
                    RaisePropertyChanged(nameof(RememberAccount));
                }
            }
        }

        public string AnemometerDevice
        {
            get
            {
                ThrowIfDisposed();

                return anemometerDevice;
            }
            set
            {
                ThrowIfDisposed();

                // Uses the parser factory's file-format name comparer, so a value that it counts
                // as equal to the current one is ignored and the stored spelling is kept.
                if (!CalvoRa.Model.Common.FileFormats.ParserFactory.FileFormatNameComparer.Equals(anemometerDevice, value))
                {
                    anemometerDevice = value;
                    MarkChanged();
                    RaisePropertyChanged(nameof(AnemometerDevice));
                }
            }
        }

        public bool ShowAdvancedParameters
        {
            get
            {
                ThrowIfDisposed();

                return showAdvancedParameters;
            }
            set
            {
                ThrowIfDisposed();

                if (showAdvancedParameters != value)
                {
                    showAdvancedParameters = value;
                    MarkChanged();
                    RaisePropertyChanged(nameof(ShowAdvancedParameters));
                }
            }
        }

        public float ReferenceWindSpeedInKmh
        {
            get
            {
                ThrowIfDisposed();

                return referenceWindSpeedInKmh;
            }
            set
            {
                ThrowIfDisposed();

                // Rejects NaN, both infinities, zero and negatives; for example, -5 or 0 throws,
                // while 0.5 is accepted.
                if (float.IsNaN(value) || float.IsInfinity(value) || value <= 0.0f)
                {
                    throw new ArgumentOutOfRangeException(nameof(value)).Store("value", value);
                }

                if (referenceWindSpeedInKmh != value)
                {
                    referenceWindSpeedInKmh = value;
                    MarkChanged();
                    RaisePropertyChanged(nameof(ReferenceWindSpeedInKmh));
                }
            }
        }

        public TimeSpan StatisticalWindowLength
        {
            get
            {
                ThrowIfDisposed();

                return statisticalWindowLength;
            }
            set
            {
                ThrowIfDisposed();

                // The check uses the truncated value, so a positive span that truncates to zero or
                // below is rejected as well; the value is stored untruncated.
                if (ISO8601Converter.MillisecondsPrecision.Truncate(value) <= TimeSpan.Zero)
                {
                    throw new ArgumentOutOfRangeException(nameof(value)).Store("value", value);
                }

                if (statisticalWindowLength != value)
                {
                    statisticalWindowLength = value;
                    MarkChanged();
                    RaisePropertyChanged(nameof(StatisticalWindowLength));
                }
            }
        }

        public TimeSpan MaxMergeError
        {
            get
            {
                ThrowIfDisposed();

                return maxMergeError;
            }
            set
            {
                ThrowIfDisposed();

                // Same rule as StatisticalWindowLength: the truncated value must stay above zero.
                if (ISO8601Converter.MillisecondsPrecision.Truncate(value) <= TimeSpan.Zero)
                {
                    throw new ArgumentOutOfRangeException(nameof(value)).Store("value", value);
                }

                if (maxMergeError != value)
                {
                    maxMergeError = value;
                    MarkChanged();
                    RaisePropertyChanged(nameof(MaxMergeError));
                }
            }
        }

        public bool IsRalriVio
        {
            get
            {
                ThrowIfDisposed();

                return isRalriVio;
            }
            set
            {
                ThrowIfDisposed();

                if (isRalriVio != value)
                {
                    isRalriVio = value;
                    MarkChanged();
                    RaisePropertyChanged(nameof(IsRalriVio));
                }
            }
        }

        public double RalriVioC1
        {
            get
            {
                ThrowIfDisposed();

                return ralriVioC1;
            }
            set
            {
                ThrowIfDisposed();

                // The validity rule comes from ElastometerParser and is shared with RalriVioC2.
                if (!ElastometerParser.IsValidCalibrationCoefficient(value))
                {
                    throw new ArgumentException($"Invalid value: {value:R}!");
                }

                if (ralriVioC1 != value)
                {
                    ralriVioC1 = value;
                    MarkChanged();
                    RaisePropertyChanged(nameof(RalriVioC1));
                }
            }
        }

        public double RalriVioC2
        {
            get
            {
                ThrowIfDisposed();

                return ralriVioC2;
            }
            set
            {
                ThrowIfDisposed();

                if (!ElastometerParser.IsValidCalibrationCoefficient(value))
                {
                    throw new ArgumentException($"Invalid value: {value:R}!");
                }

                if (ralriVioC2 != value)
                {
                    ralriVioC2 = value;
                    MarkChanged();
                    RaisePropertyChanged(nameof(RalriVioC2));
                }
            }
        }

        public WindowRect MainWindowRect
        {
            get
            {
                ThrowIfDisposed();

                return mainWindowRect;
            }
            set
            {
                ThrowIfDisposed();

                if (mainWindowRect != value)
                {
                    mainWindowRect = value;
                    MarkChanged();
                    RaisePropertyChanged(nameof(MainWindowRect));
                }
            }
        }

        /// <summary>
        /// Returns half the screen's working-area width at full working-area height, centred
        /// horizontally and aligned to its top, and then clamped to the window's screen. With a
        /// 1920x1040 working area at the origin, the width is 960, the height 1040, the left edge 0
        /// + (1920 - 960) / 2 = 480 and the top 0.
        /// </summary>
        public static WindowRect GetFirstRunMainWindowRect(Window window)
        {
            try
            {
                WindowInteropHelper helper = new WindowInteropHelper(window);
                // The screen is taken from the window's native handle, so on a multi-monitor setup
                // the layout follows the monitor the window is on.
                Screen screen = Screen.FromHandle(helper.Handle);
                int windowWidth = screen.WorkingArea.Width / 2;
                int windowHeight = screen.WorkingArea.Height;
                WindowRect rect = new WindowRect(
                    false,
                    new Point(screen.WorkingArea.Left + (screen.WorkingArea.Width - windowWidth) / 2, screen.WorkingArea.Top),
                    new Size(windowWidth, windowHeight));
                return rect.ClampToScreenOf(window);
            }
            catch (Exception ex)
            {
                // Any failure is logged and turned into null, which Save treats as having no
                // window rectangle to write.
                Log.Warn("Failed to determine first run window size!", ex);
                return null;
            }
        }

        /// <summary>
        /// Private, yet still saved and loaded, so it round-trips through the file.
        /// </summary>
        private bool AutoDetectAnemometer
        {
            get
            {
                ThrowIfDisposed();

                return autoDetectAnemometer;
            }
            set
            {
                ThrowIfDisposed();

                if (autoDetectAnemometer != value)
                {
                    autoDetectAnemometer = value;
                    MarkChanged();
                    RaisePropertyChanged(nameof(AutoDetectAnemometer));
                }
            }
        }

        public bool ShowCorruptFileWarningMessageBox
        {
            get
            {
                ThrowIfDisposed();

                return _showCorruptFileWarningMessageBox;
            }
            set
            {
                ThrowIfDisposed();

                if (_showCorruptFileWarningMessageBox != value)
                {
                    _showCorruptFileWarningMessageBox = value;
                    MarkChanged();
                    RaisePropertyChanged(nameof(ShowCorruptFileWarningMessageBox));
                }
            }
        }

        public TimeSpan CompassDuration
        {
            get
            {
                ThrowIfDisposed();

                return _compassDuration;
            }
            set
            {
                ThrowIfDisposed();

                // Unlike the other time spans this one is not truncated before the check; any
                // positive span is accepted.
                if (value <= TimeSpan.Zero)
                {
                    throw new ArgumentOutOfRangeException(nameof(value)).Store("value", value);
                }

                if (_compassDuration == value)
                {
                    return;
                }

                _compassDuration = value;
                MarkChanged();
                RaisePropertyChanged(nameof(CompassDuration));
            }
        }

        /// <summary>
        /// Debug only! (Hidden)
        /// </summary>
        public static bool ShowParsingErrors
        {
            get
            {
                // Index 0 of GetCommandLineArgs is the program itself, so the scan starts at 1;
                // the arguments are read again on every access.
                string[] args = Environment.GetCommandLineArgs();
                for (int i = 1; i < args.Length; i++)
                {
                    // The match ignores case and surrounding whitespace, so " --SHOWPARSINGERRORS"
                    // also enables the flag.
                    if (string.Equals("--showParsingErrors", args[i]?.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Debug only! (Hidden)
        /// </summary>
        public static string HostUrlOverride
        {
            get
            {
                string[] args = Environment.GetCommandLineArgs();
                for (int i = 1; i < args.Length; i++)
                {
                    // The value is the argument after the first "--host" that has one; a trailing
                    // "--host" with nothing after it is skipped and the result stays null.
                    if (string.Equals("--host", args[i]?.Trim(), StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                    {
                        return args[i + 1]?.Trim();
                    }
                }

                return null;
            }
        }

        public static string InitialProjectPath
        {
            get
            {
                string[] args = Environment.GetCommandLineArgs();
                for (int i = 1; i < args.Length; i++)
                {
                    // The first argument with an ".fdr" extension (any case) that names an
                    // existing file wins, and it is returned as a full path so a relative argument
                    // is resolved against the current directory.
                    if (string.Equals(".fdr", Path.GetExtension(args[i]), StringComparison.OrdinalIgnoreCase) &&
                        File.Exists(args[i]))
                    {
                        return Path.GetFullPath(args[i]);
                    }
                }

                return null;
            }
        }
    }
}
