/*
 * Turns a ChatMessageState into a radial gradient brush: green stops for Delivered, red for
 * Faiure, amber for InProgress and grey for any other state. Each call builds a new brush, so no
 * brush instance is shared between bound elements. A value that is not a ChatMessageState,
 * including null, gets a flat dark green SolidColorBrush instead of a gradient. The Delivered
 * brush uses the same stops and geometry as the Ok brush in
 * RegistrationStateToGradientBrushConverter.
 */
using com.daldator.eqall.core.linphone;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace com.daldator.eqall.windows.Converters
{
    public class MessageDeliveryStatusToGradientBrushConverter : IValueConverter
    {
        /// <summary>
        /// Brush geometry uses coordinates relative to the element's bounding box, which is WPF's
        /// default mapping, so Center 0.5,0.5 is the middle of the element whatever its size.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is ChatMessageState)
            {
                switch ((ChatMessageState)value)
                {
                    case ChatMessageState.Delivered:

                        // A GradientOrigin up and left of Center moves the lightest stop
                        // off-centre, which gives a highlight. Radius 0.5 makes the last stop
                        // reach the element's edges, and ScRgbLinearInterpolation blends the stops
                        // in linear-light space rather than sRGB.
                        return
                            new RadialGradientBrush()
                            {
                                Center = new Point(0.5, 0.5),
                                GradientOrigin = new Point(0.33, 0.2),
                                RadiusX = 0.5,
                                RadiusY = 0.5,
                                SpreadMethod = GradientSpreadMethod.Pad,
                                ColorInterpolationMode = ColorInterpolationMode.ScRgbLinearInterpolation,
                                GradientStops = new GradientStopCollection
                                {
                                     new GradientStop( Color.FromArgb(255, 59, 204, 59 ), 0),
                                    new GradientStop( Color.FromArgb(255, 38, 180, 38), 0.3),
                                    new GradientStop( Color.FromArgb(255, 4, 124, 4), 1)
                                }
                            };

                    // The enum member is spelled this way in ChatMessageState.
                    case ChatMessageState.Faiure:

                        // This brush leaves SpreadMethod and ColorInterpolationMode at their WPF
                        // defaults, Pad and SRgbLinearInterpolation. Radius 0.7 pushes the last
                        // stop beyond the element's bounds.
                        return
                            new RadialGradientBrush()
                            {
                                Center = new Point(0.5, 0.5),
                                GradientOrigin = new Point(0.3, 0.3),
                                RadiusX = 0.7,
                                RadiusY = 0.7,
                                GradientStops = new GradientStopCollection()
                                {
                                    new GradientStop(Color.FromArgb(255, 249, 161, 170), 0),
                                    new GradientStop(Color.FromArgb(255, 251, 69, 69), 0.598),
                                    new GradientStop(Color.FromArgb(255, 232, 10, 29), 0.996)
                                }
                            };


                    // InProgress uses the same geometry as Delivered, with amber stops.
                    case ChatMessageState.InProgress:

                        return
                            new RadialGradientBrush()
                            {
                                Center = new Point(0.5, 0.5),
                                GradientOrigin = new Point(0.33, 0.2),
                                RadiusX = 0.5,
                                RadiusY = 0.5,
                                SpreadMethod = GradientSpreadMethod.Pad,
                                ColorInterpolationMode = ColorInterpolationMode.ScRgbLinearInterpolation,
                                GradientStops = new GradientStopCollection
                                {
                                    new GradientStop( Color.FromArgb(255, 255, 204, 51), 0),
                                    new GradientStop( Color.FromArgb(255, 255, 191, 0), 0.5),
                                    new GradientStop( Color.FromArgb(255, 255, 179, 71), 0.996)
                                }
                            };

                    // Every other state, including Idle, shows grey with the wider 0.7 radius.
                    default:

                        return
                            new RadialGradientBrush()
                            {
                                Center = new Point(0.5, 0.5),
                                GradientOrigin = new Point(0.3, 0.3),
                                RadiusX = 0.7,
                                RadiusY = 0.7,
                                GradientStops = new GradientStopCollection()
                                {
                                    new GradientStop(Color.FromArgb(255, 240, 240, 240), 0),
                                    new GradientStop(Color.FromArgb(255, 151, 151, 151), 0.598),
                                    new GradientStop(Color.FromArgb(255, 153, 153, 153), 0.996)
                                }
                            };
                }
            }

            // Reached only when value is not a ChatMessageState, for example when it is null.
            return new SolidColorBrush(Color.FromArgb(255, 13, 110, 15));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }


}
