/*
 * Holds one range gate's five float readings, the fields that WindDataHelper packs into bytes.
 */
namespace Wind.Data
{
    /// <summary>
    /// 一个距离门的风数据
    /// </summary>
    public class WindRawData
    {
        public float Range { get; set; }
        public float WindSpeed { get; set; }
        public float WindDirection { get; set; }
        public float VerticalAirFlow { get; set; }
        public float WindSNR { get; set; }
    }
}
