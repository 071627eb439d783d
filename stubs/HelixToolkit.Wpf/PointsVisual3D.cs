// Stand-in for HelixToolkit.Wpf's PointsVisual3D, written from the callers in src/. It keeps the
// points, size and colour; it builds no geometry.
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public class PointsVisual3D : ModelVisual3D
    {
        public Point3DCollection Points { get; set; }

        public double Size { get; set; }

        public Color Color { get; set; }
    }
}
