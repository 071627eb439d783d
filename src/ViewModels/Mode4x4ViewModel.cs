/*
 * Builds a 16 by 16 depth map page over the shared channel list; isSignal picks distance or
 * confidence display.
 */
using System.Collections.ObjectModel;
using TofSensor.Model;

namespace TofSensor.ViewModels
{
    /// <summary>
    /// 16x16 深度图页面（256 个通道）
    /// </summary>
    public class Mode4x4ViewModel : DepthMapViewModel
    {
        public Mode4x4ViewModel(ObservableCollection<SensorChannel> channels, bool isSignal)
            : base(channels, isSignal, 16, 16)
        {
        }
    }
}
