/*
 * Builds a 32 by 32 depth map page over the shared channel list; isSignal picks distance or
 * confidence display.
 */
using System.Collections.ObjectModel;
using TofSensor.Model;

namespace TofSensor.ViewModels
{
    /// <summary>
    /// 32x32 深度图页面（1024 个通道）
    /// </summary>
    public class Mode32x32ViewModel : DepthMapViewModel
    {
        public Mode32x32ViewModel(ObservableCollection<SensorChannel> channels, bool isSignal)
            : base(channels, isSignal, 32, 32)
        {
        }
    }
}
