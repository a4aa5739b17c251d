/*
 * Reads a directory of DS-2 anemometer files through TX20AnemometerParser's
 * two-measurements-per-line routine, passing one converter for each measurement in a line. It then
 * turns the readings into moving averages over the parsed time span. Each converter maps a signed
 * direction and a raw speed to an AnemometerData, or yields nothing when the direction cannot be
 * mapped.
 */
using Zennorio.Core;
using System;

namespace CalvoRa.Model.Common.FileFormats
{
    public class DS2AnemometerParser : MultiFileParserBase<AnemometerData>
    {
        public static string FormatName => "DS-2";
        public override string FileFormatName => FormatName;

        public override bool FormatUsesLocalTime => false;

        private static float Calibrate(float speed)
        {
            return 0.964454f * speed;
        }

        public override string FileDialogFilter => null;

        public override AnemometerData[] ParseDirectory(
            IPlatformStorage storage, IStoragePath directoryPath,
            TimeSpan utcOffset,
            out ParsingErrorCollection parsingErrors)
        {
            // The first converter reads direction M2 and speed M3, and the second reads S1 and S2.
            // Both apply the same speed conversion and calibration.
            var ret = TX20AnemometerParser.ParseDirectory_2MeasurementsPerLine(storage, directoryPath, FileFormatName, out parsingErrors,
                ( (data, timestamp) =>
                {
                    var dir = ToUInt16(data.M2);
                    return dir.HasValue
                        ? new AnemometerData(timestamp, dir.Value, Calibrate(ToSingle(data.M3)), true)
                        : default(AnemometerData?);
                }),
                ( (data, timestamp) =>
                {
                    var dir = ToUInt16(data.S1);
                    return dir.HasValue
                        ? new AnemometerData(timestamp, dir.Value, Calibrate(ToSingle(data.S2)), true)
                        : default(AnemometerData?);
                })
                , out var startTime, out var endTime
            );

            // A null or empty result returns an empty array and never reaches the averaging step.
            if (ret == null || ret.Count == 0)
            {
                return new AnemometerData[0];
            }

            return TX20AnemometerParser.ConvertToMovingAverages(ret, startTime, endTime);
        }

        private static ushort? ToUInt16(short degrees)
        {
            // Negative directions wrap by adding 360, so -90 becomes 270. If the shifted value
            // cannot be converted, null is returned and that measurement gives no record.
            if (degrees >= 0)
            {
                return (ushort)degrees;
            }

            if (CheckedHelper.TryConvert(degrees + 360, out ushort ret))
            {
                return ret;
            }

            return null;
        }

        private static float ToSingle(short speed)
        {
            // A raw value of 50 gives 50 / 10 * 3.6 = 18.0, which Calibrate then scales to about
            // 17.36.
            return speed / 10f * 3.6f;
        }
    }
}
