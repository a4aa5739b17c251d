/*
 * Turns a computed ModelResult into a results screen: two scatter charts of root inclination and
 * trunk strain against wind pressure, each with a fitted line, plus summary strings, safety-factor
 * risk labels and warning messages. Assigning ModelResult drives everything. The three Initialize
 * methods called by the constructor register actions in PropertyChangedActions, so a new result
 * rebuilds the charts, refreshes dependent strings and commands, and recomputes the safety-factor
 * status. IsRootPlotVisible switches the summary figures between root and trunk data. Save exports
 * the data points as xlsx or csv, or writes a PNG screenshot of the view, after a save dialog and
 * a file lock. The nested ErrorMessageViewModel supplies shared static messages whose suffixes are
 * rewritten on each status update, and a language change re-raises ModelResult so these parts
 * rebuild in the new language.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CalvoRa.Controls;
using CalvoRa.Model.Common;
using CalvoRa.Model.Common.Project;
using CalvoRa.Views;
using Zennorio.Translation2;
using Zennorio.Utils;
using MahApps.Metro.IconPacks;
using Mechanical3.Core;
using Mechanical3.MVVM;
using OfficeOpenXml;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using DataPoint = CalvoRa.Model.Common.DataPoint;

namespace CalvoRa.ViewModels
{
    public partial class ResultsViewModel : PropertyChangedBase, ITranslationChangeHandler
    {
        /// <summary>
        /// Supplies the owner window for error boxes, the current view used for screenshots, and
        /// the navigation back to the time-range input.
        /// </summary>
        private readonly MainViewModel mainVM;
        /// <summary>
        /// Source of the project settings (RalriVio flags, reference wind speed, out-of-leaf) and
        /// of the data-source durations checked in the safety-factor status; its IsDisposed flag
        /// stops language-change refreshes.
        /// </summary>
        private readonly ProjectViewModel projectVM;
        /// <summary>
        /// Holds the dependency registrations made by the Initialize methods; a change notification
        /// for one property runs the actions registered for it, which is how a new ModelResult fans
        /// out to plots, strings and commands.
        /// </summary>
        private readonly PropertyChangedActions propertyChanged;
        private ModelResult modelResult;
        private DateTime startTimestamp;
        /// <summary>
        /// Null means the risk could not be judged; UpdateCombinedSafetyFactorStatus writes it and
        /// RootSafetyFactorRiskString turns null into the unknown label.
        /// </summary>
        private SafetyFactorRisk? rootSafetyFactorRisk;
        private SafetyFactorRisk? trunkSafetyFactorRisk;
        /// <summary>
        /// Chooses whether the summary values (critical pressure, speed, correlation) come from the
        /// root or the trunk analysis; it starts as root.
        /// </summary>
        private bool isRootPlotVisible = true;

        /// <summary>
        /// Both arguments must be non-null. The three Initialize calls run before any ModelResult
        /// is assigned, so every registration is in place when the first result arrives;
        /// InitializePlot reads IsRalriVio, so projectVM.Project and its RalriVio settings must
        /// already exist here.
        /// </summary>
        public ResultsViewModel(MainViewModel main, ProjectViewModel proj)
        {
            if (main.NullReference())
            {
                throw new ArgumentNullException(nameof(main)).StoreFileLine();
            }

            if (proj.NullReference())
            {
                throw new ArgumentNullException(nameof(proj)).StoreFileLine();
            }

            this.mainVM = main;
            this.projectVM = proj;
            this.propertyChanged = new PropertyChangedActions();
            ShowInputViewCommand = new DelegateCommand(() => mainVM.ShowTimeRangeSelectorView(true));

            InitializeInclinometer();
            InitializePlot();
            InitializeDetails();

            // Subscribing makes AfterLanguageChange run after each language switch.
            Translation.Current.Subscribe(this);
        }

        /// <summary>
        /// Assigning a different reference raises the change, which runs every action registered on
        /// ModelResult: plot rebuild, safety-factor recomputation, GPS link and summary refreshes.
        /// Re-assigning the same instance raises nothing and runs none of them.
        /// </summary>
        public ModelResult ModelResult
        {
            get { return modelResult; }
            set
            {
                if (modelResult != value)
                {
                    modelResult = value;
                    RaisePropertyChanged();
                }
            }
        }
        public DelegateCommand ShowInputViewCommand { get; }
        public RalriVioProject Project => projectVM.Project;

        #region Plot

        /// <summary>
        /// On change, the registrations in InitializePlot re-raise the three summary properties so
        /// they switch between root and trunk figures; the chart models themselves are not rebuilt.
        /// </summary>
        public bool IsRootPlotVisible
        {
            get { return isRootPlotVisible; }
            set
            {
                if (isRootPlotVisible != value)
                {
                    isRootPlotVisible = value;
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// Replaced by new instances in UpdatePlotModels and announced there by name, because the
        /// private setter raises nothing.
        /// </summary>
        public PlotModel RootPlotModel { get; private set; }
        public PlotModel TrunkPlotModel { get; private set; }

        /// <summary>
        /// Builds one chart from ModelResult.AllDataPoints: convertPoint maps a data point to (x,
        /// y), positions listed in outlierIndexes go to a separate hollow-marker series, and
        /// getLineY gives the fitted line drawn from the origin to the right edge. ModelResult must
        /// be set and hold at least one point, since both axis maxima use Max over all points.
        /// </summary>
        private PlotModel CreatePlot(Func<DataPoint, OxyPlot.DataPoint> convertPoint, int[] outlierIndexes, string verticalAxisTitle, Func<double, double> getLineY, Func<double, string> getYLabel = null)
        {
            PlotModel plotModel = new PlotModel();
            plotModel.LegendOrientation = LegendOrientation.Horizontal;
            plotModel.LegendPlacement = LegendPlacement.Outside;
            plotModel.LegendPosition = LegendPosition.RightTop;

            // Vertical axis configuration
            LinearAxis verticalAxis = new LinearAxis
            {
                Position = AxisPosition.Left,
                Title = verticalAxisTitle,
                Minimum = 0,
                Maximum = ModelResult.AllDataPoints.Select(data => convertPoint(data).Y).Max() * 1.06,
                IsPanEnabled = false,
                IsZoomEnabled = false
            };

            // The vertical axis runs from zero to 6 % above the highest y value, e.g. a highest
            // inclination of 2.0 gives an axis top of 2.12; panning and zooming are off so the
            // range stays fixed. The optional formatter replaces the default tick labels.
            if (getYLabel != null)
            {
                verticalAxis.LabelFormatter = getYLabel;
            }

            verticalAxis.AxisTitleDistance = 12;
            verticalAxis.IntervalLength = 15;
            plotModel.Axes.Add(verticalAxis);

            // Horizontal axis configuration
            LinearAxis horizontalAxis = new LinearAxis
            {
                Position = AxisPosition.Bottom,
                Title = $"{Translation.Current.Get("ResultsView", "ChartWindPressureAxisLabel")} {Translation.Current.Get("Units", "Pascal")}",
                Minimum = 0,
                Maximum = ModelResult.AllDataPoints.Select(data => convertPoint(data).X).Max() * 1.02,
                IsPanEnabled = false,
                IsZoomEnabled = false
            };
            // The horizontal axis spans zero to 2 % above the highest wind pressure, e.g. 500 Pa
            // gives 510 Pa; that maximum is also where the fitted line ends.
            horizontalAxis.IntervalLength = 30;

            plotModel.Axes.Add(horizontalAxis);

            // Normal points series
            ScatterSeries pointSeries = new ScatterSeries();
            pointSeries.MarkerType = MarkerType.Circle;
            pointSeries.MarkerSize = 3;
            pointSeries.MarkerFill = OxyColors.DarkGray;
            pointSeries.Title = Translation.Current.Get("ResultsView", "ChartMeasurementsDataLabel");
            // The tracker text shows the series title, the pressure, the wind speed carried by
            // each point and the y value with four decimals; the wind-speed label is fixed text
            // while the other labels come from the axis titles.
            pointSeries.TrackerFormatString = "{0}\n{1}: {2:F0}\nWind speed (km/h): {6:F0}\n{3}: {4:F4}";
            
            // Loops by index because outlierIndexes holds positions in AllDataPoints; Contains
            // scans the index array once per point, so the work grows with points times outliers.
            for (int i = 0; i < ModelResult.AllDataPoints.Length; i++)
            {
                if (!outlierIndexes.Contains(i))
                {
                    OxyPlot.DataPoint dataPoint = convertPoint(ModelResult.AllDataPoints[i]);
                    // The value slot of each ScatterPoint carries the wind speed converted from
                    // the x coordinate, which is the wind pressure; the size is NaN so the series
                    // marker size applies.
                    pointSeries.Points.Add(new ScatterPoint(dataPoint.X, dataPoint.Y, double.NaN, AnemometerData.GetWindSpeedInKmh(dataPoint.X)));
                }
            }

            plotModel.Series.Add(pointSeries);

            // Outlier points series
            ScatterSeries outlierSeries = new ScatterSeries();
            // Outliers get hollow markers and stay out of the legend, but share the tracker text
            // so hovering shows the same fields.
            outlierSeries.MarkerType = MarkerType.Circle;
            outlierSeries.MarkerSize = 3;
            outlierSeries.MarkerFill = OxyColors.Transparent;
            outlierSeries.MarkerStroke = OxyColor.FromRgb(138, 153, 168);
            outlierSeries.MarkerStrokeThickness = 0.75;
            outlierSeries.RenderInLegend = false;
            outlierSeries.TrackerFormatString = pointSeries.TrackerFormatString;

            // Iterates the outlier positions directly; each must lie inside AllDataPoints.
            foreach (DataPoint data in outlierIndexes.Select(index => ModelResult.AllDataPoints[index]))
            {
                OxyPlot.DataPoint dataPoint = convertPoint(data);
                outlierSeries.Points.Add(new ScatterPoint(dataPoint.X, dataPoint.Y, double.NaN, AnemometerData.GetWindSpeedInKmh(dataPoint.X)));
            }

            plotModel.Series.Add(outlierSeries);

            // Line series
            LineSeries lineSeries = new LineSeries();
            lineSeries.Color = OxyColor.FromRgb(65, 177, 225);
            lineSeries.StrokeThickness = 2;
            lineSeries.LineStyle = LineStyle.Solid;
            lineSeries.MarkerType = MarkerType.None;
            lineSeries.Title = Translation.Current.Get("ResultsView", "ChartEstimationDataLabel");
            lineSeries.CanTrackerInterpolatePoints = true;
            lineSeries.TrackerFormatString = "{0}\n{1}: {2:F0}\n{3}: {4:F4}";
            // The fitted line is a proportional model y = slope·x, so two points, the origin and
            // the axis right edge, draw it completely; CanTrackerInterpolatePoints lets the
            // tracker report values between them.
            lineSeries.Points.Add(new OxyPlot.DataPoint(0, 0));
            lineSeries.Points.Add(new OxyPlot.DataPoint(horizontalAxis.Maximum, getLineY(horizontalAxis.Maximum)));
            plotModel.Series.Add(lineSeries);

            return plotModel;
        }

        /// <summary>
        /// Does nothing without a result, leaving the previous charts in place. The root chart
        /// plots inclination (Alpha) against wind pressure; the trunk chart plots strain multiplied
        /// by 1000, i.e. per mille.
        /// </summary>
        private void UpdatePlotModels()
        {
            if (ModelResult.NullReference())
            {
                return;
            }

            RootPlotModel = CreatePlot(
                convertPoint: dataPoint => new OxyPlot.DataPoint(dataPoint.WindPressureInPa, dataPoint.Alpha),
                outlierIndexes: ModelResult.RootOutlierIndexes,
                verticalAxisTitle: $"{Translation.Current.Get("ResultsView", "ChartInclinationAxisLabel")} {Translation.Current.Get("Units", "Degree")}",
                getLineY: x => ModelResult.RootLineSlope * x,
                getYLabel: deg => string.Format(Translation.Current.NumberCulture, "{0:0.000}°", deg));
            // Strain is nullable: multiplying keeps null and GetValueOrDefault turns it into NaN.
            // The fitted line uses the same factor of 1000, e.g. slope 0.00001 at 510 Pa gives
            // 0.0051, drawn as 5.1 ‰.
            TrunkPlotModel = CreatePlot(
                convertPoint: dataPoint => new OxyPlot.DataPoint(dataPoint.WindPressureInPa, (dataPoint.Strain * 1000).GetValueOrDefault(double.NaN)),
                outlierIndexes: ModelResult.TrunkOutlierIndexes,
                verticalAxisTitle: "Strain (‰)",
                getLineY: x => ModelResult.TrunkLineSlope * x * 1000,
                getYLabel: strain => string.Format(Translation.Current.NumberCulture, "{0:0.00}", strain));
            // Both charts are new objects, so raising both names makes the view pick up the new
            // instances.
            RaisePropertyChanged(nameof(RootPlotModel));
            RaisePropertyChanged(nameof(TrunkPlotModel));
        }

        /// <summary>
        /// Sets up the save command and the dependencies on ModelResult and IsRootPlotVisible; it
        /// runs once from the constructor, before any result exists.
        /// </summary>
        private void InitializePlot()
        {
            // Without RalriVio only the root chart applies, so it is forced visible.
            if (!IsRalriVio)
            {
                IsRootPlotVisible = true;
            }

            // Save plot data
            SavePlotDataCommand = new DelegateCommand(
                saveResult =>
                {
                    // The command parameter is the extension string (".xlsx", ".csv" or ".png")
                    // that selects the format in Save. Any exception from Save, including an
                    // unknown extension, goes to MechanicalApp.EnqueueException instead of
                    // propagating, and the command can run only while a ModelResult exists.
                    try
                    {
                        Save(saveResult as string);
                    }
                    catch (Exception ex)
                    {
                        MechanicalApp.EnqueueException(ex);
                    }
                },
                obj => ModelResult.NotNullReference());

            // Update commands
            propertyChanged.Register(this, nameof(ModelResult), () => SavePlotDataCommand.RaiseCanExecuteChanged());

            // Update appearance
            propertyChanged.Register(this, nameof(ModelResult), () => RaisePropertyChanged(nameof(CriticalWindPressureString)));
            propertyChanged.Register(this, nameof(ModelResult), () => RaisePropertyChanged(nameof(CriticalWindSpeedString)));
            propertyChanged.Register(this, nameof(ModelResult), () => RaisePropertyChanged(nameof(CorrelationCoefficient)));
            // The plots rebuild on each new ModelResult; the summary strings are raised both on
            // ModelResult and on IsRootPlotVisible because their getters read both.
            propertyChanged.Register(this, nameof(ModelResult), UpdatePlotModels);
            propertyChanged.Register(this, nameof(IsRootPlotVisible), () => RaisePropertyChanged(nameof(CriticalWindPressureString)));
            propertyChanged.Register(this, nameof(IsRootPlotVisible), () => RaisePropertyChanged(nameof(CriticalWindSpeedString)));
            propertyChanged.Register(this, nameof(IsRootPlotVisible), () => RaisePropertyChanged(nameof(CorrelationCoefficient)));

            // The chart status starts as OK with no error message.
            SetPlotStatus(BoxStatus.OK);
        }

        #region Save Export

        public DelegateCommand SavePlotDataCommand { get; private set; }

        /// <summary>
        /// The three export labels are composed from translated text and are re-raised in
        /// AfterLanguageChange.
        /// </summary>
        public string ExportExcelText => $"{Translation.Current.Get("ResultsView", "ExportMenu_DataPoints")} (Excel: *.xlsx)";
        public string ExportCsvText
        {
            get
            {
                string data = Translation.Current.Get("ResultsView", "ExportMenu_DataPoints");
                string text = Translation.Current.Get("ResultsView", "ExportMenu_Text");
                return $"{data} ({text}: *.csv)";
            }
        }
        public string ExportScreenshotText
        {
            get
            {
                string screenshot = Translation.Current.Get("ResultsView", "ExportMenu_Screenshot");
                string image = Translation.Current.Get("ResultsView", "ExportMenu_Image");
                return $"{screenshot} ({image}: *.png)";
            }
        }

        /// <summary>
        /// Steps run in order: pick the dialog filter by extension, ask for a file name, lock the
        /// file, write the chosen format, then open spreadsheet outputs in the default app.
        /// Cancelling the dialog returns without writing anything.
        /// </summary>
        private void Save(string fileExtension)
        {
            string filter;
            bool saveAsExcel = false;
            bool saveAsCsv = false;
            bool saveAsPng = false;
            if (string.Equals(fileExtension, ".xlsx", StringComparison.OrdinalIgnoreCase))
            {
                filter = "Microsoft Excel 2007-2013 (*.xlsx)|*.xlsx";
                saveAsExcel = true;
            }
            else if (string.Equals(fileExtension, ".csv", StringComparison.OrdinalIgnoreCase))
            {
                filter = $"{Translation.Current.Get("ResultsView", "ExportMenu_TextFile")} (*.csv)|*.csv";
                saveAsCsv = true;
            }
            else if (string.Equals(fileExtension, ".png", StringComparison.OrdinalIgnoreCase))
            {
                filter = $"{Translation.Current.Get("ResultsView", "ExportMenu_Screenshot")} (*.png)|*.png";
                saveAsPng = true;
            }
            else
            {
                // An unknown extension throws before any dialog opens; the command handler catches
                // and enqueues it.
                throw new ArgumentException($"Unknown file extension: \"{fileExtension}\"!");
            }

            bool result = WindowsDialog.SaveFileDialog(Translation.Current.Get("ResultsView", "ChartSaveDialog_Title"), filter, out string fileName, out int filterIndex);
            if (!result)
            {
                return;
            }

            // The chosen name may lack the extension, in which case it is appended, e.g. "results"
            // becomes "results.csv".
            if (!fileName.EndsWith(fileExtension, StringComparison.OrdinalIgnoreCase))
            {
                fileName += fileExtension;
            }

            // Normalized to an absolute path before locking.
            fileName = Path.GetFullPath(fileName);
            FileLocker locker;
            try
            {
                // Locks the file for creation with read sharing, so other programs can read but
                // not write it while it is saved.
                locker = FileLocker.Lock(fileName, FileMode.Create, false, false, true, false, FileShare.Read);
            }
            catch (Exception ex)
            {
                // Only a user-facing IO error found anywhere in the exception chain is shown, as a
                // message box with the OS text; any other failure is rethrown to the command
                // handler.
                FileLocker.UserFacingIOException locked = ex.FindFirstException<FileLocker.UserFacingIOException>();
                if (locked.NullReference())
                {
                    throw;
                }

                MessageBox.Show(mainVM.MainWindow, locked.OsErrorMessage, Translation.Current.Get("Common", "Error"), MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            // The locker and the stream from SimulateCreate are both disposed after writing,
            // whichever format was chosen.
            using (locker)
            {
                using (Stream stream = locker.SimulateCreate())
                {
                    if (saveAsExcel)
                    {
                        SaveExcel(stream);
                    }
                    else if (saveAsCsv)
                    {
                        SaveCsv(stream);
                    }
                    else if (saveAsPng)
                    {
                        SaveScreenshot(stream);
                    }
                }
            }

            // Only data exports are opened afterwards; screenshots are not.
            if (saveAsExcel || saveAsCsv)
            {
                TimeRangeSelectorViewModel.OpenUsingDefaultApp(fileName);
            }
        }

        /// <summary>
        /// Writes one worksheet: a header row, then one row per data point from row 2 in
        /// AllDataPoints order. The outlier columns hold 1 when the point's index is in the root or
        /// trunk outlier list, else 0; a missing strain is written as NaN.
        /// </summary>
        private void SaveExcel(Stream fileStream)
        {
            using (ExcelPackage pkg = new ExcelPackage(fileStream))
            {
                ExcelWorksheet sheet = pkg.Workbook.Worksheets.Add("Plot data");

                // Add column titles
                sheet.Cells[1, 1].Value = Translation.Current.Get("ResultsView", "ChartWindPressureAxisLabel");
                sheet.Cells[1, 2].Value = Translation.Current.Get("ResultsView", "ChartInclinationAxisLabel");
                sheet.Cells[1, 3].Value = "strain";
                sheet.Cells[1, 4].Value = "root outlier";
                sheet.Cells[1, 5].Value = "trunk outlier";

                // Add data points
                int row = 2;
                for (int i = 0; i < ModelResult.AllDataPoints.Length; i++)
                {
                    DataPoint data = ModelResult.AllDataPoints[i];

                    sheet.Cells[row, 1].Value = data.WindPressureInPa;
                    sheet.Cells[row, 2].Value = data.Alpha;
                    sheet.Cells[row, 3].Value = data.Strain.GetValueOrDefault(double.NaN);
                    sheet.Cells[row, 4].Value = ModelResult.RootOutlierIndexes.Contains(i) ? 1 : 0;
                    sheet.Cells[row, 5].Value = ModelResult.TrunkOutlierIndexes.Contains(i) ? 1 : 0;

                    ++row;
                }

                // Set column width
                sheet.Column(1).AutoFit(20);
                // AutoFit with 20 gives the first three columns a minimum width of 20.
                sheet.Column(2).AutoFit(20);
                sheet.Column(3).AutoFit(20);

                // Save
                pkg.Save();
            }
        }

        private void SaveCsv(Stream fileStream)
        {
            // The current culture drives the CsvHelper configuration and the number text, so a
            // culture with a decimal comma writes commas in numbers. LeaveOpen false makes
            // disposing the writer close the file stream as well.
            var config = new CsvHelper.Configuration.CsvConfiguration(CultureInfo.CurrentCulture)
            {
                LeaveOpen = false
            };

            using (var writer = new CsvHelper.CsvWriter(new StreamWriter(fileStream), config))
            {
                // Add column titles
                writer.WriteField(Translation.Current.Get("ResultsView", "ChartWindPressureAxisLabel"));
                writer.WriteField(Translation.Current.Get("ResultsView", "ChartInclinationAxisLabel"));
                writer.WriteField("strain");
                writer.WriteField("root outlier");
                writer.WriteField("trunk outlier");

                // Add data points
                for (int i = 0; i < ModelResult.AllDataPoints.Length; i++)
                {
                    DataPoint data = ModelResult.AllDataPoints[i];

                    // NextRecord comes before each data row, so it first ends the header row and
                    // then each previous data row.
                    writer.NextRecord();
                    // The "R" round-trip format writes doubles with enough digits to parse back to
                    // the same value.
                    writer.WriteField(data.WindPressureInPa.ToString("R", CultureInfo.CurrentCulture));
                    writer.WriteField(data.Alpha.ToString("R", CultureInfo.CurrentCulture));
                    // A null or NaN strain leaves an empty field instead of a number.
                    if (double.IsNaN(data.Strain.GetValueOrDefault(double.NaN)))
                    {
                        writer.WriteField(string.Empty);
                    }
                    else
                    {
                        writer.WriteField(data.Strain.Value.ToString("R", CultureInfo.CurrentCulture));
                    }

                    writer.WriteField(ModelResult.RootOutlierIndexes.Contains(i) ? "1" : "0");
                    writer.WriteField(ModelResult.TrunkOutlierIndexes.Contains(i) ? "1" : "0");
                }
            }
        }

        /// <summary>
        /// Renders the whole content of the results view's scroll viewer, including parts scrolled
        /// out of sight, into a PNG at device resolution. Returns without writing if the scroll
        /// viewer has no UIElement content.
        /// </summary>
        private void SaveScreenshot(Stream fileStream)
        {
            ScrollViewer viewer = ((ResultsView)mainVM.CurrentView)?.scrollViewer;
            if (!(viewer?.Content is System.Windows.UIElement view))
            {
                return;
            }

            // Find DPI ratio
            PresentationSource source = PresentationSource.FromVisual(view);
            // Scale factors stay at 1 when the element has no presentation source.
            double dpiX = 1.0;
            double dpiY = 1.0;
            if (source != null)
            {
                // M11 and M22 of TransformToDevice are the horizontal and vertical DIP-to-pixel
                // ratios, e.g. 1.5 on a 144 DPI screen.
                dpiX = source.CompositionTarget.TransformToDevice.M11;
                dpiY = source.CompositionTarget.TransformToDevice.M22;
            }

            // Render the entire scroll viewer content
            Rect rect = new Rect(0, 0, view.RenderSize.Width, viewer.ExtentHeight);
            // Width is the rendered width and height the full scroll extent; at ratio 1.5 an 800 ×
            // 2000 DIP area becomes a 1200 × 3000 pixel bitmap. The bitmap is created at 96 DPI
            // and the drawing is scaled by the same ratios so the content fills those pixels.
            int totalWidth = (int)Math.Ceiling(rect.Width * dpiX);
            int totalHeight = (int)Math.Ceiling(rect.Height * dpiY);
            RenderTargetBitmap rtb = new RenderTargetBitmap(totalWidth, totalHeight, 96.0, 96.0, PixelFormats.Pbgra32);
            DrawingVisual dv = new DrawingVisual();
            using (DrawingContext ctx = dv.RenderOpen())
            {
                ctx.PushTransform(new ScaleTransform(dpiX, dpiY));

                // A white rectangle is drawn first so areas the view leaves transparent come out
                // white in the PNG.
                Brush brush = Brushes.White;
                ctx.DrawRectangle(brush, null, rect);

                // A VisualBrush with Stretch.None paints the view at its own size, so content
                // beyond the viewport is included up to the extent height.
                VisualBrush vb = new VisualBrush(view);
                vb.Stretch = Stretch.None;
                ctx.DrawRectangle(vb, null, rect);
            }

            rtb.Render(dv);

            // Save as PNG
            PngBitmapEncoder pngImage = new PngBitmapEncoder();
            pngImage.Frames.Add(BitmapFrame.Create(rtb));
            pngImage.Save(fileStream);
        }

        #endregion

        /// <summary>
        /// Shows the root or the trunk critical pressure and its error, chosen by
        /// IsRootPlotVisible; a missing result or value becomes NaN and is formatted rather than
        /// throwing.
        /// </summary>
        public string CriticalWindPressureString
        {
            get
            {
                double? measured = IsRootPlotVisible ? ModelResult?.RootCriticalWindPressureInPa : ModelResult?.TrunkCriticalWindPressureInPa;
                double? error = IsRootPlotVisible ? ModelResult?.RootCriticalWindPressureError : ModelResult?.TrunkCriticalWindPressureError;
                return string.Format(Translation.Current.NumberCulture, "{0:F0} ± {1:F0} Pa", measured.GetValueOrDefault(double.NaN), error.GetValueOrDefault(double.NaN));
            }
        }

        public string CriticalWindSpeedString
        {
            get
            {
                double? measured = IsRootPlotVisible ? ModelResult?.RootCriticalWindPressureInPa : ModelResult?.TrunkCriticalWindPressureInPa;
                double? error = IsRootPlotVisible ? ModelResult?.RootCriticalWindPressureError : ModelResult?.TrunkCriticalWindPressureError;
                // Each of the two pressures is passed through GetWindSpeedInKmh on its own, so the
                // ± figure is the speed that matches the error pressure.
                return string.Format(Translation.Current.NumberCulture, "{0:F0} ± {1:F0} km/h",
                    AnemometerData.GetWindSpeedInKmh(measured.GetValueOrDefault(double.NaN)),
                    AnemometerData.GetWindSpeedInKmh(error.GetValueOrDefault(double.NaN)));
            }
        }

        /// <summary>
        /// Reads ModelResult without a null check, so a result must exist whenever it is read.
        /// </summary>
        public double CorrelationCoefficient => IsRootPlotVisible ? ModelResult.RootCorrelationCoefficient : ModelResult.TrunkCorrelationCoefficient;

        /// <summary>
        /// Converts the project's reference wind speed into pressure with the same anemometer
        /// conversion the charts use.
        /// </summary>
        public double ReferenceWindPressure => AnemometerData.GetWindPressureInPa(Project.RalriVio.ReferenceWindSpeedInKmh);

        public BoxStatus PlotStatus { get; private set; }
        public ErrorMessageViewModel PlotErrorVM { get; private set; }

        /// <summary>
        /// Raises notifications only for the parts that actually change; omitting the error model
        /// clears PlotErrorVM.
        /// </summary>
        private void SetPlotStatus(BoxStatus status, ErrorMessageViewModel errorVM = null)
        {
            if (PlotStatus != status)
            {
                PlotStatus = status;
                RaisePropertyChanged(nameof(PlotStatus));
            }

            if (PlotErrorVM != errorVM)
            {
                PlotErrorVM = errorVM;
                RaisePropertyChanged(nameof(PlotErrorVM));
            }
        }

        #endregion

        #region Incliominter

        /// <summary>
        /// The registrations chain: a new ModelResult raises GpsURL, and GpsURL's actions refresh
        /// the command's executability and then the link text, which itself reads CanExecute.
        /// </summary>
        private void InitializeInclinometer()
        {
            // Open Google maps
            propertyChanged.Register(this, nameof(ModelResult), () => RaisePropertyChanged(nameof(GpsURL)));
            OpenGoogleMapsCommand = new DelegateCommand(
                () =>
                {
                    try
                    {
                        // Process.Start with a URL hands it to the system's default handler;
                        // failures are enqueued, not thrown.
                        Process.Start(GpsURL);
                    }
                    catch (Exception ex)
                    {
                        MechanicalApp.EnqueueException(ex);
                    }
                },
                () => !GpsURL.NullOrWhiteSpace());
            propertyChanged.Register(this, nameof(GpsURL), () => OpenGoogleMapsCommand.RaiseCanExecuteChanged());
            propertyChanged.Register(this, nameof(GpsURL), () => RaisePropertyChanged(nameof(GpsLinkText)));
        }

        /// <summary>
        /// Null when there is no result or no GPS position; the invariant culture keeps a decimal
        /// point in the coordinates whatever the UI language.
        /// </summary>
        public string GpsURL => ModelResult?.GPS.HasValue == true ? string.Format(CultureInfo.InvariantCulture, "http://maps.google.com/?q={0},{1}", ModelResult.GPS.Value.Latitude, ModelResult.GPS.Value.Longitude) : null;

        public DelegateCommand OpenGoogleMapsCommand { get; private set; }

        public string GpsLinkText => OpenGoogleMapsCommand.CanExecute(null)
            ? Translation.Current.Get("ResultsView", "GpsLink_Available")
            : Translation.Current.Get("ResultsView", "GpsLink_NotAvailable");
            
        #endregion

        #region Details

        /// <summary>
        /// Delegates to ModelResult without a null check.
        /// </summary>
        public double MaxWindSpeedInKmh => ModelResult.GetMaxWindSpeedInKmh();

        /// <summary>
        /// Unspecified kinds are rejected because ToLocalTime would treat them as UTC; UTC and
        /// local values are stored as local time, and the change is raised only when the local
        /// value differs.
        /// </summary>
        public DateTime StartTimestamp
        {
            get { return startTimestamp; }
            set
            {
                if (value.Kind == DateTimeKind.Unspecified)
                {
                    throw new ArgumentException("DateTimeKind.Unspecified is not acceptable!").Store(nameof(value), value);
                }

                value = value.ToLocalTime();
                if (startTimestamp != value)
                {
                    startTimestamp = value;
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// Throws when no result is set; otherwise formats the selected time range as hours and
        /// minutes.
        /// </summary>
        public string MeasurementDurationString
        {
            get
            {
                if (ModelResult == null)
                {
                    throw new InvalidOperationException("No model result!").StoreFileLine();
                }

                return ToHoursMinutesString(ModelResult.SelectedTimeRangeDuration);
            }
        }

        public string NearZeroWindMeasurementsString
        {
            get
            {
                if (ModelResult == null)
                {
                    throw new InvalidOperationException("No model result!").StoreFileLine();
                }

                // Rounds and clamps to 0–99, so 99.6 rounds to 100 and shows as 99 %, and a
                // negative value shows 0 %.
                int percent = Math.Max(0, Math.Min(99, (int)Math.Round(ModelResult.NearZeroWindPercentage)));
                return FormattableString.Invariant($"{percent} %");
            }
        }

        /// <summary>
        /// Splits the ticks into whole hours and the remainder below an hour; minutes are floored
        /// and seconds dropped. Example: 2 h 37 min 50 s gives "02:37"; 27 h 5 min gives "27:05"
        /// because TotalHours does not wrap at a day.
        /// </summary>
        private static string ToHoursMinutesString(TimeSpan duration)
        {
            long ticksRemainder = duration.Ticks % TimeSpan.TicksPerHour;
            long wholeTicks = duration.Ticks - ticksRemainder;
            return string.Format(
                Translation.Current.NumberCulture,
                "{0:00}:{1:00}",
                (int)TimeSpan.FromTicks(wholeTicks).TotalHours,
                (int)Math.Floor(TimeSpan.FromTicks(ticksRemainder).TotalMinutes));
        }

        #endregion

        #region Details

        /// <summary>
        /// Cleared and refilled by UpdateCombinedSafetyFactorStatus on every new result.
        /// </summary>
        public ErrorMessageCollection SafetyFactorErrorMessages { get; private set; }

        /// <summary>
        /// The risk properties have private setters that raise their own names; registering on
        /// those names refreshes the risk strings, so recomputing the status on a new ModelResult
        /// flows through to the labels.
        /// </summary>
        private void InitializeDetails()
        {
            // Initialize messages
            SafetyFactorErrorMessages = new ErrorMessageCollection();

            // Update safety factor status and number strings when the result changes
            propertyChanged.Register(this, nameof(RootSafetyFactorRisk), () => RaisePropertyChanged(nameof(RootSafetyFactorRiskString)));
            propertyChanged.Register(this, nameof(TrunkSafetyFactorRisk), () => RaisePropertyChanged(nameof(TrunkSafetyFactorRiskString)));
            propertyChanged.Register(this, nameof(ModelResult), UpdateCombinedSafetyFactorStatus);
            propertyChanged.Register(this, nameof(ModelResult), () => RaisePropertyChanged(nameof(RootSafetyFactorNumberString)));
            propertyChanged.Register(this, nameof(ModelResult), () => RaisePropertyChanged(nameof(TrunkSafetyFactorNumberString)));
        }

        #region Messages

        /// <summary>
        /// A message is either a catalog-and-key pair, looked up each time Message is read, or a
        /// fixed text. The static instances are shared by every ResultsViewModel, and their Suffix
        /// is rewritten on each status update, so the latest update decides the suffix shown.
        /// </summary>
        public class ErrorMessageViewModel : PropertyChangedBase, ITranslationChangeHandler
        {
            internal static readonly ErrorMessageViewModel Plot_LowCorrelation = new ErrorMessageViewModel("ResultsView", "GroupError_LowCorrelation", Severity.Error);
            internal static readonly ErrorMessageViewModel Plot_LowMaxWindSpeed = new ErrorMessageViewModel("ResultsView", "GroupError_LowMaxWindSpeed", Severity.Error);
            internal static readonly ErrorMessageViewModel Plot_LowAvgWindSpeed = new ErrorMessageViewModel("ResultsView", "GroupError_LowAvgWindSpeed", Severity.Error);

            internal static readonly ErrorMessageViewModel SafetyFactor_MergedDurationTooShort = new ErrorMessageViewModel("ResultsView", "Error_MergedDurationTooShort", Severity.Error);
            internal static readonly ErrorMessageViewModel SafetyFactor_ElastometerDurationTooShort = new ErrorMessageViewModel("ResultsView", "Error_ElastometerDurationTooShort", Severity.Error);
            internal static readonly ErrorMessageViewModel Plot_WindSpeedNearLowerLimit = new ErrorMessageViewModel("ResultsView", "GroupError_WindSpeedNearLowerLimit", Severity.Warning);
            internal static readonly ErrorMessageViewModel SafetyFactor_OutOfLeaf = new ErrorMessageViewModel("ResultsView", "GroupError_OutOfLeaf", Severity.Warning);
            internal static readonly ErrorMessageViewModel SafetyFactor_WindShadow = new ErrorMessageViewModel("ResultsView", "GroupError_WindShadow", Severity.Info);

            /// <summary>
            /// The only message built with fixed text, so it stays the same in every language.
            /// </summary>
            internal static readonly ErrorMessageViewModel SafetyFactor_NoResult = new ErrorMessageViewModel("No result found!", Severity.Error);

            /// <summary>
            /// Set once by the static constructor; the non-breaking spaces keep the speed and its
            /// unit together, giving text like " (12 km/h)".
            /// </summary>
            private static readonly string kmhSuffixFormat;

            private readonly string catalog;
            private readonly string key;
            private readonly string text;
            private string suffix = string.Empty;

            private ErrorMessageViewModel(string _catalog, string _key, Severity severity = Severity.Error)
            {
                this.catalog = _catalog;
                this.key = _key;
                this.text = null;
                this.Level = severity;
            }

            private ErrorMessageViewModel(string _text, Severity severity = Severity.Error)
            {
                this.catalog = null;
                this.key = null;
                this.text = _text;
                this.Level = severity;
            }

            public enum Severity
            {
                Error,
                Warning,
                Info
            }

            public Severity Level { get; }
            /// <summary>
            /// Errors and warnings share the warning icon; only Info gets its own icon, and any
            /// other Severity value throws.
            /// </summary>
            public PackIconModernKind IconKind
            {
                get
                {
                    switch (Level)
                    {
                        case Severity.Error: return PackIconModernKind.Warning;
                        case Severity.Warning: return PackIconModernKind.Warning;
                        case Severity.Info: return PackIconModernKind.Information;
                        default: throw new NotImplementedException();
                    }
                }
            }

            public string Message => MainText + this.Suffix;

            /// <summary>
            /// Fixed text wins; otherwise the catalog and key are looked up in the current language
            /// on each read.
            /// </summary>
            private string MainText => this.text ?? Translation.Current.Get(this.catalog, this.key);

            static ErrorMessageViewModel()
            {
                kmhSuffixFormat = " ({0:F0}\u00A0km\u00A0\u2044\u00A0h)";
            }

            /// <summary>
            /// The speed is formatted with no decimals in the current number culture, e.g. 12.6
            /// shows as 13.
            /// </summary>
            public void SetSpeedSuffix(double speedInKmh)
            {
                Suffix = string.Format(Translation.Current.NumberCulture, kmhSuffixFormat, speedInKmh);
            }

            /// <summary>
            /// The four conditions are mutually exclusive, so exactly one assigns; both false
            /// clears the suffix.
            /// </summary>
            public void SetRootTrunkSuffix(bool root, bool trunk)
            {
                string roots = Translation.Current.Get("ResultsView", "Root");
                string trunks = Translation.Current.Get("ResultsView", "Trunk");

                if (!root && !trunk) Suffix = string.Empty;
                if (root && !trunk) Suffix = $": {roots}";
                if (!root && trunk) Suffix = $": {trunks}";
                if (root && trunk) Suffix = $": {roots}, {trunks}";
            }

            #region Properties

            public string Suffix
            {
                get { return this.suffix; }
                set
                {
                    // The ordinal comparison skips redundant notifications; a real change also
                    // raises Message because Message includes the suffix.
                    if (string.Equals(this.suffix, value, StringComparison.Ordinal)) return;
                    this.suffix = value;
                    RaisePropertyChanged(nameof(Suffix));
                    RaisePropertyChanged(nameof(Message));
                }
            }

            #endregion

            #region ITranslationChangeHandler members

            public void BeforeLanguageChange()
            {
            }

            /// <summary>
            /// Message is re-raised so keyed texts are looked up again in the new language.
            /// </summary>
            public void AfterLanguageChange()
            {
                RaisePropertyChanged(nameof(Message));
            }

            #endregion
        }

        #endregion

        /// <summary>
        /// Reads the project flag; InitializePlot uses it to force the root chart visible.
        /// </summary>
        public bool IsRalriVio => Project.RalriVio.IsRalriVio;

        public SafetyFactorRisk? RootSafetyFactorRisk
        {
            get { return this.rootSafetyFactorRisk; }
            private set
            {
                if (this.rootSafetyFactorRisk != value)
                {
                    this.rootSafetyFactorRisk = value;
                    RaisePropertyChanged(nameof(RootSafetyFactorRisk));
                }
            }
        }
        public SafetyFactorRisk? TrunkSafetyFactorRisk
        {
            get { return this.trunkSafetyFactorRisk; }
            private set
            {
                if (this.trunkSafetyFactorRisk != value)
                {
                    this.trunkSafetyFactorRisk = value;
                    RaisePropertyChanged(nameof(TrunkSafetyFactorRisk));
                }
            }
        }

        /// <summary>
        /// Shows at most two decimals after the translated label, e.g. a factor of 1.456 shows as
        /// 1.46; a result must be set.
        /// </summary>
        public string RootSafetyFactorNumberString => string.Format(Translation.Current.NumberCulture, "{0}: {1:0.##}", Translation.Current.Get("ResultsView", "Root"), ModelResult.RootSafetyFactor);
        public string TrunkSafetyFactorNumberString => string.Format(Translation.Current.NumberCulture, "{0}: {1:0.##}", Translation.Current.Get("ResultsView", "Trunk"), ModelResult.TrunkSafetyFactor);
        /// <summary>
        /// Null without a result. An unset risk shows the unknown label, which is what appears
        /// whenever the status check rejected the root factor; enum values other than the three
        /// known ones throw.
        /// </summary>
        public string RootSafetyFactorRiskString
        {
            get
            {
                if (ModelResult.NullReference())
                {
                    return null;
                }

                if (this.RootSafetyFactorRisk.HasValue)
                {
                    switch (RootSafetyFactorRisk.Value)
                    {
                        case SafetyFactorRisk.High: return Translation.Current.Get("ResultsView", "SafetyFactorRisk_High");
                        case SafetyFactorRisk.Moderate: return Translation.Current.Get("ResultsView", "SafetyFactorRisk_Moderate");
                        case SafetyFactorRisk.Low: return Translation.Current.Get("ResultsView", "SafetyFactorRisk_Low");
                        default: throw new NotImplementedException().Store(nameof(ModelResult.RootSafetyFactorRisk), ModelResult.RootSafetyFactorRisk);
                    }
                }
                else
                {
                    return Translation.Current.Get("ResultsView", "SafetyFactorRisk_Unknown");
                }
            }
        }
        public string TrunkSafetyFactorRiskString
        {
            get
            {
                if (ModelResult.NullReference())
                {
                    return null;
                }

                if (TrunkSafetyFactorRisk.HasValue)
                {
                    switch (TrunkSafetyFactorRisk.Value)
                    {
                        case SafetyFactorRisk.High: return Translation.Current.Get("ResultsView", "SafetyFactorRisk_High");
                        case SafetyFactorRisk.Moderate: return Translation.Current.Get("ResultsView", "SafetyFactorRisk_Moderate");
                        case SafetyFactorRisk.Low: return Translation.Current.Get("ResultsView", "SafetyFactorRisk_Low");
                        default: throw (new NotImplementedException()).Store(nameof(ModelResult.TrunkSafetyFactorRisk), ModelResult.TrunkSafetyFactorRisk);
                    }
                }
                else
                {
                    return Translation.Current.Get("ResultsView", "SafetyFactorRisk_Unknown");
                }
            }
        }

        /// <summary>
        /// Rebuilds the message list from scratch, then uses two flags to decide whether each risk
        /// may be shown: isSafetyFactorValid gates RootSafetyFactorRisk and isSafetyFactorValidRoot
        /// gates TrunkSafetyFactorRisk. A risk is copied from ModelResult only if its flag survived
        /// every check and its factor is finite; otherwise it becomes null and is shown as unknown.
        /// </summary>
        private void UpdateCombinedSafetyFactorStatus()
        {
            #region Local methods

            bool IsValidSafetyFactor(double value)
            {
                // NaN and both infinities count as no usable factor.
                return !double.IsNaN(value) && !double.IsInfinity(value);
            }
            #endregion

            bool isSafetyFactorValid = true;
            bool isSafetyFactorValidRoot = true;

            // Update messages
            SafetyFactorErrorMessages.Clear();
            // Without a result only the no-result message is listed and both flags are cleared.
            if (ModelResult == null)
            {
                SafetyFactorErrorMessages.Add(ErrorMessageViewModel.SafetyFactor_NoResult);
                isSafetyFactorValid = false;
                isSafetyFactorValidRoot = false;
            }

            if (ModelResult != null)
            {
                // Check correlations
                bool isRootCorrelationLow = ModelResult.RootCorrelationCoefficient.IsLowCorrelationCoefficient();
                // A NaN trunk correlation is taken as no trunk data rather than low correlation,
                // so it neither adds the message nor clears a flag. A low root correlation clears
                // the root flag, and a low trunk correlation clears the trunk flag.
                bool isTrunkCorrelationLow = !double.IsNaN(ModelResult.TrunkCorrelationCoefficient) && ModelResult.TrunkCorrelationCoefficient.IsLowCorrelationCoefficient();
                if (isRootCorrelationLow) isSafetyFactorValid = false;
                if (isTrunkCorrelationLow) isSafetyFactorValidRoot = false;

                // Low correlation message
                if (isRootCorrelationLow || isTrunkCorrelationLow)
                {
                    // One shared message covers both cases; its suffix names which of root and
                    // trunk are affected, e.g. ": Root, Trunk" in the current language.
                    SafetyFactorErrorMessages.Add(ErrorMessageViewModel.Plot_LowCorrelation);
                    ErrorMessageViewModel.Plot_LowCorrelation.SetRootTrunkSuffix(isRootCorrelationLow, isTrunkCorrelationLow);
                }

                // Exceptional wind speeds messages
                if (ModelResult.HasLowAvgWindSpeed(out double avgWindSpeed))
                {
                    // The wind checks form one chain, so at most one wind message appears: a low
                    // average speed wins over a low maximum, and the near-lower-limit warning
                    // appears only when neither applies. Both low-speed cases clear both flags;
                    // the warning clears none.
                    ErrorMessageViewModel.Plot_LowAvgWindSpeed.SetSpeedSuffix(avgWindSpeed);
                    SafetyFactorErrorMessages.Add(ErrorMessageViewModel.Plot_LowAvgWindSpeed);
                    isSafetyFactorValid = false;
                    isSafetyFactorValidRoot = false;
                }
                else if (ModelResult.HasLowMaxWindPressure(out double maxWindPressure))
                {
                    // The maximum arrives as a pressure and is converted to km/h for the suffix.
                    ErrorMessageViewModel.Plot_LowMaxWindSpeed.SetSpeedSuffix(AnemometerData.GetWindSpeedInKmh(maxWindPressure));
                    SafetyFactorErrorMessages.Add(ErrorMessageViewModel.Plot_LowMaxWindSpeed);
                    isSafetyFactorValid = false;
                    isSafetyFactorValidRoot = false;
                }
                else if (ModelResult.HasWindSpeedNearLowerLimit())
                {
                    SafetyFactorErrorMessages.Add(ErrorMessageViewModel.Plot_WindSpeedNearLowerLimit);
                }

                // A too-short merged duration clears both flags. Only when it is long enough is
                // the elastometer duration checked, and that case clears only the trunk flag.
                if (ModelResult.HasTooShortMergedDuration())
                {
                    SafetyFactorErrorMessages.Add(ErrorMessageViewModel.SafetyFactor_MergedDurationTooShort);
                    isSafetyFactorValid = false;
                    isSafetyFactorValidRoot = false;
                }
                else if (projectVM.TimeRangeSelectorVM.DataSources.HasTooShortElastometerDuration)
                {
                    // Value is read without a HasValue check, so the data sources must supply a
                    // duration whenever they report it as too short; the suffix shows it as hh:mm.
                    TimeSpan duration = projectVM.TimeRangeSelectorVM.DataSources.InvalidElastometerDuration.Value;
                    ErrorMessageViewModel.SafetyFactor_ElastometerDurationTooShort.Suffix = $" ({ToHoursMinutesString(duration)})";
                    SafetyFactorErrorMessages.Add(ErrorMessageViewModel.SafetyFactor_ElastometerDurationTooShort);
                    isSafetyFactorValidRoot = false;
                }

                // Out-of-leaf and wind-shadow are notices only and never change the flags; the
                // wind-shadow notice is listed for every result.
                if (projectVM.Project.RalriVio.IsOutOfLeaf)
                {
                    SafetyFactorErrorMessages.Add(ErrorMessageViewModel.SafetyFactor_OutOfLeaf);
                }

                SafetyFactorErrorMessages.Add(ErrorMessageViewModel.SafetyFactor_WindShadow);
            }

            // Update risks
            RootSafetyFactorRisk = isSafetyFactorValid && IsValidSafetyFactor(ModelResult.RootSafetyFactor) ? ModelResult.RootSafetyFactorRisk : (SafetyFactorRisk?)null;
            // The trunk risk follows the trunk flag and the trunk factor in the same way the root
            // risk does on the line above.
            TrunkSafetyFactorRisk = isSafetyFactorValidRoot && IsValidSafetyFactor(ModelResult.TrunkSafetyFactor) ? ModelResult.TrunkSafetyFactorRisk : (SafetyFactorRisk?)null;
        }

        #endregion

        #region ITranslationChangeHandler members

        public void BeforeLanguageChange()
        {
        }

        /// <summary>
        /// Stops once the project view model is disposed. Raising ModelResult reruns every action
        /// registered on it, so the charts are rebuilt with translated titles, the messages and
        /// risks are recomputed, and the GPS and summary strings refresh. The remaining names cover
        /// the export labels, the number strings and the risk strings, which would otherwise not
        /// refresh when the recomputed risks are unchanged.
        /// </summary>
        public void AfterLanguageChange()
        {
            if (projectVM.IsDisposed)
            {
                return;
            }

            RaisePropertyChanged(nameof(ModelResult));
            RaisePropertyChanged(nameof(ExportExcelText));
            RaisePropertyChanged(nameof(ExportCsvText));
            RaisePropertyChanged(nameof(ExportScreenshotText));
            RaisePropertyChanged(nameof(RootSafetyFactorNumberString));
            RaisePropertyChanged(nameof(TrunkSafetyFactorNumberString));
            RaisePropertyChanged(nameof(RootSafetyFactorRiskString));
            RaisePropertyChanged(nameof(TrunkSafetyFactorRiskString));
        }

        #endregion
    }
}
