/*
 * Converts wind values for display. One class provides static lookups from a wind speed to a
 * numbered level, that level's speed range and a representative value, using two tables that share
 * the same level index. The other class turns a wind direction into an image rotation.
 */
using System;
using System.Linq;
using System.Windows.Data;
using Microsoft.Research.DynamicDataDisplay.Charts;
using System.Windows;
using LidarWare.Tools;

namespace WindDataVisual
{
    public class WindSpeedToWindLevelConverter: IValueConverter
    {
        /// <summary>
        /// Holds 19 ranges, one for each level index 0 to 18. Neighbouring bounds leave a 0.1 gap,
        /// for example 0.2 to 0.3, which GetWindLevel closes by rounding to one decimal. The last
        /// range has no upper limit.
        /// </summary>
        private static readonly Range<double>[] _wdLevels = new Range<double>[] { 
            new Range<double>(0,0.2),
            new Range<double>(0.3,1.5),
            new Range<double>(1.6,3.3), 
            new Range<double>(3.4,5.4),
            new Range<double>(5.5,7.9),            
            new Range<double>(8,10.7),
            new Range<double>(10.8,13.8),            
            new Range<double>(13.9,17.1),
            new Range<double>(17.2,20.7),            
            new Range<double>(20.8,24.4),
            new Range<double>(24.5,28.4),
            new Range<double>(28.5,32.6),
            new Range<double>(32.7,36.9),
            new Range<double>(37.0,41.4),
            new Range<double>(41.5,46.1),
            new Range<double>(46.2,50.9),
            new Range<double>(51,56),
            new Range<double>(56.1,61.2),
            new Range<double>(61.3,double.MaxValue),
         };

        /// <summary>
        /// Uses the same index as _wdLevels. The open-ended top level has NaN because it has no
        /// finite middle.
        /// </summary>
        private static readonly double[] _middleValue = new double[] { 
                                                                      0,  
                                                                      1 ,
                                                                      2 ,
                                                                      4 ,
                                                                      7 ,
                                                                      9 ,
                                                                      12,
                                                                      16,
                                                                      19 ,
                                                                      23,
                                                                      26,
                                                                      31,
                                                                      35,
                                                                      39,
                                                                      44,
                                                                      49,
                                                                      54,
                                                                      59,
                                                                      double.NaN
                                                                    };

        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion

        /// <summary>
        /// Rounding to one decimal puts every non-negative speed into exactly one range. For
        /// example, 5.46 rounds to 5.5 and lands in range index 4, 5.5 to 7.9. A negative or NaN
        /// speed matches no range, so Single throws an InvalidOperationException.
        /// </summary>
        public static int GetWindLevel(double windSpeed)
        {
            double val = Math.Round(windSpeed, 1);
            return Array.IndexOf(_wdLevels, _wdLevels.Single(r => (r.Min <= val) && (val <= r.Max)));
        }

        /// <summary>
        /// The index is not checked, so a level outside 0 to 18 throws an IndexOutOfRangeException.
        /// </summary>
        public static double GetMiddleValue(int level)
        {
            return _middleValue[level];
        }

        public static Range<double> GetLevelRange(int level)
        {
            return _wdLevels[level];
        }
    }

    public class WindDirectionToImageRotate: IValueConverter
    {
        #region IValueConverter Members

        /// <summary>
        /// The value must be a boxed float, or the cast throws. Adding 180 reverses the direction,
        /// and the modulo keeps it below 360: 270 becomes 90 and 90 becomes 270. A negative input
        /// stays negative only if it is below -180, so -30 becomes 150.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return ((float)value + 180d) % 360d;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
