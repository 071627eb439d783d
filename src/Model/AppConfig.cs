/*
 * Holds the sensor settings as settable properties with defaults, so a new instance keeps the
 * defaults until values are assigned.
 */
namespace TofSensor.Model
{
    /// <summary>
    /// config.json 中保存的参数，默认值与 MainViewModel 的初始值相同
    /// </summary>
    public class AppConfig
    {
        // 传感器分辨率模式（AvailableModes 中的一项）
        public string SelectedMode { get; set; } = "8X8";
        public int Period { get; set; } = 50;
        public int Iteration { get; set; } = 550;
        /// <summary>
        /// Has no initializer, so it starts at 0.
        /// </summary>
        public int MinDistance { get; set; }
        public int MaxDistance { get; set; } = 5000;
    }
}
