/*
 * Picks one of several Geometry symbols for a wind speed by rounding it to one decimal and testing
 * thresholds from the highest down. Each symbol is a settable property, usually assigned where the
 * converter is declared. A property left unset makes the converter return null for its speed band.
 */
using System;
using System.Windows.Data;
using Microsoft.Research.DynamicDataDisplay.Charts;
using System.Windows.Media;

namespace WindDataVisual
{
    public class WindSpeedToSymbolConverter : IValueConverter
    {
        public Geometry Level0 { get; set; }

        public Geometry Level1 { get; set; }

        public Geometry Level2 { get; set; }

        public Geometry Level4 { get; set; }

        public Geometry Level8 { get; set; }

        public Geometry Level12 { get; set; }

        public Geometry Level16 { get; set; }

        public Geometry Level20 { get; set; }

        public Geometry Level24 { get; set; }

        public Geometry Level28 { get; set; }

        public Geometry Level32 { get; set; }

        public Geometry Level36 { get; set; }

        public Geometry Level40 { get; set; }

        public Geometry Level50 { get; set; }

        public Geometry Level60 { get; set; }


        #region IValueConverter Members

        /// <summary>
        /// The value must be null or a boxed float. Any other type makes the cast throw.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null || float.IsNaN((float)value))
                return null;

            Geometry ret = null;
            // Rounding happens before the thresholds are tested, so 7.96 rounds to 8.0 and selects
            // Level8, while 7.94 rounds to 7.9 and selects Level4.
            double windSpeed = Math.Round((float)value, 1);

            // The first threshold met wins. The bands are 1 to 2, 2 to 4, then steps of 4 up to
            // 40, then 40 to 50, 50 to 60 and 60 and above. Anything under 1, including negative
            // speeds, gets Level0.
            if (windSpeed >= 60)
                ret = Level60;
            else if (windSpeed >= 50)
                ret = Level50;
            else if (windSpeed >= 40)
                ret = Level40;
            else if (windSpeed >= 36)
                ret = Level36;
            else if (windSpeed >= 32)
                ret = Level32;
            else if (windSpeed >= 28)
                ret = Level28;
            else if (windSpeed >= 24)
                ret = Level24;
            else if (windSpeed >= 20)
                ret = Level20;
            else if (windSpeed >= 16)
                ret = Level16;
            else if (windSpeed >= 12)
                ret = Level12;
            else if (windSpeed >= 8)
                ret = Level8;
            else if (windSpeed >= 4)
                ret = Level4;
            else if (windSpeed >= 2)
                ret = Level2;
            else if (windSpeed >= 1)
                ret = Level1;
            else
                ret = Level0;

            return ret;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
