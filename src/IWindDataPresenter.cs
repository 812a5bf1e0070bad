/*
 * Lists where presented data comes from and declares a presenter's calls: choosing the type,
 * beginning a load, adding one profile at a time, and ending the load.
 */
using Wind.Data;

namespace WindDataVisual
{
    public enum PresenterType
    {
        FromFile,
        OnlineHistoric,
        Realtime
    }

    /// <summary>
    /// 风数据的显示者：加载对话框把数据逐条交给它
    /// </summary>
    public interface IWindDataPresenter
    {
        void SetAverageDataType(PresenterType presenterType);

        void BeginLoadingData();

        void AddDataToPlot(WindData wdData);

        void EndLoadingData();
    }
}
