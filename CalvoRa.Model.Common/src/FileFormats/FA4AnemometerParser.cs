/*
 * Converts FA4 anemometer lines, read through ValtevexMasterSlaveData.ParseDirectory, into
 * AnemometerData with direction in whole degrees and speed in km/h. Each file's timestamps start
 * at its FirstTimestamp and advance by TimestampDelta for every line. The angle helpers here are
 * also used by the .pak parsers.
 */
using Mechanical3.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalvoRa.Model.Common.FileFormats
{
        /// <summary>
        /// Parser for data from an FA4 anemometers. Not to be confused with the Nuova Ceva ANT!
        /// </summary>
        public class FA4AnemometerParser : MultiFileParserBase<AnemometerData>
        {
                public static string FormatName => "FA4 Ultrasonic Anemometer";
                public override string FileFormatName => FormatName;
                public override bool FormatUsesLocalTime => false;
                public override string FileDialogFilter => null;

                /// <summary>
                /// Errors come only from ValtevexMasterSlaveData.ParseDirectory; lines dropped
                /// later in this method add no error entry.
                /// </summary>
                public override AnemometerData[] ParseDirectory(IPlatformStorage storage, IStoragePath directoryPath, TimeSpan utcOffset, out ParsingErrorCollection parsingErrors)
                {
                        //Timestamps are derived from the parsed files,
                        //so the UTC offset is ignored.

                        ValtevexMasterSlaveData.ParsedFile[] parsedFiles = ValtevexMasterSlaveData.ParseDirectory(storage, directoryPath, this.FileFormatName, out parsingErrors);
                        var result = new List<AnemometerData>();
                        foreach (var file in parsedFiles)
                        {
                                var fileTimestamp = file.FirstTimestamp;
                                for (int i = 0; i < file.Lines.Length; i++)
                                {
                                        var line = file.Lines[i];
                                        if (!line.IsInvalid)
                                        {
                                                var currentAnemometerData = ToAnemometerData(fileTimestamp, line);
                                                if (currentAnemometerData.HasValue)
                                                        result.Add(currentAnemometerData.Value);
                                        }
                                        // The timestamp advances for every line, invalid ones
                                        // included, so a skipped line leaves a gap instead of
                                        // shifting later lines. For example, with a start T and a
                                        // 1 s delta, the third line is stamped T + 2 s.
                                        fileTimestamp += file.TimestampDelta;
                                }
                        }

                        return result.ToArray();
                }

                /// <remarks>
                /// The angle is rotated by -90 degrees.
                /// </remarks>
                private static AnemometerData? ToAnemometerData(DateTime lineTimestamp, ValtevexMasterSlaveData valtevex)
                {
                        // fields are given in tenths.
                        double vxMps = valtevex.M3 / 10.0;
                        // With M3 = 30 and S2 = 40, the components are 3 and 4 m/s, the magnitude
                        // is 5 m/s, and MpsToKph makes that 18 km/h.
                        double vyMps = valtevex.S2 / 10.0;
                        double magnitudeMps = Math.Sqrt(vxMps * vxMps + vyMps * vyMps);
                        double currentDirectionDegrees = DegreeBetween0And360(RadianToDegree(ToAngle(vxMps, vyMps)));

                        ushort windDir;
                        float windSpeed;
                        // A reading is kept only if the rounded direction fits in a ushort and the
                        // km/h speed fits in a float; otherwise the line yields null and is
                        // skipped.
                        if (CheckedHelper.TryConvert(Math.Round(currentDirectionDegrees), out windDir) && CheckedHelper.TryConvert(MpsToKph(magnitudeMps), out windSpeed))
                        {
                                var aw = new AnemometerData(lineTimestamp, windDir, windSpeed, true);
                                return aw;
                        }
                        else
                                return null;
                }

                private static double ToAngle(double vx, double vy)
                {
                        // Atan2(vy, vx) minus π/2. For vx = 0, vy = 1 this gives 0°; for vx = 1,
                        // vy = 0 it gives -90°, which DegreeBetween0And360 turns into 270°.
                        return Math.Atan2(vy, vx) - Math.PI / 2;
                }

                private static double MpsToKph(double metersPerSecond) => metersPerSecond * 3.6;

                internal static double RadianToDegree(double value)
                        => value * (180.0 / Math.PI);
                internal static double DegreeToRadian(double value)
                        => value * (Math.PI / 180.0);
                /// <summary>
                /// Adds or subtracts 360 until the value lies in [0, 360): -90 becomes 270 and 725
                /// becomes 5. Callers round afterwards, so 359.6 can still end up as 360.
                /// </summary>
                internal static double DegreeBetween0And360(double degrees)
                {
                        while (degrees < 0) degrees += 360;
                        while (degrees >= 360) degrees -= 360;
                        return degrees;
                }


                const double S = 0.04, CalibCoeff = 1.18;
        }
}
