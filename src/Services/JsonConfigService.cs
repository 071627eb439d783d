/*
 * Stores AppConfig as indented JSON text at the given path and reads it back with
 * System.Text.Json.
 */
using System.IO;
using System.Text.Json;
using TofSensor.Model;

namespace TofSensor.Services
{
    /// <summary>
    /// 以 JSON 文件保存参数配置
    /// </summary>
    public class JsonConfigService : IConfigService
    {
        /// <summary>
        /// 文件还不存在时返回默认配置
        /// </summary>
        public AppConfig LoadConfig(string path)
        {
            if (!File.Exists(path))
            {
                // The defaults come from AppConfig's own initializers, so a first run works
                // without a file.
                return new AppConfig();
            }
            return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path));
        }

        public void SaveConfig(AppConfig config, string path)
        {
            // Any existing file at the path is overwritten.
            File.WriteAllText(path, JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
