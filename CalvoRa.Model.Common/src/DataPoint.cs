using Newtonsoft.Json;

namespace CalvoRa.Model.Common
{
    /// <summary>
    /// One statistical window of the evaluation: the largest tilt (alpha), the wind pressure of
    /// the strongest wind, and the strain range (null without elastometer data).
    /// </summary>
    public struct DataPoint
    {
        [JsonConstructor]
        public DataPoint(double alpha, double windPressureInPa, double? strain)
        {
            this.Alpha = alpha;
            this.WindPressureInPa = windPressureInPa;
            this.Strain = strain;
        }

        public double Alpha { get; }

        public double WindPressureInPa { get; }

        public double? Strain { get; }
    }
}
