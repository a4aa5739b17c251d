/*
 * Converts decoded DDAR .pak entries into arrays of inclinometer and elastometer samples through
 * two parsers that override DdarParser.ParserBase.OnPakFound. Each walks the entries in order,
 * converts the kinds it understands, ignores the rest, and stops after a low-battery report while
 * keeping the samples gathered before it. The inclinometer parser runs a three-point median filter
 * over the whole result when any MUR entry was seen. The elastometer parser needs C1 and C2 set
 * before parsing for ELA entries, and it pairs generic-frame readings from devices 0 and 1.
 */
using Zennorio.Core;
using Zennorio.DDAR.DataTypes;
using Mechanical3.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace CalvoRa.Model.Common.FileFormats
{
    public static class InclinometerElastometerPak
    {
        /// <summary>
        /// Sliding three-sample window producing Count - 2 samples, while lists shorter than three
        /// are returned unfiltered. Example: X values 1, 9, 2, 3 give medians 2 (from 1, 9, 2) and
        /// 3 (from 9, 2, 3), stamped with the second and third input timestamps.
        /// </summary>
        static InclinometerData[] GetMedian3(List<InclinometerData> list)
        {
            if (list == null) {
                return null;
            }
            if (list.Count < 3) {
                return list.ToArray();
            }
            InclinometerData[] resultArray = new InclinometerData[list.Count - 2];
            for (int i = 0; i < resultArray.Length; i++) {
                resultArray[i] = GetMedian(list[i], list[i + 1], list[i + 2]);
            }
            return resultArray;
        }
        /// <summary>
        /// X and Y are filtered independently, so one output sample can combine the X of one input
        /// with the Y of another, and it keeps b's timestamp.
        /// </summary>
        static InclinometerData GetMedian(in InclinometerData a, in InclinometerData b, in InclinometerData c)
        {
            // Return the middle one:
            DateTime t = b.Timestamp;
            float x = GetMedian(a.X, b.X, c.X);
            float y = GetMedian(a.Y, b.Y, c.Y);
            return new InclinometerData(t, x, y);
        }
        /// <summary>
        /// Tests b, then a, then c for lying between the other two. Example: (3, 1, 2) fails the
        /// first two tests and returns c = 2. If any value is NaN, every comparison with it is
        /// false, so the method can fall through to b.
        /// </summary>
        static float GetMedian(float a, float b, float c)
        {
            if (a <= b && b <= c || a >= b && b >= c) {
                return b;
            }
            if (b <= a && a <= c || b >= a && a >= c) {
                return a;
            }
            if (a <= c && c <= b || a >= c && c >= b) {
                return c;
            }
            return b;
        }


        public class InclinometerParser : DdarParser.ParserBase<InclinometerData>
        {
            /// <summary>
            /// This name is what DirectoryContentDetector stores in ContentInfo for .pak
            /// inclinometer content.
            /// </summary>
            public static string FormatName => "Zennorio Inclino-Elastometer / Inclinometer (PAK)";

            public InclinometerParser()
                : base(FormatName)
            { }

            protected override InclinometerData[] OnPakFound(IEnumerable<ParsedEntryData> entries, ParsingErrorCollection parsingErrors, string pakFilePath)
            {
                var datas = new List<InclinometerData>();

                bool invalidVoltage = false;
                bool filterApplied = false;
                foreach (var entry in entries) {
                    // The flag is checked at the top of the next iteration, so the low-battery
                    // entry ends the loop and the samples before it are kept.
                    if (invalidVoltage) {
                        break;
                    }
                    switch (entry.Kind) {
                        case ParsedDataKind.INC: {
                            var data = new InclinometerData(entry.Timestamp, entry.INC.X, entry.INC.Y);
                            datas.Add(data);
                        }
                        break;
                        case ParsedDataKind.FI2: {
                            // FI2 and FI3 angles are narrowed to float to fit InclinometerData.
                            var data = new InclinometerData(entry.Timestamp, (float)entry.FI2.Deg_X, (float)entry.FI2.Deg_Y);
                            datas.Add(data);
                        }
                        break;
                        case ParsedDataKind.FI3: {
                            var data = new InclinometerData(entry.Timestamp, (float)entry.FI3.Deg_X, (float)entry.FI3.Deg_Y);
                            datas.Add(data);
                        }
                        break;
                        case ParsedDataKind.MUR: {
                            var data = new InclinometerData(entry.Timestamp, entry.MI.AccXDeg, entry.MI.AccYDeg);
                            datas.Add(data);
                            // One MUR entry enables the median filter for the whole list,
                            // including any INC, FI2 or FI3 samples from the same file.
                            filterApplied = true;
                        }
                        break;
                        case ParsedDataKind.BAT: {
                            // Threshold in millivolts: a reading of 5699 stops parsing, 5700 does
                            // not.
                            if (entry.BAT.VoltageInMV < 5700) {
                                // Break the processing if the battery has low
                                // and supply voltage.
                                invalidVoltage = true;
                            }
                        }
                        break;
                    }
                }

                if (filterApplied) {
                    return GetMedian3(datas);
                }
                return datas.ToArray();
            }
        }


        public class ElastometerParser : DdarParser.ParserBase<ElastometerData>
        {
            public static string FormatName => "Zennorio Inclino-Elastometer / Elastometer (PAK)";

            public ElastometerParser()
                : base(FormatName)
            { }


            /// <summary>
            /// NaN means "not set". OnPakFound rejects it once an ELA entry needs the coefficient.
            /// </summary>
            private double c1 = double.NaN;
            public double C1 {
                // CompareExchange with NaN as the comparand serves as an atomic read, returning
                // the current value and at most replacing NaN with NaN.
                get => Interlocked.CompareExchange(ref c1, double.NaN, double.NaN);
                set {
                    // Validation is delegated to the BIN elastometer parser, and rejected values
                    // throw without changing the stored coefficient.
                    if (!InclinometerElastometerBin.ElastometerParser.IsValidCalibrationCoefficient(value)) {
                        throw new ArgumentException("Invalid value: " + value.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                    }
                    Interlocked.Exchange(ref c1, value);
                }
            }

            private double c2 = double.NaN;
            public double C2 {
                get => Interlocked.CompareExchange(ref c2, double.NaN, double.NaN);
                set {
                    if (!InclinometerElastometerBin.ElastometerParser.IsValidCalibrationCoefficient(value)) {
                        throw new ArgumentException("Invalid value: " + value.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                    }
                    Interlocked.Exchange(ref c2, value);
                }
            }


            protected override ElastometerData[] OnPakFound(IEnumerable<ParsedEntryData> entries, ParsingErrorCollection parsingErrors, string pakFilePath)
            {
                double? umCoeff1 = null;
                double? umCoeff2 = null;
                GenericFrame.Payload.LdcData? umFromUniAxialSensor = null;

                var datas = new List<ElastometerData>();

                bool invalidVoltage = false;
                foreach (var entry in entries) {
                    if (invalidVoltage) {
                        break;
                    }
                    switch (entry.Kind) {
                        case ParsedDataKind.ELA: {
                            // Both coefficients are read once, at the first ELA entry, and reused
                            // for the rest of the file. A file without ELA entries never needs
                            // them.
                            if (!umCoeff1.HasValue || !umCoeff2.HasValue) {
                                // These are constants on an instrument (?), so we can assume that
                                // the same two coefficients are valid for the entire file!
                                umCoeff1 = C1;
                                umCoeff2 = C2;
                                if (double.IsNaN(umCoeff1.Value) || double.IsNaN(umCoeff2.Value)) {
                                    throw new ArgumentException("Calibration coefficients not specified!");
                                }
                            }
                            var data = ElastometerData.FromRelativeStrain(entry.Timestamp,
                                InclinometerElastometerBin.ElastometerParser.ToStrain(umCoeff1.Value, entry.ELA.RawStrain1),
                                InclinometerElastometerBin.ElastometerParser.ToStrain(umCoeff2.Value, entry.ELA.RawStrain2));
                            datas.Add(data);
                        }
                        break;
                        case ParsedDataKind.EL2: {
                            // EL2 entries use the coefficient-free ToStrain overload, so they
                            // parse without C1 and C2.
                            var data = ElastometerData.FromRelativeStrain(entry.Timestamp,
                                InclinometerElastometerBin.ElastometerParser.ToStrain(entry.EL2.Strain1),
                                InclinometerElastometerBin.ElastometerParser.ToStrain(entry.EL2.Strain2));
                            datas.Add(data);
                        }
                        break;
                        case ParsedDataKind.GenericFrame: {
                            // Only frame type 0 with a valid payload is used, and continue moves
                            // straight to the next entry.
                            if (entry.GenericFrame.FrameType12bit != 0 || !entry.GenericFrame.HasValidPayload) {
                                continue; // Not the one for which we wish for...
                            }
                            switch (entry.GenericFrame.DeviceId) {
                                case 0: {
                                    // Keeps the latest device-0 reading. Every later device-1
                                    // reading pairs with it until another device-0 frame replaces
                                    // it.
                                    umFromUniAxialSensor = entry.GenericFrame.LdcData;
                                }
                                break;
                                case 1: {
                                    // A device-1 reading that arrives before any device-0 reading
                                    // produces no sample; the break leaves only the inner switch.
                                    if (!umFromUniAxialSensor.HasValue) {
                                        // We have not got a UNIAXIAL reading before this one, so
                                        // we cannot calculate the Z axial strain values...
                                        break;
                                    }
                                    var data = ElastometerData.FromRelativeStrain(entry.Timestamp,
                                        InclinometerElastometerBin.ElastometerParser.ToStrain(umFromUniAxialSensor.Value.Um),
                                        InclinometerElastometerBin.ElastometerParser.ToStrain(entry.GenericFrame.LdcData.Um));
                                    datas.Add(data);
                                }
                                break;
                            }
                        }
                        break;
                        case ParsedDataKind.BAT: {
                            if (entry.BAT.IsLowVoltage) {
                                // Break the processing if the battery has low
                                // and supply voltage.
                                invalidVoltage = true;
                                // continue moves to the next iteration, where the flag ends the
                                // loop, so nothing after this entry is parsed.
                                continue;
                            }
                        }
                        break;
                    }
                }

                return datas.ToArray();
            }
        }
    }
}
