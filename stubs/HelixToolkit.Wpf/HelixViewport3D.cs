// Stand-in for HelixToolkit.Wpf's HelixViewport3D, written from the callers in src/. It is a plain
// WPF Viewport3D (Children, Camera) that keeps the viewport settings; it draws no coordinate
// system or view cube and ZoomExtents leaves the camera as it is.
using System.Windows.Controls;

namespace HelixToolkit.Wpf
{
    public class HelixViewport3D : Viewport3D
    {
        public bool ShowCoordinateSystem { get; set; }

        public bool ShowViewCube { get; set; }

        public double ViewCubeOpacity { get; set; }

        public bool ZoomExtentsWhenLoaded { get; set; }

        public double ZoomSensitivity { get; set; }

        public void ZoomExtents(double animationTime)
        {
        }
    }
}
