/*
 * Maps an optional SafetyFactorRisk to a WPF brush for display, choosing between paired light and
 * dark brush sets according to IsDark; the reverse conversion is not supported.
 */
using System;
using System.Windows.Media;
using CalvoRa.Model.Common;
using Mechanical3.MVVM;

namespace CalvoRa
{
    public class SafetyFactorRiskConverter : SimpleConverterBase<SafetyFactorRisk?, Brush>
    {
        public static readonly Brush LightHighRiskBrush = Brushes.LightSalmon;
        public static readonly Brush DarkHighRiskBrush = Brushes.DarkRed;
        public static readonly Brush LightModerateRiskBrush = Brushes.Moccasin;
        public static readonly Brush DarkModerateRiskBrush = Brushes.DarkGoldenrod;
        public static readonly Brush LightLowRiskBrush = Brushes.YellowGreen;
        public static readonly Brush DarkLowRiskBrush = Brushes.DarkOliveGreen;
        public static readonly Brush LightUnknownRiskBrush = Brushes.Transparent;
        public static readonly Brush DarkUnknownRiskBrush = Brushes.DimGray;

        /// <summary>
        /// When true, the dark brush set is used, otherwise the light set; it is read on every
        /// Convert call.
        /// </summary>
        public bool IsDark { get; set; }

        public override Brush Convert(SafetyFactorRisk? value)
        {
            if (value != null)
            {
                switch (value.Value)
                {
                    case SafetyFactorRisk.High:
                        return IsDark ? DarkHighRiskBrush : LightHighRiskBrush;
                    case SafetyFactorRisk.Moderate:
                        return IsDark ? DarkModerateRiskBrush : LightModerateRiskBrush;
                    case SafetyFactorRisk.Low:
                        return IsDark ? DarkLowRiskBrush : LightLowRiskBrush;
                    default:
                        // An enum value other than High, Moderate or Low gives plain red in dark
                        // mode and a null brush in light mode.
                        return IsDark ? Brushes.Red : null;
                }
            }
            else
            {
                // A null risk is treated as unknown: transparent in light mode and dim gray in
                // dark mode.
                return IsDark ? DarkUnknownRiskBrush : LightUnknownRiskBrush;
            }
        }

        public override SafetyFactorRisk? ConvertBack(Brush value)
        {
            // Converting a brush back to a risk always throws NotSupportedException.
            throw new NotSupportedException();
        }
    }
}
