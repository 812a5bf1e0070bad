/*
 * Converts wind range-gate records to and from a flat byte blob. Each record becomes five
 * consecutive floats in a fixed field order, copied in the machine's native byte order.
 * ToWindRawDataArray must read the same order that ToBinary writes.
 */
using System;

namespace Wind.Data
{
    public static class WindDataHelper
    {
        /// <summary>
        /// 每个距离门的字节数：Range, WindSpeed, WindDirection, VerticalAirFlow, WindSNR 五个 float
        /// </summary>
        private const int DoorSize = 5 * sizeof(float);

        public static byte[] ToBinary(this WindRawData[] datas)
        {
            // Five floats per record, so indexes i*5 to i*5+4 hold record i; for example, 3
            // records give 15 floats and 60 bytes.
            var values = new float[datas.Length * 5];
            for (int i = 0; i < datas.Length; i++)
            {
                values[i * 5] = datas[i].Range;
                values[i * 5 + 1] = datas[i].WindSpeed;
                values[i * 5 + 2] = datas[i].WindDirection;
                values[i * 5 + 3] = datas[i].VerticalAirFlow;
                values[i * 5 + 4] = datas[i].WindSNR;
            }
            var bytes = new byte[datas.Length * DoorSize];
            Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        public static WindRawData[] ToWindRawDataArray(this byte[] data)
        {
            // Trailing bytes that do not fill a whole record are dropped: a 45-byte blob yields 11
            // floats and 2 records, so the last float and the final byte are ignored.
            var values = new float[data.Length / sizeof(float)];
            Buffer.BlockCopy(data, 0, values, 0, values.Length * sizeof(float));
            var datas = new WindRawData[data.Length / DoorSize];
            for (int i = 0; i < datas.Length; i++)
            {
                datas[i] = new WindRawData()
                {
                    Range = values[i * 5],
                    WindSpeed = values[i * 5 + 1],
                    WindDirection = values[i * 5 + 2],
                    VerticalAirFlow = values[i * 5 + 3],
                    WindSNR = values[i * 5 + 4]
                };
            }
            return datas;
        }
    }
}
