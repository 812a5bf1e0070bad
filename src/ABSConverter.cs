/*
 * Binding converter that returns the absolute value of a boxed float, or NaN for a null value; the
 * cast requires a float. Converting back throws.
 */
using System;
using System.Windows;
using System.Windows.Data;
using LidarWare.Tools;

namespace WindDataVisual
{
	public class ABSConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (value == null) return  double.NaN;
			return Math.Abs((float)value);
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
