// Stand-in for HelixToolkit.Wpf's GridLinesVisual3D, written from the callers in src/. It keeps
// the grid's size, spacing and fill; it builds no geometry.
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public class GridLinesVisual3D : ModelVisual3D
    {
        public double Width { get; set; }

        public double Length { get; set; }

        public double MinorDistance { get; set; }

        public double MajorDistance { get; set; }

        public double Thickness { get; set; }

        public Brush Fill { get; set; }
    }
}
