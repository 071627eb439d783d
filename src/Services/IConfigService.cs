/*
 * Loads and saves AppConfig at a given file path, so the storage format can be swapped.
 */
using TofSensor.Model;

namespace TofSensor.Services
{
    /// <summary>
    /// 参数配置的读写
    /// </summary>
    public interface IConfigService
    {
        AppConfig LoadConfig(string path);
        void SaveConfig(AppConfig config, string path);
    }
}
