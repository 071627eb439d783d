/*
 * Builds a 3D axis gizmo as child visuals of a ModelVisual3D. It draws three positive-direction
 * axis lines with two-stroke arrowheads and letter labels, plus tick marks and numeric billboard
 * labels on both the positive and negative side of each axis. Every style or geometry setter
 * stores its value and then calls UpdateCoordinateSystem, which discards all children and
 * regenerates everything from the current fields. Changing several properties therefore costs one
 * full rebuild each. Geometry is built around (0,0,0), and the whole group is moved to Origin
 * through Transform. Visible and SetVisibility clear or rebuild the children, while SetScale
 * rewrites tick spacing, tick size and label offset together.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;

namespace TofSensor.Visuals
{
    /// <summary>
    /// カスタム座標系を表示する3Dビジュアル要素です。
    /// X, Y, Z軸が明確に表示され、目盛りが付いています。
    /// </summary>
    public class CustomCoordinateSystem : ModelVisual3D
    {
        /// <summary>
        /// Length of each axis line in model units; together with _tickInterval it also fixes how
        /// many ticks appear on each side, e.g. 1000 / 200 gives 5.
        /// </summary>
        private double _axisLength = 1000;
        private double _tickInterval = 200;
        /// <summary>
        /// Half-length of each tick stroke: a tick spans from -_tickSize to +_tickSize across the
        /// axis, so the default draws 20-unit marks.
        /// </summary>
        private double _tickSize = 10;
        /// <summary>
        /// Thickness of the axis lines and arrow barbs; the arrow shaft uses 1.5 times this, while
        /// tick strokes keep a fixed 1.5.
        /// </summary>
        private double _axisThickness = 2;
        /// <summary>
        /// Distance from the arrow tip to the axis letter, and half the distance from an axis to
        /// its numeric tick labels, which sit at -2 × this (-30 by default).
        /// </summary>
        private double _labelOffset = 15;
        private bool _showLabels = true;
        private bool _showTicks = true;
        private bool _showAxes = true;
        /// <summary>
        /// Translation applied to the whole visual through Transform; the child geometry itself is
        /// always built at the model origin.
        /// </summary>
        private Point3D _origin = new Point3D(0, 0, 0);
        
        private Color _xAxisColor = Colors.Red;
        private Color _yAxisColor = Colors.Green;
        private Color _zAxisColor = Colors.Blue;
        private Color _tickColor = Colors.Gray;
        private Color _labelColor = Colors.White;
        
        /// <summary>
        /// Master switch checked before any other flag: when false the children stay empty
        /// regardless of ShowAxes, ShowTicks or ShowLabels.
        /// </summary>
        private bool _visible = true;

        /// <summary>
        /// 座標軸の長さを取得または設定します。
        /// </summary>
        public double AxisLength
        {
            get => _axisLength;
            set
            {
                _axisLength = value;
                // Each setter rebuilds immediately without comparing old and new values, so
                // assigning the same value still clears and regenerates all children.
                UpdateCoordinateSystem();
            }
        }

        /// <summary>
        /// 目盛りの間隔を取得または設定します。
        /// </summary>
        public double TickInterval
        {
            get => _tickInterval;
            set
            {
                _tickInterval = value;
                UpdateCoordinateSystem();
            }
        }

        /// <summary>
        /// 目盛りのサイズを取得または設定します。
        /// </summary>
        public double TickSize
        {
            get => _tickSize;
            set
            {
                _tickSize = value;
                UpdateCoordinateSystem();
            }
        }

        /// <summary>
        /// 軸の太さを取得または設定します。
        /// </summary>
        public double AxisThickness
        {
            get => _axisThickness;
            set
            {
                _axisThickness = value;
                UpdateCoordinateSystem();
            }
        }

        /// <summary>
        /// ラベルと軸の間のオフセットを取得または設定します。
        /// </summary>
        public double LabelOffset
        {
            get => _labelOffset;
            set
            {
                _labelOffset = value;
                UpdateCoordinateSystem();
            }
        }

        /// <summary>
        /// 軸のラベルを表示するかどうかを取得または設定します。
        /// </summary>
        public bool ShowLabels
        {
            get => _showLabels;
            set
            {
                _showLabels = value;
                UpdateCoordinateSystem();
            }
        }

        /// <summary>
        /// 軸の目盛りを表示するかどうかを取得または設定します。
        /// </summary>
        public bool ShowTicks
        {
            get => _showTicks;
            set
            {
                _showTicks = value;
                UpdateCoordinateSystem();
            }
        }

        /// <summary>
        /// 座標軸を表示するかどうかを取得または設定します。
        /// </summary>
        public bool ShowAxes
        {
            get => _showAxes;
            set
            {
                _showAxes = value;
                UpdateCoordinateSystem();
            }
        }

        /// <summary>
        /// 座標系の原点を取得または設定します。
        /// </summary>
        public Point3D Origin
        {
            get => _origin;
            set
            {
                _origin = value;
                UpdateCoordinateSystem();
            }
        }

        /// <summary>
        /// X軸の色を取得または設定します。
        /// </summary>
        public Color XAxisColor
        {
            get => _xAxisColor;
            set
            {
                _xAxisColor = value;
                UpdateCoordinateSystem();
            }
        }

        /// <summary>
        /// Y軸の色を取得または設定します。
        /// </summary>
        public Color YAxisColor
        {
            get => _yAxisColor;
            set
            {
                _yAxisColor = value;
                UpdateCoordinateSystem();
            }
        }

        /// <summary>
        /// Z軸の色を取得または設定します。
        /// </summary>
        public Color ZAxisColor
        {
            get => _zAxisColor;
            set
            {
                _zAxisColor = value;
                UpdateCoordinateSystem();
            }
        }

        /// <summary>
        /// 目盛りの色を取得または設定します。
        /// </summary>
        public Color TickColor
        {
            get => _tickColor;
            set
            {
                _tickColor = value;
                UpdateCoordinateSystem();
            }
        }

        /// <summary>
        /// ラベルの色を取得または設定します。
        /// </summary>
        public Color LabelColor
        {
            get => _labelColor;
            set
            {
                _labelColor = value;
                UpdateCoordinateSystem();
            }
        }

        /// <summary>
        /// 座標系の表示/非表示を取得または設定します。
        /// </summary>
        public bool Visible
        {
            get => _visible;
            set
            {
                // Unlike the other setters, this one ignores assignments equal to the current
                // state, so setting the same value does not rebuild.
                if (_visible != value)
                {
                    _visible = value;
                    UpdateVisibility();
                }
            }
        }

        /// <summary>
        /// デフォルト設定でカスタム座標系のインスタンスを初期化します。
        /// </summary>
        public CustomCoordinateSystem()
        {
            // Builds the default geometry so a newly constructed instance shows axes without
            // setting any property.
            UpdateCoordinateSystem();
        }

        /// <summary>
        /// 指定された軸の長さでカスタム座標系のインスタンスを初期化します。
        /// </summary>
        public CustomCoordinateSystem(double axisLength) : this()
        {
            // The chained parameterless constructor has already built the default 1000-unit
            // geometry; writing the field directly and rebuilding replaces it with the requested
            // length.
            _axisLength = axisLength;
            UpdateCoordinateSystem();
        }

        /// <summary>
        /// 座標系表示を更新します。
        /// </summary>
        private void UpdateCoordinateSystem()
        {
            // Rebuilding always starts from an empty child list, so no earlier line or label
            // survives a property change.
            Children.Clear();

            // ShowAxes gates the whole gizmo: when it is false nothing is drawn, not even ticks or
            // labels.
            if (!_visible || !_showAxes)
                return;

            // 軸・目盛り・ラベルは原点 (0, 0, 0) 基準で作成し、全体を Origin へ平行移動します。
            Transform = new TranslateTransform3D(_origin.X, _origin.Y, _origin.Z);

            // X軸（赤色）
            CreateAxis(new Point3D(0, 0, 0), new Point3D(_axisLength, 0, 0), _xAxisColor, "X");

            // Y軸（緑色）
            CreateAxis(new Point3D(0, 0, 0), new Point3D(0, _axisLength, 0), _yAxisColor, "Y");

            // Z軸（青色）
            CreateAxis(new Point3D(0, 0, 0), new Point3D(0, 0, _axisLength), _zAxisColor, "Z");

            // 目盛りとラベルを作成
            if (_showTicks || _showLabels)
            {
                CreateTicksAndLabels();
            }
        }

        /// <summary>
        /// 表示/非表示を更新します。
        /// </summary>
        private void UpdateVisibility()
        {
            // Hiding only clears the children; the stored settings are kept, and showing again
            // rebuilds from them through UpdateCoordinateSystem.
            if (!_visible)
            {
                Children.Clear();
            }
            else
            {
                UpdateCoordinateSystem();
            }
        }

        /// <summary>
        /// 軸線を作成します。
        /// </summary>
        private void CreateAxis(Point3D start, Point3D end, Color color, string axisName)
        {
            // 軸線
            LinesVisual3D line = new LinesVisual3D();
            line.Points.Add(start);
            line.Points.Add(end);
            line.Thickness = _axisThickness;
            line.Color = color;
            Children.Add(line);

            // 矢印（軸の向きの単位ベクトル）
            Vector3D direction = end - start;
            // Normalising yields a unit vector so arrow dimensions in CreateSimpleArrow are in
            // model units regardless of axis length; for the X axis (1000,0,0) becomes (1,0,0).
            direction.Normalize();
            CreateSimpleArrow(end, direction, color, axisName);
        }

        /// <summary>
        /// シンプルな矢印を作成します。
        /// </summary>
        private void CreateSimpleArrow(Point3D point, Vector3D direction, Color color, string axisName)
        {
            // Arrow dimensions are fixed constants and follow neither AxisThickness nor SetScale:
            // the shaft extends 30 units past the axis end and each barb reaches 12 units
            // sideways.
            double arrowLength = 30;
            double arrowWidth = 12;
            
            // 直交ベクトルを計算
            Vector3D right, up;
            // Picks two unit vectors perpendicular to the axis by its dominant component; for
            // (1,0,0) this gives right = Y and up = Z, so one barb lies in the XY plane and the
            // other in the XZ plane.
            if (Math.Abs(direction.X) > 0.5)
            {
                right = new Vector3D(0, 1, 0);
                up = new Vector3D(0, 0, 1);
            }
            else if (Math.Abs(direction.Y) > 0.5)
            {
                right = new Vector3D(1, 0, 0);
                up = new Vector3D(0, 0, 1);
            }
            else
            {
                right = new Vector3D(1, 0, 0);
                up = new Vector3D(0, 1, 0);
            }

            // 矢印の線分（主線）
            LinesVisual3D mainArrow = new LinesVisual3D();
            // The shaft runs from the axis end to the tip; for the default X axis that is
            // (1000,0,0) to (1030,0,0).
            mainArrow.Points.Add(point);
            mainArrow.Points.Add(new Point3D(
                point.X + direction.X * arrowLength,
                point.Y + direction.Y * arrowLength,
                point.Z + direction.Z * arrowLength
            ));
            // The shaft is 1.5 times the axis thickness, 3 at the default of 2, heavier than the
            // axis line it continues.
            mainArrow.Thickness = _axisThickness * 1.5;
            mainArrow.Color = color;
            Children.Add(mainArrow);

            // 矢印の先端点
            Point3D tipPoint = new Point3D(
                point.X + direction.X * arrowLength,
                point.Y + direction.Y * arrowLength,
                point.Z + direction.Z * arrowLength
            );
            
            // 側面線1（右方向のみの線）
            LinesVisual3D sideArrow1 = new LinesVisual3D();
            sideArrow1.Points.Add(tipPoint);
            // The first barb steps 15 units back along the axis and 12 units along right; for the
            // X axis it runs from (1030,0,0) to (1015,12,0).
            sideArrow1.Points.Add(new Point3D(
                tipPoint.X - direction.X * 15 + right.X * arrowWidth,
                tipPoint.Y - direction.Y * 15 + right.Y * arrowWidth,
                tipPoint.Z - direction.Z * 15 + right.Z * arrowWidth
            ));
            sideArrow1.Thickness = _axisThickness;
            sideArrow1.Color = color;
            Children.Add(sideArrow1);
            
            // 側面線2（上方向のみの線）
            LinesVisual3D sideArrow2 = new LinesVisual3D();
            sideArrow2.Points.Add(tipPoint);
            // The second barb uses up instead of right, ending at (1015,0,12) for the X axis, so
            // the arrowhead is two strokes in perpendicular planes.
            sideArrow2.Points.Add(new Point3D(
                tipPoint.X - direction.X * 15 + up.X * arrowWidth,
                tipPoint.Y - direction.Y * 15 + up.Y * arrowWidth,
                tipPoint.Z - direction.Z * 15 + up.Z * arrowWidth
            ));
            sideArrow2.Thickness = _axisThickness;
            sideArrow2.Color = color;
            Children.Add(sideArrow2);

            // ラベル
            Point3D labelPosition = new Point3D(
                point.X + direction.X * (arrowLength + _labelOffset),
                point.Y + direction.Y * (arrowLength + _labelOffset),
                point.Z + direction.Z * (arrowLength + _labelOffset)
            );
            CreateLabel(labelPosition, axisName, color);
        }

        /// <summary>
        /// 目盛りとラベルを作成します。
        /// </summary>
        private void CreateTicksAndLabels()
        {
            // Truncating division counts whole intervals that fit on the axis, e.g. 1000 / 300 =
            // 3.33 gives 3 ticks at 300, 600 and 900; any remainder past the last tick gets no
            // mark.
            int tickCount = (int)(_axisLength / _tickInterval);
            
            // 正方向の軸上の目盛り
            for (int i = 1; i <= tickCount; i++)
            {
                double pos = i * _tickInterval;
                
                // X軸上の目盛り
                CreateXTick(pos);
                
                // Y軸上の目盛り
                CreateYTick(pos);
                    
                // Z軸上の目盛り
                CreateZTick(pos);
            }
            
            // 負方向の軸上の目盛りも作成
            for (int i = 1; i <= tickCount; i++)
            {
                double pos = i * _tickInterval;
                
                // X軸の負方向上の目盛り
                CreateXTick(-pos);
                
                // Y軸の負方向上の目盛り
                CreateYTick(-pos);
                
                // Z軸の負方向上の目盛り
                CreateZTick(-pos);
            }
        }

        /// <summary>
        /// X軸上の目盛りを作成します。
        /// </summary>
        private void CreateXTick(double x)
        {
            // X軸上の目盛り（XY平面）
            if (_showTicks)
            {
                // Each tick is a cross of two short strokes perpendicular to the axis, one along Y
                // and one along Z, so it shows from either side view; stroke thickness is a fixed
                // 1.5.
                LinesVisual3D xLineZ = new LinesVisual3D();
                xLineZ.Points.Add(new Point3D(x, -_tickSize, 0));
                xLineZ.Points.Add(new Point3D(x, _tickSize, 0));
                xLineZ.Thickness = 1.5;
                xLineZ.Color = _tickColor;
                Children.Add(xLineZ);
                
                // X軸上の目盛り（XZ平面）
                LinesVisual3D xLineY = new LinesVisual3D();
                xLineY.Points.Add(new Point3D(x, 0, -_tickSize));
                xLineY.Points.Add(new Point3D(x, 0, _tickSize));
                xLineY.Thickness = 1.5;
                xLineY.Color = _tickColor;
                Children.Add(xLineY);
            }
            
            if (_showLabels)
            {
                // 数値ラベル（XY平面）
                CreateLabel(new Point3D(x, -_labelOffset * 2, 0), $"{x:F0}", _labelColor);
                
                // 数値ラベル（XZ平面）
                CreateLabel(new Point3D(x, 0, -_labelOffset * 2), $"{x:F0}", _labelColor);
            }
        }

        /// <summary>
        /// Y軸上の目盛りを作成します。
        /// </summary>
        private void CreateYTick(double y)
        {
            // Y軸上の目盛り（XY平面）
            if (_showTicks)
            {
                // Same cross-shaped tick as CreateXTick, with strokes along X and Z at height y.
                LinesVisual3D yLineX = new LinesVisual3D();
                yLineX.Points.Add(new Point3D(-_tickSize, y, 0));
                yLineX.Points.Add(new Point3D(_tickSize, y, 0));
                yLineX.Thickness = 1.5;
                yLineX.Color = _tickColor;
                Children.Add(yLineX);
                
                // Y軸上の目盛り（YZ平面）
                LinesVisual3D yLineZ = new LinesVisual3D();
                yLineZ.Points.Add(new Point3D(0, y, -_tickSize));
                yLineZ.Points.Add(new Point3D(0, y, _tickSize));
                yLineZ.Thickness = 1.5;
                yLineZ.Color = _tickColor;
                Children.Add(yLineZ);
            }
            
            if (_showLabels)
            {
                // 数値ラベル（XY平面）
                CreateLabel(new Point3D(-_labelOffset * 2, y, 0), $"{y:F0}", _labelColor);
                
                // 数値ラベル（YZ平面）
                CreateLabel(new Point3D(0, y, -_labelOffset * 2), $"{y:F0}", _labelColor);
            }
        }

        /// <summary>
        /// Z軸上の目盛りを作成します。
        /// </summary>
        private void CreateZTick(double z)
        {
            // Z軸上の目盛り（XZ平面）
            if (_showTicks)
            {
                // Strokes along X and Y at depth z; labels are offset along -X and -Y.
                LinesVisual3D zLineX = new LinesVisual3D();
                zLineX.Points.Add(new Point3D(-_tickSize, 0, z));
                zLineX.Points.Add(new Point3D(_tickSize, 0, z));
                zLineX.Thickness = 1.5;
                zLineX.Color = _tickColor;
                Children.Add(zLineX);
                
                // Z軸上の目盛り（YZ平面）
                LinesVisual3D zLineY = new LinesVisual3D();
                zLineY.Points.Add(new Point3D(0, -_tickSize, z));
                zLineY.Points.Add(new Point3D(0, _tickSize, z));
                zLineY.Thickness = 1.5;
                zLineY.Color = _tickColor;
                Children.Add(zLineY);
            }
            
            if (_showLabels)
            {
                // 数値ラベル（XZ平面）
                CreateLabel(new Point3D(-_labelOffset * 2, 0, z), $"{z:F0}", _labelColor);
                
                // 数値ラベル（YZ平面）
                CreateLabel(new Point3D(0, -_labelOffset * 2, z), $"{z:F0}", _labelColor);
            }
        }

        /// <summary>
        /// ラベルを作成します。
        /// </summary>
        private void CreateLabel(Point3D position, string text, Color color)
        {
            // Billboard text faces the camera; font size 10, bold weight and 2-unit padding are
            // fixed here, and the axis letters receive their axis colour instead of LabelColor.
            BillboardTextVisual3D label = new BillboardTextVisual3D
            {
                Text = text,
                Position = position,
                Foreground = new SolidColorBrush(color),
                Background = Brushes.Transparent,
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Padding = new Thickness(2)
            };
            Children.Add(label);
        }

        /// <summary>
        /// 座標系の表示/非表示を設定します。
        /// </summary>
        public void SetVisibility(bool isVisible)
        {
            // Routes through the Visible setter, so its same-value check and clear-or-rebuild
            // logic apply.
            Visible = isVisible;
        }

        /// <summary>
        /// 座標系のスケールを設定します。
        /// </summary>
        public void SetScale(double scale)
        {
            // Scaling is absolute, not cumulative: each value is recomputed from the fixed bases
            // 200, 10 and 15, overwriting any TickInterval, TickSize or LabelOffset set earlier.
            // With scale 2.5 the interval becomes 500, so a 1000-unit axis shows 2 ticks per side.
            // Axis length, thickness and arrow size stay unchanged.
            _tickInterval = 200 * scale;
            _tickSize = 10 * scale;
            _labelOffset = 15 * scale;
            UpdateCoordinateSystem();
        }
    }
}
