/*
 * Turns a RegistrationState into a radial gradient brush: green stops for Ok, red for Failed,
 * Cleared and None, amber for RefreshingRequested, and grey for any other state. The green, red
 * and amber brushes share one geometry, an off-centre origin with radius 0.5 and linear-light
 * interpolation. The grey default uses radius 0.7 and WPF's default blending. Each call builds a
 * fresh brush, and input that is not a RegistrationState gets a flat dark green SolidColorBrush.
 */
using com.daldator.eqall.core.linphone;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace com.daldator.eqall.windows.Converters
{
    public class RegistrationStateToGradientBrushConverter : IValueConverter
    {
        /// <summary>
        /// Geometry is relative to the element's bounding box, so the same brush scales to any
        /// indicator size.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is RegistrationState)
            {
                switch ((RegistrationState)value)
                {
                    case RegistrationState.Ok:

                        // Same stops and geometry as the Delivered brush in
                        // MessageDeliveryStatusToGradientBrushConverter.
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

                    // Three states share one red brush. Its stops match the chat message failure
                    // brush, but here it uses radius 0.5 and ScRgbLinearInterpolation, so the last
                    // stop reaches the element's edge instead of lying beyond it.
                    case RegistrationState.Failed:
                    case RegistrationState.Cleared:
                    case RegistrationState.None:

                        return new RadialGradientBrush()
                        {
                            Center = new Point(0.5, 0.5),
                            GradientOrigin = new Point(0.33, 0.2),
                            RadiusX = 0.5,
                            RadiusY = 0.5,
                            SpreadMethod = GradientSpreadMethod.Pad,
                            ColorInterpolationMode = ColorInterpolationMode.ScRgbLinearInterpolation,
                            GradientStops = new GradientStopCollection()
                            {
                                new GradientStop(Color.FromArgb(255, 249, 161, 170), 0),
                                new GradientStop(Color.FromArgb(255, 251, 69, 69), 0.598),
                                new GradientStop(Color.FromArgb(255, 232, 10, 29), 0.996)
                            }
                        };


                    // RefreshingRequested gets the amber stops that chat messages in progress also
                    // use.
                    case RegistrationState.RefreshingRequested:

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

                    // Any other registration state shows grey, with the wider 0.7 radius and
                    // default interpolation.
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

            // Only input that is not a RegistrationState, such as null, reaches this flat brush.
            return new SolidColorBrush(Color.FromArgb(255, 13, 110, 15));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }


}
