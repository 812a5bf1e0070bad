// Stand-in for the parts of the DynamicDataDisplay (D3) chart library that the program names; the library is not
// served. It holds a data source's x/y mapping and a range, nothing more.
using System;
using System.Windows;

namespace Microsoft.Research.DynamicDataDisplay.DataSources
{
    public class ObservableDataSource<T>
    {
        public Func<T, Point> XYMapping { get; private set; }

        public void SetXYMapping(Func<T, Point> mapping)
        {
            XYMapping = mapping;
        }
    }
}

namespace Microsoft.Research.DynamicDataDisplay.Charts
{
    public class Range<T>
    {
        public Range(T min, T max)
        {
            Min = min;
            Max = max;
        }

        public T Min { get; private set; }
        public T Max { get; private set; }
    }
}
