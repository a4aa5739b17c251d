/*
 * Represents one decoded frame: a header byte whose low nibble, joined with the frame-type byte,
 * forms a 12-bit frame type, plus a device id and a payload decoded as LDC measurement data or LDC
 * metadata. TryParseFrame hands raw bytes to a new GenericFramebuf and, if that yields a complete
 * frame and its payload, ParseCompleteFrame picks the payload struct by frame type. Both payload
 * structs share storage at offset 4, so only the one matching FrameType12bit is meaningful.
 * payloadParsedSuccessfully records whether either was filled, and HasValidPayload and ToString
 * rely on that pairing.
 */
using Zennorio.DDAR.PullingCollect;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Zennorio.DDAR.DataTypes
{
    /// <summary>
    /// Explicit layout makes LdcData and LdcMetadata overlap at offset 4; reading the one that does
    /// not match the frame type reinterprets the other's bytes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public readonly struct GenericFrame
    {
        [FieldOffset(0)] public readonly byte RawHeader;
        [FieldOffset(1)] public readonly byte RawFrameType;
        [FieldOffset(2)] public readonly byte DeviceId;

        /// <summary>
        /// Set to true only by the two payload constructors; default frames and the header-only
        /// constructor leave it false.
        /// </summary>
        [FieldOffset(3)] private readonly bool payloadParsedSuccessfully;
        [FieldOffset(4)] public readonly Payload.LdcData LdcData;
        [FieldOffset(4)] public readonly Payload.LdcMetadata LdcMetadata;

        /// <summary>
        /// Takes only the frame that the first TryGetNextFrame call yields from a fresh buffer.
        /// Returns true even when the payload could not be decoded, because ParseCompleteFrame then
        /// falls back to a header-only frame; its argument checks can still throw.
        /// </summary>
        public static bool TryParseFrame(IReadOnlyList<byte> buffer, out GenericFrame frame)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException(nameof(buffer));
            }

            var databuf = new GenericFramebuf();
            databuf.AddBytes(buffer);

            if (databuf.TryGetNextFrame(out var completeFrame)
                && GenericFramebuf.TryGetPayloadAndId(completeFrame, out var payloadBytes, out _))
            {
                frame = ParseCompleteFrame(completeFrame, payloadBytes);
                return true;
            }

            frame = new GenericFrame();
            return false;
        }

        public static GenericFrame ParseCompleteFrame(IReadOnlyList<byte> completeFrame, byte[] payload)
        {
            if (completeFrame == null)
            {
                throw new ArgumentNullException(nameof(completeFrame));
            }

            if (payload == null)
            {
                throw new ArgumentNullException(nameof(payload));
            }

            // Frames of seven or fewer bytes raise an exception instead of giving a false result.
            if (completeFrame.Count <= 7)
            {
                throw new ArgumentException($"\"{nameof(completeFrame)}\" contains too few bytes: {completeFrame.Count}!");
            }

            if (payload.Length == 0)
            {
                throw new ArgumentException($"\"{nameof(payload)}\" is empty!");
            }

            byte rawHeader = completeFrame[0];
            byte rawFrameType = completeFrame[1];
            byte deviceId = completeFrame[2];

            // Example: header 0x53 and type byte 0x01 give (0x3 << 8) | 0x01 = 0x301; only the
            // header's low nibble counts.
            ushort frameType12bit = ToFrameType12bit(rawHeader, rawFrameType);

            // A payload too short for its type falls through to the header-only frame at the end,
            // and HasValidPayload then reports that frame as invalid.
            if (frameType12bit == FrameTypes.LDC_Data && Payload.LdcData.TryParse(payload, out var data))
            {
                return new GenericFrame(rawHeader, rawFrameType, deviceId, data);
            }

            if (frameType12bit == FrameTypes.LDC_Meta && Payload.LdcMetadata.TryParse(payload, out var metadata))
            {
                return new GenericFrame(rawHeader, rawFrameType, deviceId, metadata);
            }

            return new GenericFrame(rawHeader, rawFrameType, deviceId);
        }

        /// <summary>
        /// this() zeroes every field, including the shared payload area, before the assignments
        /// below.
        /// </summary>
        private GenericFrame(byte rawHeader, byte rawFrameType, byte deviceId, in Payload.LdcData ldcData) : this()
        {
            RawHeader = rawHeader;
            RawFrameType = rawFrameType;
            DeviceId = deviceId;

            payloadParsedSuccessfully = true;

            LdcData = ldcData;
        }

        private GenericFrame(byte rawHeader, byte rawFrameType, byte deviceId, in Payload.LdcMetadata ldcMetadata) : this()
        {
            RawHeader = rawHeader;
            RawFrameType = rawFrameType;
            DeviceId = deviceId;

            payloadParsedSuccessfully = true;

            LdcMetadata = ldcMetadata;
        }

        private GenericFrame(byte rawHeader, byte rawFrameType, byte deviceId)
        {
            // Zeroing the whole struct makes both overlapping payload views read as all-zero
            // values.
            this = default;

            RawHeader = rawHeader;
            RawFrameType = rawFrameType;
            DeviceId = deviceId;

            payloadParsedSuccessfully = false;
        }

        public ushort FrameType12bit => ToFrameType12bit(RawHeader, RawFrameType);

        /// <summary>
        /// True only for the two LDC types whose matching payload was decoded, and for LDC data
        /// only while DeciUm lies strictly between -32000 and 32000.
        /// </summary>
        public bool HasValidPayload => FrameTypes.CanParsePayload(FrameType12bit)
            && payloadParsedSuccessfully
            // This OOR check is *strictly for ZennorioInclinometer2* and outside of its measurement range. Do not try to blindly apply it to other devices!
            && !(FrameType12bit == FrameTypes.LDC_Data && LdcData.IsOutOfRange);

        /// <summary>
        /// Puts the header's low four bits above the frame-type byte, giving a value from 0x000 to
        /// 0xFFF.
        /// </summary>
        private static ushort ToFrameType12bit(byte rawHeader, byte rawFrameType)
        {
            return (ushort)((((rawHeader & 15) << 8) | rawFrameType));
        }

        public override string ToString()
        {
            // Header and type bytes print as two-digit hex, so 0x10 and 0x01 give 1001, followed
            // by the device id in decimal.
            var sb = new System.Text.StringBuilder($"{RawHeader:X2}{RawFrameType:X2} device_id:{DeviceId} ");

            if (!FrameTypes.CanParsePayload(FrameType12bit))
            {
                return sb.Append("FRAME_TYPE_NOT_SUPPORTED").ToString();
            }

            if (!payloadParsedSuccessfully)
            {
                return sb.Append("INVALID_PAYLOAD").ToString();
            }

            // By this point CanParsePayload has limited FrameType12bit to the two LDC types, so
            // only their arms can match.
            sb.Append(FrameType12bit switch
            {
                FrameTypes.LDC_Data => LdcData.ToString(),
                FrameTypes.LDC_Meta => LdcMetadata.ToString(),
                _ => throw new Exception("Unknown frame type!"),
            });

            return sb.ToString();
        }



        /// <summary>
        /// Values are 12-bit frame types as produced by ToFrameType12bit; only the two LDC types
        /// have payload decoders.
        /// </summary>
        public static class FrameTypes
        {
            public const ushort LDC_Data = 0x000;
            public const ushort LDC_Meta = 0x001;
            public const ushort CentralUnit2_UART = 0x002;
            public const ushort CentralUnit2_Meta = 0x003;

            internal static bool CanParsePayload(ushort frameType12) => frameType12 == LDC_Data || frameType12 == LDC_Meta;
        }

        public static class Payload
        {
            public readonly struct LdcData
            {
                /// <summary>
                /// Sentinel limits in DeciUm units; a value at or beyond either one marks the
                /// reading as out of range.
                /// </summary>
                private const short LDC_DECI_UM_OVERRANGE_OUTPUT_VALUE = 32000;
                private const short LDC_DECI_UM_UNDERRANGE_OUTPUT_VALUE = -32000;

                public static bool TryParse(byte[] payloadBytes, out Payload.LdcData data)
                {
                    if (payloadBytes == null)
                    {
                        throw new ArgumentNullException(nameof(payloadBytes));
                    }

                    // Needs at least 10 bytes; any bytes after the tenth are ignored.
                    if (payloadBytes.Length < 10)
                    {
                        data = new Payload.LdcData();
                        return false;
                    }

                    // BitConverter reads in host byte order: bytes 0-3 are channel 0, bytes 4-7
                    // channel 1, and bytes 8-9 the signed DeciUm.
                    var ch0raw = BitConverter.ToUInt32(payloadBytes, 0);
                    var ch1raw = BitConverter.ToUInt32(payloadBytes, 4);
                    var deci_um = BitConverter.ToInt16(payloadBytes, 8);

                    data = new Payload.LdcData(ch0raw, ch1raw, deci_um);
                    return true;
                }

                private LdcData(uint ch0raw, uint ch1raw, short deci_um)
                {
                    CH0Raw = ch0raw;
                    CH1Raw = ch1raw;
                    DeciUm = deci_um;
                }

                public uint CH0Raw { get; }
                public uint CH1Raw { get; }
                public short DeciUm { get; }

                /// <summary>
                /// Example: DeciUm 1234 gives 123.4.
                /// </summary>
                public double Um => DeciUm / 10.0;

                public bool IsOutOfRange => DeciUm >= LDC_DECI_UM_OVERRANGE_OUTPUT_VALUE || DeciUm <= LDC_DECI_UM_UNDERRANGE_OUTPUT_VALUE;

                public override string ToString()
                {
                    var result = FormattableString.Invariant($"deci_um:{DeciUm} ch0_raw:{CH0Raw} ch1_raw:{CH1Raw}");

                    if (IsOutOfRange)
                    {
                        // The sign chooses the label: -32000 or below prints UNDERRANGE, and 32000
                        // or above prints OVERRANGE.
                        if (DeciUm <= 0)
                        {
                            return result + " UNDERRANGE";
                        }
                        else
                        {
                            return result + " OVERRANGE";
                        }
                    }

                    return result;
                }
            }

            public readonly struct LdcMetadata
            {
                public static bool TryParse(byte[] payloadBytes, out Payload.LdcMetadata data)
                {
                    if (payloadBytes == null)
                    {
                        throw new ArgumentNullException(nameof(payloadBytes));
                    }

                    // Needs at least 8 bytes: calibration id in bytes 0-1, battery in 2, pitch in
                    // 3-4, roll in 5-6 and temperature in 7; multi-byte fields use host byte
                    // order.
                    if (payloadBytes.Length < 8)
                    {
                        data = new Payload.LdcMetadata();
                        return false;
                    }

                    var ldcCalibrationId = BitConverter.ToUInt16(payloadBytes, 0);
                    var batteryDeciVolt = payloadBytes[2];
                    var pitchDeciDeg = BitConverter.ToInt16(payloadBytes, 3);
                    var rollDeciDeg = BitConverter.ToInt16(payloadBytes, 5);
                    var temperatureRaw = payloadBytes[7];
                    // Reads the byte as two's complement, so 0xF6 becomes -10.
                    var temperatureC = unchecked((sbyte)temperatureRaw);

                    data = new Payload.LdcMetadata(
                        ldcCalibrationId, batteryDeciVolt,
                        pitchDeciDeg, rollDeciDeg,
                        temperatureC);
                    return true;
                }

                private LdcMetadata(UInt16 cal_id, byte bat_decivolt, Int16 pitch_decideg, Int16 roll_decideg, sbyte temp_c)
                {
                    CalibrationId = cal_id;
                    BatteryDeciVolt = bat_decivolt;
                    PitchDeciDeg = pitch_decideg;
                    RollDeciDeg = roll_decideg;
                    TemperatureC = temp_c;
                }

                public UInt16 CalibrationId { get; }
                public Byte BatteryDeciVolt { get; }
                public Int16 PitchDeciDeg { get; }
                public Int16 RollDeciDeg { get; }
                public sbyte TemperatureC { get; }

                public override string ToString()
                {
                    return FormattableString.Invariant($"cal_id:{CalibrationId} bat_decivolt:{BatteryDeciVolt} pitch_decideg:{PitchDeciDeg} roll_decideg:{RollDeciDeg} temp_c:{TemperatureC}");
                }
            }
        }
    }
}
