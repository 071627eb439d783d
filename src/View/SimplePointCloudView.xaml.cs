/*
 * Code-behind for a point cloud control built on HelixToolkit.Wpf; its constructor loads the XAML
 * layout and then calls EnableMouseControl, with all other content defined in the markup.
 */
using System.Windows;
using System.Windows.Controls;
using HelixToolkit.Wpf;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using TofSensor.ViewModels;

namespace TofSensor.View
{
    /// <summary>
    /// SimplePointCloudView.xaml 的互動邏輯
    /// </summary>
    public partial class SimplePointCloudView : UserControl
    {
        public SimplePointCloudView()
        {
            InitializeComponent();

            // 啟用滑鼠控制
            EnableMouseControl();
        }

        /// <summary>
        /// 啟用滑鼠控制
        /// </summary>
        private void EnableMouseControl()
        {
        }
    }
}
