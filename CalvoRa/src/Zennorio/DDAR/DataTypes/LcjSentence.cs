/*
 * Decodes an 11-byte sentence: a four-byte prefix that must be 0, 'C', 'V', '7', six data bytes,
 * and an XOR checksum byte, with the values packed into bit fields of the data bytes. TryParse
 * checks only the length and stores the calibration multiplier it is given, which later scales
 * SpeedInKmh. Bit 7 of Car4 decides whether Car3 and Car4 hold a temperature and voltage or an
 * average and a gap. ToString prints "INVALID_LCJ" unless the prefix, checksum and alarm bits all
 * pass IsValid.
 */
namespace Zennorio.DDAR.DataTypes
{
	using System;
	using System.Globalization;
	using System.Text;

	public readonly struct LcjSentence : IDataFrame
	{
		private readonly byte P1;
		private readonly byte P2;
		private readonly byte P3;
		private readonly byte P4;
		private readonly byte Car0;
		private readonly byte Car1;
		private readonly byte Car2;
		private readonly byte Car3;
		private readonly byte Car4;
		private readonly byte Car5;
		private readonly byte Car6;
		private readonly float lcjMult;

		public const float DefaultCalibrationConstant = 1.06f;

		private LcjSentence(byte[] bytes, float lcjMult)
		{
			this.P1 = bytes[0];
			this.P2 = bytes[1];
			this.P3 = bytes[2];
			this.P4 = bytes[3];
			this.Car0 = bytes[4];
			this.Car1 = bytes[5];
			this.Car2 = bytes[6];
			this.Car3 = bytes[7];
			this.Car4 = bytes[8];
			this.Car5 = bytes[9];
			this.Car6 = bytes[10];
			this.lcjMult = lcjMult;
		}

		public static bool TryParse(byte[] bytes, float lcjMult, out LcjSentence result)
		{
			if ((bytes?.Length ?? 0) != 11)
			{
				result = default;
				return false;
			}

			result = new LcjSentence(bytes, lcjMult);
			return true;
		}

		public bool IsValid => this.P1 == 0 && this.P2 == 'C' && this.P3 == 'V' && this.P4 == '7' && this.IsCheksumValid && !this.IsOverRangeAlarm && !this.IsMeasurementAlarm;

		/// <summary>
		/// Passes when Car6 equals the XOR of Car0 through Car5, so any single flipped bit in those
		/// six bytes makes it fail.
		/// </summary>
		private bool IsCheksumValid => this.Car6 == (this.Car0 ^ this.Car1 ^ this.Car2 ^ this.Car3 ^ this.Car4 ^ this.Car5);

		private byte Angle1 => (byte)(this.Car0 & 0x7F);

		private byte Angle2 => (byte)((this.Car1 & 0x60) >> 5);

		/// <summary>
		/// A nine-bit value from 0 to 511. The low seven bits of Car0 form the high part and bits 5
		/// and 6 of Car1 the low two bits, so Car0 0x2D with Car1 0x40 gives (45 &lt;&lt; 2) | 2 =
		/// 182.
		/// </summary>
		public int AngleInDegrees => (this.Angle1 << 2) | this.Angle2;

		private byte Speed1 => (byte)(this.Car1 & 0x1F);

		private byte Speed2 => (byte)((this.Car2 & 0x7C) >> 2);

		/// <summary>
		/// A ten-bit value in tenths, from 0 to 1023: the low five bits of Car1 sit above bits 2 to
		/// 6 of Car2.
		/// </summary>
		private short SpeedTotal => (short)((this.Speed1 << 5) | this.Speed2);

		/// <summary>
		/// Tenths are scaled by 1.852, the kilometres in a nautical mile, and by the calibration
		/// multiplier. A total of 100 with 1.06 gives 10 * 1.852 * 1.06 = 19.6312.
		/// </summary>
		public float SpeedInKmh => ((this.SpeedTotal / 10.0f) * 1.852f * this.lcjMult);

		private byte Alm1 => (byte)((this.Car2 & 0x02) >> 1);

		private byte Alm2 => (byte)(this.Car2 & 0x01);

		public bool IsMeasurementAlarm => this.Alm1 == 1;

		public bool IsOverRangeAlarm => this.Alm2 == 1;

		public byte SerialNumber => this.Car5;

		private byte Message => (byte)((this.Car4 & 0x80) >> 7);

		public bool IsTemperatureAndVoltageMessage => this.Message == 0;

		public bool IsMeasurementInformation => this.Message == 1;

		private byte TempOrAvg => (byte)(this.Car3 & 0x7F);

		/// <summary>
		/// Seven bits minus an offset of 40, so the range is -40 to 87.
		/// </summary>
		public int TemperatureInCelsius => this.TempOrAvg - 40;

		public int AverageMeasurement => this.TempOrAvg;

		private byte VoltageOrGap => (byte)((this.Car4 & 0x1F) & 0x1F);

		/// <summary>
		/// Five bits in steps of 0.125 starting at 1.5, so the range is 1.5 to 5.375; a raw 20
		/// gives 4.0 V.
		/// </summary>
		public float VoltageInVolts => (this.VoltageOrGap * 0.125f) + 1.5f;

		public int GapMeasurement => this.VoltageOrGap;

		public override string ToString()
		{
			if (!this.IsValid)
			{
				return "INVALID_LCJ";
			}

			var sb = new StringBuilder();
			sb.AppendFormat(CultureInfo.InvariantCulture, "{0,3} °; ", this.AngleInDegrees);
			sb.AppendFormat(CultureInfo.InvariantCulture, "{0,6:#0.000} kmh; ", this.SpeedInKmh);
			sb.AppendFormat(CultureInfo.InvariantCulture, "{0} S/N; ", this.SerialNumber);
			if (this.IsTemperatureAndVoltageMessage)
			{
				sb.AppendFormat(CultureInfo.InvariantCulture, "{0,2} °C; ", this.TemperatureInCelsius);
				sb.AppendFormat(CultureInfo.InvariantCulture, "{0:0.000} V", this.VoltageInVolts);
			}
			else
			{
				sb.AppendFormat(CultureInfo.InvariantCulture, "{0,18} avg; ", this.AverageMeasurement);
				sb.AppendFormat(CultureInfo.InvariantCulture, "{0,2} gap", this.GapMeasurement);
			}

			if (this.IsMeasurementAlarm)
			{
				sb.Append(" [MEA]");
			}

			if (this.IsOverRangeAlarm)
			{
				sb.Append(" [RNG]");
			}

			return sb.ToString();
		}

		public static bool IsValidCalibrationConstant(float constant)
		{
			// Accepts finite constants from 0.6 up to but not including 1.4; the default of 1.06
			// lies inside this range.
			return !float.IsNaN(constant) && !float.IsInfinity(constant) && constant >= 0.6f && constant < 1.4f;
		}

		public static bool TryParseCalibrationConstant(byte[] bytes, out float result)
		{
			if ((bytes?.Length ?? 0) == 4)
			{
				// Read in the machine's byte order. The range is not checked here;
				// IsValidCalibrationConstant does that separately.
				result = BitConverter.ToSingle(bytes, 0);
				return true;
			}

			result = float.NaN;
			return false;
		}
	}
}
