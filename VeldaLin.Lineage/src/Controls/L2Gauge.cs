/*
 * Extends the progress bar with two string properties naming the textures for the track and the
 * indicator. The control does nothing with them itself, so any use of them comes from a template
 * or style that reads these properties.
 */
using System.Windows;
using System.Windows.Controls;

namespace VeldaLin.Lineage.Controls
{
    /// <summary>
    /// Progress bar that carries the texture names of its track and indicator.
    /// </summary>
    public sealed class L2Gauge : ProgressBar
    {
        /// <summary>
        /// No default metadata is given, so the value stays null until it is set.
        /// </summary>
        public static readonly DependencyProperty TrackTextureProperty =
            DependencyProperty.Register(nameof(TrackTexture), typeof(string), typeof(L2Gauge));

        public static readonly DependencyProperty IndicatorTextureProperty =
            DependencyProperty.Register(nameof(IndicatorTexture), typeof(string), typeof(L2Gauge));

        public string TrackTexture
        {
            get { return (string)GetValue(TrackTextureProperty); }
            set { SetValue(TrackTextureProperty, value); }
        }

        public string IndicatorTexture
        {
            get { return (string)GetValue(IndicatorTextureProperty); }
            set { SetValue(IndicatorTextureProperty, value); }
        }
    }
}
