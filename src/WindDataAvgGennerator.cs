/*
 * Averages wind profiles per height bin by summing vector components over several Add calls and
 * turning them back into speed and direction in Generate. A caller resets with ClearToCaculating,
 * adds every profile of one time window, then calls Generate once. That order matters, because
 * Generate divides some of the sums in place.
 */
using System;
using Wind.Data;
using LidarWare.Tools;

namespace WindDataVisual
{
    public class WindDataAvgGennerator
    {
        /// <summary>
        /// Counts, for each height bin, only the samples whose wind speed was not NaN. This is the
        /// divisor in Generate.
        /// </summary>
        private int[] _avgTimes;
        /// <summary>
        /// Sums of the speed times the sine of the direction, and below, the speed times the
        /// cosine. Averaging these components instead of the raw angles keeps directions near 0°
        /// and 360° from cancelling out.
        /// </summary>
        private double[] _fxData;
        private double[] _fyData;
        private float[] _height;
        private float[] _windDirection;
        private float[] _windSpeed;
        private float[] _verticalWind;
        private float[] _windSNR;
        /// <summary>
        /// Counts the Add calls since the last reset. Generate uses it only to tell whether
        /// anything was added.
        /// </summary>
        private int _count;
        /// <summary>
        /// 复位
        /// </summary>
        public void ClearToCaculating()
        {
            // The arrays are kept rather than reallocated, so the number of bins stays fixed by
            // the first profile ever added.
            _count = 0;
            if (_avgTimes != null)
                Helper.ZeroMe(_avgTimes);
            if (_fxData != null)
                Helper.ZeroMe(_fxData);
            if (_fyData != null)
                Helper.ZeroMe(_fyData);
            if (_height != null)
                Helper.ZeroMe(_height);
            if (_windDirection != null)
                Helper.ZeroMe(_windDirection);
            if (_windSpeed != null)
                Helper.ZeroMe(_windSpeed);
            if (_verticalWind != null)
                Helper.ZeroMe(_verticalWind);
            if (_windSNR != null)
                Helper.ZeroMe(_windSNR);
        }

        public void Add(WindData wd)
        {
            this.Add(wd.Datas);
        }

        public void Add(WindDataBin wdBin)
        {
            this.Add(WindDataHelper.ToWindRawDataArray(wdBin.Data));
        }

        /// <summary>
        /// The first call sizes all the arrays to this profile's length. A later profile must be no
        /// longer than that, or the indexing throws; a shorter one leaves the remaining bins
        /// untouched.
        /// </summary>
        public void Add(WindRawData[] datas)
        {
            if (_height == null)
            {
                _height = new float[datas.Length];
                _avgTimes = new int[datas.Length];
                _fxData = new double[datas.Length];
                _fyData = new double[datas.Length];
                _windDirection = new float[datas.Length];
                _windSpeed = new float[datas.Length];
                _verticalWind = new float[datas.Length];
                _windSNR = new float[datas.Length];
            }

            for (int i = 0; i < datas.Length; i++)
            {
                // The height is overwritten on every sample, even one with a NaN speed, so
                // Generate reports the heights of the most recent profile.
                _height[i] = datas[i].Range;
                if (!float.IsNaN(datas[i].WindSpeed))
                {
                    _avgTimes[i]++;
                    // Two samples of 10 m/s at 350° and 10° give an x sum of 0 and a y sum of
                    // about 19.70. The per-sample means are then 0 and about 9.85.
                    _fxData[i] += datas[i].WindSpeed * Math.Sin(datas[i].WindDirection * Math.PI / 180);
                    _fyData[i] += datas[i].WindSpeed * Math.Cos(datas[i].WindDirection * Math.PI / 180);
                    _verticalWind[i] += datas[i].VerticalAirFlow;
                    _windSNR[i] += datas[i].WindSNR;
                }
            }
            _count++;
        }

        /// <summary>
        /// Returns null when nothing was added since the last reset. Otherwise it returns one point
        /// per height bin, each stamped with dt.
        /// </summary>
        public PointWindData[] Generate(DateTime dt)
        {
            PointWindData[] ret = null;
            if (_count != 0)
            {
                int count = _height.Length;
                ret = new PointWindData[count];

                float wd;
                float ws;

                double avgFx, avgFy;
                for (int i = 0; i < count; i++)
                {
                    if (_avgTimes[i] != 0)
                    {
                        avgFx = _fxData[i] / _avgTimes[i];                            
                        avgFy = _fyData[i] / _avgTimes[i];
                        // Atan2(x, y) measures the angle clockwise from the y component, which
                        // gives compass-style degrees; negative results are shifted into 0 to 360.
                        // Continuing the example, the mean components 0 and 9.85 give 0° at 9.85
                        // m/s, where averaging the angles directly would have given 180°.
                        wd = (float)(Math.Atan2(avgFx, avgFy) * 180 / Math.PI);
                        if (wd < 0)
                            wd = wd + 360;
                        ws = (float)Math.Sqrt(Math.Pow(avgFx, 2) + Math.Pow(avgFy, 2));
                        // These are divided in place, so a second Generate without a reset would
                        // divide the same sums again.
                        _verticalWind[i] /= _avgTimes[i];
                        _windSNR[i] /= _avgTimes[i];
                    }
                    else
                    {
                        // A bin with no valid samples in the window is reported as NaN in every
                        // field instead of zero.
                        wd = float.NaN;
                        ws = float.NaN;
                        _verticalWind[i] = float.NaN;
                        _windSNR[i] = float.NaN;
                    }
                    ret[i] = new PointWindData{
                                                 Height = _height[i],
                                                 WindDirection = wd,
                                                 WindSpeed = ws,
                                                 AcquiredAt = dt, VerticalWindSpeed = _verticalWind[i], WindSNR = _windSNR[i] };
                }
            }
            return ret;
        }
    }
}
