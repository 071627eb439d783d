// Stand-in for HelixToolkit.Wpf's LinesVisual3D, written from the callers in src/. It keeps the
// line points, thickness and colour; it builds no geometry.
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public class LinesVisual3D : ModelVisual3D
    {
        public Point3DCollection Points { get; set; } = new Point3DCollection();

        public double Thickness { get; set; }

        public Color Color { get; set; }
    }
}
