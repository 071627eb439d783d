/*
 * Builds an 8 by 8 depth map page over the shared channel list, with isSignal choosing which data
 * is shown.
 */
using System.Collections.ObjectModel;
using TofSensor.Model;

namespace TofSensor.ViewModels
{
    /// <summary>
    /// 8x8 深度图页面（64 个通道）
    /// </summary>
    public class Mode3x3ViewModel : DepthMapViewModel
    {
        public Mode3x3ViewModel(ObservableCollection<SensorChannel> channels, bool isSignal)
            : base(channels, isSignal, 8, 8)
        {
        }
    }
}
