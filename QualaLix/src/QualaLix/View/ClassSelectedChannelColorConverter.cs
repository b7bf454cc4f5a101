/*
 * Maps a channel value to the brush used to draw that channel: each of four channels gets its own
 * solid colour built from fixed RGB components, and anything else gets gray. It is a one-way
 * converter, so conversion back is refused.
 */
using Instrument;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace QualaLix.View
{
    [ValueConversion(typeof(Boolean), typeof(string))]
    public class ClassSelectedChannelColorConverter : IValueConverter
    {
        #region Implementation of IValueConverter

        public Object Convert(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            // The value must be a boxed ChannelNumber. A null or another type makes this cast
            // throw before any case is tried.
            switch ((ChannelNumber)value)
            {
                case ChannelNumber.Channel1: // Ch1
                    return new SolidColorBrush(System.Windows.Media.Color.FromRgb(251, 175, 26));
                case ChannelNumber.Channel2: // Ch2
                    return new SolidColorBrush(System.Windows.Media.Color.FromRgb(98, 187, 70));
                case ChannelNumber.Channel3: // Ch3
                    return new SolidColorBrush(System.Windows.Media.Color.FromRgb(28, 117, 188));
                case ChannelNumber.Channel4: // Ch4
                    return new SolidColorBrush(System.Windows.Media.Color.FromRgb(228, 8, 126));
                // This covers None and any ChannelNumber value not listed above.
                default: // None
                    return (Brushes.Gray);
            }
        }

        public object ConvertBack(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            // Brushes are only produced for display and are never turned back into channels.
            throw new NotSupportedException();
        }

        #endregion
    }
}
