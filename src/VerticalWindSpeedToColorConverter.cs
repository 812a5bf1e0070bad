/*
 * Binding converter that maps a boxed float to a brush: red for positive, steel blue for negative,
 * and transparent for zero or null. Converting back throws.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using LidarWare.Tools;

namespace WindDataVisual
{
	public class VerticalWindSpeedToColorConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (value == null) return Brushes.Transparent;
			
			Brush br;
			float fValue = (float)value;
			if (fValue == 0) br = Brushes.Transparent ;
			else if (fValue > 0) br = Brushes.Red;
			else br = Brushes.SteelBlue;

			return br;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
