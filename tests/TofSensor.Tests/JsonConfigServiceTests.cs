/*
 * Tests JsonConfigService against real files in a temporary directory: a saved config reads back
 * with every field intact, and a missing file yields AppConfig's defaults.
 */
using System;
using System.IO;
using TofSensor.Model;
using TofSensor.Services;
using Xunit;

namespace TofSensor.Tests
{
    public class JsonConfigServiceTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own directory, which
        /// Dispose deletes recursively.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("tofsensor").FullName;

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void SavedConfigLoadsBack()
        {
            var service = new JsonConfigService();
            string path = Path.Combine(_dir, "config.json");
            // Every value differs from its default, so a field that fails to round-trip cannot
            // pass by falling back to the default.
            service.SaveConfig(new AppConfig { SelectedMode = "16X16", Period = 30, Iteration = 600, MinDistance = 100, MaxDistance = 3000 }, path);

            AppConfig loaded = service.LoadConfig(path);

            Assert.Equal("16X16", loaded.SelectedMode);
            Assert.Equal(30, loaded.Period);
            Assert.Equal(600, loaded.Iteration);
            Assert.Equal(100, loaded.MinDistance);
            Assert.Equal(3000, loaded.MaxDistance);
        }

        [Fact]
        public void MissingFileLoadsDefaults()
        {
            AppConfig loaded = new JsonConfigService().LoadConfig(Path.Combine(_dir, "none.json"));

            // Pins the default values, so changing an AppConfig default breaks this test.
            Assert.Equal("8X8", loaded.SelectedMode);
            Assert.Equal(50, loaded.Period);
            Assert.Equal(550, loaded.Iteration);
            Assert.Equal(0, loaded.MinDistance);
            Assert.Equal(5000, loaded.MaxDistance);
        }
    }
}
