/*
 * A slider that looks up its template's track part and reports where the thumb's top-left corner
 * sits in the slider's own coordinates. The location is null until a template with a track and
 * thumb has been applied.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace CalvoRa.Controls
{
    public class CustomSlider : Slider
    {
        private Track track;
        public CustomSlider()
        {
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // The as cast leaves the field null, instead of throwing, when the template has no
            // Track part.
            track = GetTemplateChild("PART_Track") as Track;
        }

        public Point? CurrentThumbLocation
        {
            get
            {
                Thumb thumb = track?.Thumb;
                // Null before OnApplyTemplate has run, or when the track has no thumb.
                if (thumb is null)
                {
                    return null;
                }

                // Translate the thumb coordinate space to the slider control
                Point thumbLocation = thumb.TransformToAncestor(this).Transform(new Point(0, 0));

                return thumbLocation;
            }
        }
    }
}
