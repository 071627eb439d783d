/*
 * Code-behind for a sensor information control that only loads its XAML layout when constructed.
 */
using System.Windows.Controls;
using TofSensor.ViewModels;

namespace TofSensor.View
{
    /// <summary>
    /// SensorInformationView.xaml 的互動邏輯
    /// </summary>
    public partial class SensorInformationView : UserControl
    {
        public SensorInformationView()
        {
            InitializeComponent();
        }
    }
}
