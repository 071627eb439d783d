/*
 * Draws a 3D axis triad as the children of a ModelVisual3D. It draws three coloured lines from the
 * origin along +X, +Y and +Z, each capped with a two-line arrowhead and a bold letter. Optional
 * tick crosses and numeric labels are added at a regular spacing. Every property setter stores its
 * value and then calls RebuildCoordinateSystem, which clears Children and recreates every visual,
 * so each change costs a full rebuild. The rebuild runs CreateAxisLine once per axis and then
 * CreateTicksAndLabels, whose per-axis helpers all end in CreateTickLine and CreateLabel.
 */
using HelixToolkit.Wpf;
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace TofSensor.Visuals
{
    /// <summary>
    /// Simplified coordinate system visualizer
    /// </summary>
    public class SimplifiedCoordinateSystem : ModelVisual3D
    {
        // Configuration properties
        private double _axisLength = 5000.0;
        /// <summary>
        /// Clamped to at least 100 scene units, so a value of 40 is stored as 100; the length sets
        /// both where each axis ends and how many ticks fit on it.
        /// </summary>
        public double AxisLength
        {
            get { return _axisLength; }
            set
            {
                _axisLength = Math.Max(100.0, value);
                RebuildCoordinateSystem();
            }
        }

        /// <summary>
        /// Spacing between ticks, clamped to at least 50; the tick count per axis is the axis
        /// length divided by this, truncated.
        /// </summary>
        private double _tickInterval = 1000.0;
        public double TickInterval
        {
            get { return _tickInterval; }
            set
            {
                _tickInterval = Math.Max(50.0, value);
                RebuildCoordinateSystem();
            }
        }

        /// <summary>
        /// Half-length of each tick line (clamped to at least 5); numeric labels sit at twice this
        /// distance from the axis, so 100 units away with the default of 50.
        /// </summary>
        private double _tickSize = 50.0;
        public double TickSize
        {
            get { return _tickSize; }
            set
            {
                _tickSize = Math.Max(5.0, value);
                RebuildCoordinateSystem();
            }
        }

        /// <summary>
        /// Besides the line width, this scales the arrowhead length (5×), arrowhead width (2×) and
        /// axis-letter offset (8×); the default 8 gives 40, 16 and 64.
        /// </summary>
        private double _axisThickness = 8.0;
        public double AxisThickness
        {
            get { return _axisThickness; }
            set
            {
                _axisThickness = Math.Max(1.0, value);
                RebuildCoordinateSystem();
            }
        }

        private bool _showLabels = true;
        public bool ShowLabels
        {
            get { return _showLabels; }
            set
            {
                _showLabels = value;
                RebuildCoordinateSystem();
            }
        }

        private bool _showTicks = true;
        public bool ShowTicks
        {
            get { return _showTicks; }
            set
            {
                _showTicks = value;
                RebuildCoordinateSystem();
            }
        }

        /// <summary>
        /// Turning this off also removes ticks and labels, because the rebuild returns before
        /// creating them.
        /// </summary>
        private bool _showAxes = true;
        public bool ShowAxes
        {
            get { return _showAxes; }
            set
            {
                _showAxes = value;
                RebuildCoordinateSystem();
            }
        }

        // Colors
        private Color _xAxisColor = Colors.Red;
        /// <summary>
        /// Like every other setter here, assigning even an unchanged colour triggers a full
        /// rebuild.
        /// </summary>
        public Color XAxisColor
        {
            get { return _xAxisColor; }
            set
            {
                _xAxisColor = value;
                RebuildCoordinateSystem();
            }
        }

        private Color _yAxisColor = Color.FromRgb(0, 180, 0);
        public Color YAxisColor
        {
            get { return _yAxisColor; }
            set
            {
                _yAxisColor = value;
                RebuildCoordinateSystem();
            }
        }

        private Color _zAxisColor = Colors.Blue;
        public Color ZAxisColor
        {
            get { return _zAxisColor; }
            set
            {
                _zAxisColor = value;
                RebuildCoordinateSystem();
            }
        }

        private Color _tickColor = Colors.Gray;
        public Color TickColor
        {
            get { return _tickColor; }
            set
            {
                _tickColor = value;
                RebuildCoordinateSystem();
            }
        }

        private Color _labelColor = Colors.Black;
        public Color LabelColor
        {
            get { return _labelColor; }
            set
            {
                _labelColor = value;
                RebuildCoordinateSystem();
            }
        }

        private bool _visible = true;
        /// <summary>
        /// Unlike the other properties, this acts only when the value actually changes.
        /// </summary>
        public bool Visible
        {
            get { return _visible; }
            set
            {
                if (_visible != value)
                {
                    _visible = value;
                    // Hiding only clears the children. Setters called while hidden still clear and
                    // return early, and showing again rebuilds from whatever settings are current
                    // then.
                    if (!_visible)
                    {
                        // Remove all visuals
                        Children.Clear();
                    }
                    else
                    {
                        RebuildCoordinateSystem();
                    }
                }
            }
        }

        /// <summary>
        /// Create a new coordinate system visualizer
        /// </summary>
        public SimplifiedCoordinateSystem()
        {
            // Create the coordinate system
            RebuildCoordinateSystem();
        }

        /// <summary>
        /// Create a new coordinate system with specified axis length
        /// </summary>
        public SimplifiedCoordinateSystem(double axisLength)
        {
            // Assigns the field directly and builds once, rather than going through the AxisLength
            // setter.
            _axisLength = axisLength;
            RebuildCoordinateSystem();
        }

        /// <summary>
        /// Rebuild all coordinate system visuals based on current settings
        /// </summary>
        private void RebuildCoordinateSystem()
        {
            // Clear existing visuals
            Children.Clear();

            // Children is already empty at this point, so a hidden or axis-less triad leaves no
            // visuals at all.
            if (!_visible || !_showAxes)
                return;

            // Create main axes
            CreateAxisLine(new Point3D(0, 0, 0), new Point3D(_axisLength, 0, 0), _xAxisColor, "X");
            CreateAxisLine(new Point3D(0, 0, 0), new Point3D(0, _axisLength, 0), _yAxisColor, "Y");
            CreateAxisLine(new Point3D(0, 0, 0), new Point3D(0, 0, _axisLength), _zAxisColor, "Z");

            // Create ticks and labels if requested
            if (_showTicks || _showLabels)
            {
                // Entered when either flag is set; each per-axis helper checks the two flags
                // separately, so ticks and labels can be shown independently.
                CreateTicksAndLabels();
            }
        }

        /// <summary>
        /// Create an axis line with an arrow at the end
        /// </summary>
        private void CreateAxisLine(Point3D start, Point3D end, Color color, string axisName)
        {
            // Create main axis line
            var axisLine = new LinesVisual3D
            {
                Points = { start, end },
                Thickness = _axisThickness,
                Color = color
            };
            // Each axis adds its line first, then its two arrowhead lines, then its letter label.
            Children.Add(axisLine);

            // Create arrow at the end
            CreateSimpleArrow(end, axisName, color);

            // Create axis label
            CreateAxisLabel(end, axisName, color);
        }

        /// <summary>
        /// Create a simple arrow using lines
        /// </summary>
        private void CreateSimpleArrow(Point3D position, string axisName, Color color)
        {
            // Direction vectors for arrow
            Vector3D arrowDir;
            Vector3D perpDir1;
            Vector3D perpDir2;

            // Set arrow directions based on axis
            switch (axisName)
            {
                // Each axis gets its own unit direction plus the two other unit axes. The two
                // arrowhead sides are swept toward different perpendiculars, so the head is two
                // lines in separate planes rather than a flat V.
                case "X":
                    arrowDir = new Vector3D(1, 0, 0);
                    perpDir1 = new Vector3D(0, 1, 0);
                    perpDir2 = new Vector3D(0, 0, 1);
                    break;
                case "Y":
                    arrowDir = new Vector3D(0, 1, 0);
                    perpDir1 = new Vector3D(1, 0, 0);
                    perpDir2 = new Vector3D(0, 0, 1);
                    break;
                case "Z":
                    arrowDir = new Vector3D(0, 0, 1);
                    perpDir1 = new Vector3D(1, 0, 0);
                    perpDir2 = new Vector3D(0, 1, 0);
                    break;
                // Any name other than X, Y or Z gets no arrowhead.
                default:
                    return;
            }

            // Arrow size
            double arrowLength = _axisThickness * 5;
            // The tip is placed arrowLength beyond the axis end, so the whole head lies past the
            // line. For the X axis at 5000 with thickness 8, the tip is at (5040,0,0).
            double arrowWidth = _axisThickness * 2;

            // Arrow end point
            Point3D arrowTip = new Point3D(
                position.X + arrowDir.X * arrowLength,
                position.Y + arrowDir.Y * arrowLength,
                position.Z + arrowDir.Z * arrowLength
            );

            // Create two lines for the arrow sides
            var arrowSide1 = new LinesVisual3D();
            arrowSide1.Points.Add(arrowTip);
            // Steps back 70% of the arrow length and out by the width. With thickness 8 on X, this
            // side ends at (5012,16,0).
            arrowSide1.Points.Add(new Point3D(
                arrowTip.X - arrowDir.X * arrowLength * 0.7 + perpDir1.X * arrowWidth,
                arrowTip.Y - arrowDir.Y * arrowLength * 0.7 + perpDir1.Y * arrowWidth,
                arrowTip.Z - arrowDir.Z * arrowLength * 0.7 + perpDir1.Z * arrowWidth
            ));
            arrowSide1.Thickness = _axisThickness;
            arrowSide1.Color = color;
            Children.Add(arrowSide1);

            var arrowSide2 = new LinesVisual3D();
            arrowSide2.Points.Add(arrowTip);
            // Same construction toward the second perpendicular; on X with thickness 8 it ends at
            // (5012,0,16).
            arrowSide2.Points.Add(new Point3D(
                arrowTip.X - arrowDir.X * arrowLength * 0.7 + perpDir2.X * arrowWidth,
                arrowTip.Y - arrowDir.Y * arrowLength * 0.7 + perpDir2.Y * arrowWidth,
                arrowTip.Z - arrowDir.Z * arrowLength * 0.7 + perpDir2.Z * arrowWidth
            ));
            arrowSide2.Thickness = _axisThickness;
            arrowSide2.Color = color;
            Children.Add(arrowSide2);
        }

        /// <summary>
        /// Create an axis label
        /// </summary>
        private void CreateAxisLabel(Point3D position, string axisName, Color color)
        {
            // Offset for label position
            double offset = _axisThickness * 8;

            // Starts at the axis end, so an unrecognised axis name puts the label exactly there.
            // For X with thickness 8 the label lands at (5064,0,0), just past the arrow tip at
            // 5040.
            Point3D labelPosition = position;
            switch (axisName)
            {
                case "X":
                    labelPosition = new Point3D(position.X + offset, position.Y, position.Z);
                    break;
                case "Y":
                    labelPosition = new Point3D(position.X, position.Y + offset, position.Z);
                    break;
                case "Z":
                    labelPosition = new Point3D(position.X, position.Y, position.Z + offset);
                    break;
            }

            // Create axis label
            CreateLabel(labelPosition, axisName, color, 14, true);
        }

        /// <summary>
        /// Create ticks and numeric labels along the axes
        /// </summary>
        private void CreateTicksAndLabels()
        {
            // Ticks start at one interval, never at the origin, and stop at the last whole
            // multiple within the axis. A length of 5000 with interval 1000 gives ticks at 1000
            // through 5000. With interval 1500 the count is 3, giving 1500, 3000 and 4500. A
            // length shorter than the interval gives none.
            int count = (int)(_axisLength / _tickInterval);

            for (int i = 1; i <= count; i++)
            {
                // All three axes share the same positions, so the same values appear on X, Y and
                // Z.
                double pos = i * _tickInterval;

                // X-axis ticks and labels
                CreateXTick(pos);

                // Y-axis ticks and labels
                CreateYTick(pos);

                // Z-axis ticks and labels
                CreateZTick(pos);
            }
        }

        /// <summary>
        /// Create tick and label for X axis
        /// </summary>
        private void CreateXTick(double x)
        {
            // Tick line - Y direction
            if (_showTicks)
            {
                // The X tick is a cross of two lines, one along Y and one along Z, each spanning
                // from -TickSize to +TickSize through the axis.
                CreateTickLine(
                    new Point3D(x, -_tickSize, 0),
                    new Point3D(x, _tickSize, 0),
                    _tickColor
                );

                // Tick line - Z direction
                CreateTickLine(
                    new Point3D(x, 0, -_tickSize),
                    new Point3D(x, 0, _tickSize),
                    _tickColor
                );
            }

            // Label
            if (_showLabels)
            {
                // Two copies of the value are placed, one offset on the -Y side and one on the -Z
                // side of the axis.
                CreateLabel(
                    new Point3D(x, -_tickSize * 2, 0),
                    FormatNumber(x),
                    _labelColor,
                    12,
                    false
                );

                CreateLabel(
                    new Point3D(x, 0, -_tickSize * 2),
                    FormatNumber(x),
                    _labelColor,
                    12,
                    false
                );
            }
        }

        /// <summary>
        /// Create tick and label for Y axis
        /// </summary>
        private void CreateYTick(double y)
        {
            // Tick line - X direction
            if (_showTicks)
            {
                // The Y tick crosses the axis along X and Z, mirroring the X-axis layout.
                CreateTickLine(
                    new Point3D(-_tickSize, y, 0),
                    new Point3D(_tickSize, y, 0),
                    _tickColor
                );

                // Tick line - Z direction
                CreateTickLine(
                    new Point3D(0, y, -_tickSize),
                    new Point3D(0, y, _tickSize),
                    _tickColor
                );
            }

            // Label
            if (_showLabels)
            {
                // Y labels sit on the -X and -Z sides, at twice the tick size.
                CreateLabel(
                    new Point3D(-_tickSize * 2, y, 0),
                    FormatNumber(y),
                    _labelColor,
                    12,
                    false
                );

                CreateLabel(
                    new Point3D(0, y, -_tickSize * 2),
                    FormatNumber(y),
                    _labelColor,
                    12,
                    false
                );
            }
        }

        /// <summary>
        /// Create tick and label for Z axis
        /// </summary>
        private void CreateZTick(double z)
        {
            // Tick line - X direction
            if (_showTicks)
            {
                // The Z tick crosses the axis along X and Y.
                CreateTickLine(
                    new Point3D(-_tickSize, 0, z),
                    new Point3D(_tickSize, 0, z),
                    _tickColor
                );

                // Tick line - Y direction
                CreateTickLine(
                    new Point3D(0, -_tickSize, z),
                    new Point3D(0, _tickSize, z),
                    _tickColor
                );
            }

            // Label
            if (_showLabels)
            {
                // Z labels sit on the -X and -Y sides, at twice the tick size.
                CreateLabel(
                    new Point3D(-_tickSize * 2, 0, z),
                    FormatNumber(z),
                    _labelColor,
                    12,
                    false
                );

                CreateLabel(
                    new Point3D(0, -_tickSize * 2, z),
                    FormatNumber(z),
                    _labelColor,
                    12,
                    false
                );
            }
        }

        /// <summary>
        /// Create a simple line
        /// </summary>
        private void CreateTickLine(Point3D start, Point3D end, Color color)
        {
            var line = new LinesVisual3D();
            line.Points.Add(start);
            line.Points.Add(end);
            // Tick width is fixed at 2, independent of AxisThickness and TickSize.
            line.Thickness = 2;
            line.Color = color;
            Children.Add(line);
        }

        /// <summary>
        /// Create a text label
        /// </summary>
        private void CreateLabel(Point3D position, string text, Color color, double fontSize, bool bold)
        {
            // Helix billboard text faces the camera; the transparent background keeps only the
            // glyphs visible over the scene.
            var label = new BillboardTextVisual3D
            {
                Text = text,
                Position = position,
                Foreground = new SolidColorBrush(color),
                Background = Brushes.Transparent,
                FontSize = fontSize,
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal
            };
            Children.Add(label);
        }

        /// <summary>
        /// Format a number for display in labels
        /// </summary>
        private string FormatNumber(double value)
        {
            // Values within 0.001 of zero print as "0".
            if (Math.Abs(value) < 0.001)
                return "0";

            // The cast truncates toward zero instead of rounding. For example, 1500.7 becomes
            // "1500", and an interval of 75.5 labels its ticks 75, 151 and 226.
            return ((int)value).ToString();
        }

        /// <summary>
        /// Set coordinate system visibility
        /// </summary>
        public void SetVisibility(bool isVisible)
        {
            // Goes through the Visible setter, so calling this with the current state does
            // nothing.
            Visible = isVisible;
        }
    }
}
