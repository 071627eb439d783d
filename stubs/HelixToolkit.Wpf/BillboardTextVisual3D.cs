// Stand-in for HelixToolkit.Wpf's BillboardTextVisual3D, written from the callers in src/. It
// keeps the text and its look; it draws nothing.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public class BillboardTextVisual3D : ModelVisual3D
    {
        public string Text { get; set; }

        public Point3D Position { get; set; }

        public Brush Foreground { get; set; }

        public Brush Background { get; set; }

        public double FontSize { get; set; }

        public FontWeight FontWeight { get; set; }

        public Thickness Padding { get; set; }
    }
}
