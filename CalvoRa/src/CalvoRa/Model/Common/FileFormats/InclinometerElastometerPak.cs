/*
 * Turns the parsed entries of a DDAR .pak file into inclinometer and elastometer samples through
 * two parsers built on DdarParser.ParserBase, each overriding OnPakFound. Both walk the entries
 * once in order and ignore every entry after a battery entry reports low voltage. The inclinometer
 * parser accepts INC, FI2, FI3 and MI entries and, when any MI entry was seen, smooths the whole
 * result with a three-point median. The elastometer parser converts ELA entries with the C1 and C2
 * calibration coefficients, EL2 entries without them, and pairs of device 0 and device 1 generic
 * frames into one sample each.
 */
using Zennorio.DDAR.DataTypes;
using static Zennorio.DDAR.DataTypes.GenericFrame.Payload;
using System;
using System.Collections.Generic;
using System.Threading;

namespace CalvoRa.Model.Common.FileFormats
{

    public static class InclinometerElastometerPak
    {

        #region Inclinometer
        public class InclinometerParser : DdarParser.ParserBase<InclinometerData>
        {
            public static string FormatName => "Zennorio Inclino-Elastometer / Inclinometer (PAK)";

            
            public InclinometerParser()
                : base(FormatName)
            {
            }

            protected override InclinometerData[] OnPakFound(IEnumerable<ParsedEntryData> entries,
                ParsingErrorCollection parsingErrors, string pakFilePath)
            {
                var resultList = new List<InclinometerData>();
                bool hasLowerVoltage = false;

                bool hasGenericFrame = false;
                
                // Once hasLowerVoltage is set the loop still runs but skips everything, so samples
                // after the first low battery reading are dropped while earlier ones are kept.
                foreach (var entry in entries)
                {
                    if (hasLowerVoltage)
                    {
                        continue;
                    }
                    switch (entry.Kind)
                    {
                        case ParsedDataKind.INC:
                            {
                                var incData = new InclinometerData(entry.Timestamp, entry.INC.X, entry.INC.Y);
                                resultList.Add(incData);
                            }
                            break;
                        case ParsedDataKind.FI2:
                            {
                                // FI2 and FI3 angles are cast to float to fit InclinometerData.
                                var incData = new InclinometerData(entry.Timestamp, (float)entry.FI2.Deg_X, (float)entry.FI2.Deg_Y);
                                resultList.Add(incData);
                            }
                            break;
                        case ParsedDataKind.FI3:
                            {
                                var incData = new InclinometerData(entry.Timestamp, (float)entry.FI3.Deg_X, (float)entry.FI3.Deg_Y);
                                resultList.Add(incData);
                            }
                            break;
                        case ParsedDataKind.MI:
                            {
                                var incData = new InclinometerData(entry.Timestamp, entry.MI.AccXDeg, entry.MI.AccYDeg);
                                resultList.Add(incData);
                                // A single MI entry switches the whole result to median filtering,
                                // including INC and FI entries from the same file.
                                hasGenericFrame = true;
                            }
                            break;
                        case ParsedDataKind.BAT:
                            // The threshold is fixed here at 5700 mV, unlike the elastometer
                            // parser, which relies on the entry's IsLowVoltage flag.
                            if (entry.BAT.VoltageInMV < 5700)
                            {
                                hasLowerVoltage = true;
                            }
                            break;
                        default:
                            continue;
                    }
                }

                // Median filtering shortens the result by two samples when there are at least
                // three.
                if (hasGenericFrame)
                {
                    return GetMedian3(resultList);
                }
                return resultList.ToArray();
            }
        }
        #endregion
        #region Elastometer

        public class ElastometerParser : DdarParser.ParserBase<ElastometerData>
        {
            public static string FormatName => "Zennorio Inclino-Elastometer / Elastometer (PAK)";
            

            // Strain 1,2; C1,2 approximation to polynom k variables
            private double c1 = double.NaN, c2 = double.NaN;
            /// <summary>
            /// Reads through Interlocked.CompareExchange, which swaps NaN for NaN and returns the
            /// current value either way, giving an atomic read of the double; the initial NaN means
            /// not yet set.
            /// </summary>
            public double C1 { get => Interlocked.CompareExchange(ref c1, double.NaN, double.NaN);
                set
                {
                    // Values rejected by the BIN elastometer's validity check throw
                    // ArgumentException, with the value printed in round-trip form using the
                    // invariant culture.
                    if (!InclinometerElastometerBin.ElastometerParser.IsValidCalibrationCoefficient(value))
                        throw new ArgumentException("Invalid value: " + value.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                    Interlocked.Exchange(ref c1, value);
                } }
            public double C2 { get => Interlocked.CompareExchange(ref c2, double.NaN, double.NaN);
                set
                {
                    if (!InclinometerElastometerBin.ElastometerParser.IsValidCalibrationCoefficient(value))
                        throw new ArgumentException("Invalid value: " + value.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                    Interlocked.Exchange(ref c2, value);
                } }

            public ElastometerParser()
                : base(FormatName)
            {
            }

            protected override ElastometerData[] OnPakFound(IEnumerable<ParsedEntryData> entries,
                ParsingErrorCollection parsingErrors, string pakFilePath)
            {
                double? C1call, C2call;
                C1call = null;
                C2call = null;
                LdcData? ldcInUm = null;

                var resultList = new List<ElastometerData>();
                bool hasLowerVoltage = false;
                foreach (var entry in entries)
                {
                    if (hasLowerVoltage)
                    {
                        continue;
                    }
                    switch (entry.Kind)
                    {
                        case ParsedDataKind.ELA:
                            // Coefficients are read once, at the first ELA entry, so one file is
                            // converted with a single consistent pair even if C1 or C2 changes
                            // during parsing; a file without ELA entries never needs them. If
                            // either is still NaN the parse throws.
                            if (!C1call.HasValue || !C2call.HasValue)
                            {
                                C1call = C1;
                                C2call = C2;
                                if (double.IsNaN(C1call.Value) || double.IsNaN(C2call.Value))
                                    throw new ArgumentException("Calibration coefficients not specified!");
                            }
                            var element = ElastometerData.FromRelativeStrain(entry.Timestamp,
                                InclinometerElastometerBin.ElastometerParser.ToStrain(C1call.Value, entry.ELA.RawStrain1), InclinometerElastometerBin.ElastometerParser.ToStrain(C2call.Value, entry.ELA.RawStrain2));
                            resultList.Add(element);
                            break;
                        case ParsedDataKind.EL2:
                            {
                                // EL2 entries are converted with the single-argument ToStrain,
                                // without calibration coefficients.
                                var elemetn = ElastometerData.FromRelativeStrain(entry.Timestamp,
                                    InclinometerElastometerBin.ElastometerParser.ToStrain(entry.EL2.Strain1), InclinometerElastometerBin.ElastometerParser.ToStrain(entry.EL2.Strain2));
                                resultList.Add(elemetn);
                            }
                            break;
                        case ParsedDataKind.GenericFrame:
                            // Do we have an UM sensor frame?
                            if (entry.GenericFrame.FrameType12bit != 0
                                || !entry.GenericFrame.HasValidPayload)
                            {
                                // Only frames of type 0 with a valid payload are used; all others
                                // are skipped.
                                break;
                            }
                            // Device 0 frames only store the latest LDC reading; each device 1
                            // frame then emits a sample pairing that stored Um with its own,
                            // stamped with the device 1 timestamp. Device 1 frames before any
                            // device 0 frame are ignored, a stored device 0 value is reused until
                            // replaced, and other device ids are ignored.
                            switch (entry.GenericFrame.DeviceId)
                            {
                                case 0:
                                    ldcInUm = entry.GenericFrame.LdcData;
                                    break;
                                case 1:
                                    if (!ldcInUm.HasValue)
                                    {
                                        break;
                                    }
                                    var element2 = ElastometerData.FromRelativeStrain(entry.Timestamp,
                                        InclinometerElastometerBin.ElastometerParser.ToStrain(ldcInUm.Value.Um),
                                        InclinometerElastometerBin.ElastometerParser.ToStrain(entry.GenericFrame.LdcData.Um));
                                    resultList.Add(element2);
                                    break;
                            }
                            break;
                        case ParsedDataKind.BAT:
                            if (entry.BAT.IsLowVoltage)
                            {
                                hasLowerVoltage = true;
                            }
                            break;
                        default:
                            continue;
                    }
                }
                return resultList.ToArray();
            }
        }

        #endregion
        #region UTILS

        /// <summary>
        /// Sliding three-sample median: output i uses inputs i, i+1 and i+2, so n inputs give n-2
        /// outputs. Example with X values 1, 5, 2, 8: windows (1,5,2) and (5,2,8) give 2 and 5.
        /// Lists shorter than three are copied unchanged, and null returns null.
        /// </summary>
        private static InclinometerData[] GetMedian3(List<InclinometerData> list)
        {
            if (list == null)
            {
                return null;
            }
            if (list.Count < 3)
            {
                return list.ToArray();
            }

            var result = new InclinometerData[list.Count - 2];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = GetMedian(list[i], list[i + 1], list[i + 2]);
            }
            return result;
        }

        /// <summary>
        /// X and Y medians are chosen independently, so an output point may combine coordinates
        /// from different inputs; the timestamp is always the middle sample's.
        /// </summary>
        private static InclinometerData GetMedian(in InclinometerData a, in InclinometerData b, in InclinometerData c)
        {
            var dt = b.Timestamp;

            float x = GetMedian(a.X, b.X, c.X);
            float y = GetMedian(a.Y, b.Y, c.Y);

            return new InclinometerData(dt, x, y);
        }

        /// <summary>
        /// Returns whichever value lies between the other two, e.g. (1,5,2) gives 2 through the
        /// third test. The final return b is reached only when no ordering test holds, which
        /// happens when a NaN is involved.
        /// </summary>
        private static float GetMedian(float a, float b, float c)
        {
            if ((a <= b && b <= c) || (a >= b && b >= c)) { return b; }
            if ((b <= a && a <= c) || (b >= a && a >= c)) { return a; }
            if ((a <= c && c <= b) || (a >= c && c >= b)) { return c; }
            return b;
        }
        #endregion
    }
}
