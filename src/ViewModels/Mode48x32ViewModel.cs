/*
 * Builds a depth map 48 pixels wide and 32 high over the shared channels; isSignal picks distance
 * or confidence display.
 */
using System.Collections.ObjectModel;
using TofSensor.Model;

namespace TofSensor.ViewModels
{
    /// <summary>
    /// 48x32 深度图页面（1536 个通道）
    /// </summary>
    public class Mode48x32ViewModel : DepthMapViewModel
    {
        public Mode48x32ViewModel(ObservableCollection<SensorChannel> channels, bool isSignal)
            : base(channels, isSignal, 48, 32)
        {
        }
    }
}
