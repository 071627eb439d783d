/*
 * Draws a 3D axis gizmo whose origin sits near one corner of a square floor grid. It shows three
 * positive-direction axis lines, two-stroke arrowheads and bold letter labels, and on the positive
 * side only, tick marks with integer labels. The corner is derived from GridSize and OriginOffset
 * on every rebuild, and all geometry is placed in absolute coordinates rather than through a
 * transform. Each setter stores its value, with lower bounds on lengths and thickness, and calls
 * RebuildCoordinateSystem, which clears all children and regenerates them from the fields.
 * Visible, SetVisibility and UpdateGridSize lead into the same clear-or-rebuild path.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;

namespace TofSensor.Visuals
{
    /// <summary>
    /// 格子の左下角を原点とし、カメラの原点を実際の三次元座標の原点と捉え
    /// 座標系を表示する3Dビジュアル要素です。
    /// </summary>
    public class GridCornerCoordinateSystem : ModelVisual3D
    {
        /// <summary>
        /// Axis length measured from the corner origin; the setter keeps it at least 100, though
        /// the two-argument constructor stores any value unchecked.
        /// </summary>
        private double _axisLength = 5000;
        /// <summary>
        /// Spacing of tick marks; with defaults 5000 / 1000 gives five ticks per axis.
        /// </summary>
        private double _tickInterval = 1000;
        /// <summary>
        /// Half-length of each tick stroke and the base for label placement: numeric labels sit 3 ×
        /// this, 150 by default, off the axis.
        /// </summary>
        private double _tickSize = 50;
        /// <summary>
        /// Drives the axis line width and, through CreateSimpleArrow and CreateAxisLabel, the
        /// arrowhead length (5×), barb width (2×) and letter-label offset (8×).
        /// </summary>
        private double _axisThickness = 6;
        private bool _showLabels = true;
        private bool _showTicks = true;
        private bool _showAxes = true;
        /// <summary>
        /// Full width of the grid; the origin lies half of it toward negative X and Z, pulled back
        /// by _originOffset.
        /// </summary>
        private double _gridSize = 500;  // グリッドのサイズ
        /// <summary>
        /// Shifts the computed corner toward the grid centre on both X and Z; with defaults the
        /// origin coordinate becomes -500/2 + 50 = -200.
        /// </summary>
        private double _originOffset = 50; // 原点オフセット
        
        private Color _xAxisColor = Colors.Red;
        private Color _yAxisColor = Color.FromRgb(0, 180, 0); // 見やすい緑色
        private Color _zAxisColor = Colors.Blue;
        private Color _tickColor = Colors.Gray;
        private Color _labelColor = Colors.Black;
        
        /// <summary>
        /// Checked first in each rebuild; when false no children are created whatever the other
        /// flags say.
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
                // Clamped to a minimum of 100 through this setter, e.g. assigning 20 stores 100.
                _axisLength = Math.Max(100, value);
                RebuildCoordinateSystem();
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
                // The lower bound of 50 keeps the division in CreateTicksAndLabels away from zero;
                // assigning 0 stores 50.
                _tickInterval = Math.Max(50, value);
                RebuildCoordinateSystem();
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
                _tickSize = Math.Max(5, value);
                RebuildCoordinateSystem();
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
                _axisThickness = Math.Max(1, value);
                RebuildCoordinateSystem();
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
                RebuildCoordinateSystem();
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
                RebuildCoordinateSystem();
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
                RebuildCoordinateSystem();
            }
        }

        /// <summary>
        /// グリッドのサイズを取得または設定します。（格子の原点計算に使用）
        /// </summary>
        public double GridSize
        {
            get => _gridSize;
            set
            {
                // No bound is applied; the value only locates the origin and does not size any
                // geometry.
                _gridSize = value;
                RebuildCoordinateSystem();
            }
        }

        /// <summary>
        /// グリッドの原点からのオフセットを取得または設定します。
        /// </summary>
        public double OriginOffset
        {
            get => _originOffset;
            set
            {
                _originOffset = value;
                RebuildCoordinateSystem();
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
                RebuildCoordinateSystem();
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
                RebuildCoordinateSystem();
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
                RebuildCoordinateSystem();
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
                RebuildCoordinateSystem();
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
                RebuildCoordinateSystem();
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
                // Same-value assignments are ignored; hiding only empties Children, and showing
                // rebuilds from the stored settings.
                if (_visible != value)
                {
                    _visible = value;
                    if (!_visible)
                    {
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
        /// 格子の左下角を原点とする座標系のデフォルトインスタンスを初期化します。
        /// </summary>
        public GridCornerCoordinateSystem()
        {
            // Builds the default geometry at once so a new instance is visible without further
            // calls.
            RebuildCoordinateSystem();
        }

        /// <summary>
        /// 指定したパラメータで座標系を初期化します。
        /// </summary>
        public GridCornerCoordinateSystem(double axisLength, double gridSize)
        {
            // Both fields are written directly, so the AxisLength clamp does not apply to
            // constructor arguments.
            _axisLength = axisLength;
            _gridSize = gridSize;
            RebuildCoordinateSystem();
        }

        /// <summary>
        /// 座標系を再構築します。
        /// </summary>
        private void RebuildCoordinateSystem()
        {
            // Starts from an empty child list so nothing from a previous build remains.
            Children.Clear();

            // ShowAxes gates the whole visual: when false, ticks and labels are suppressed as
            // well.
            if (!_visible || !_showAxes)
                return;

            // 格子の左下角を原点とする
            // グリッドの左下角座標を計算
            double gridOriginX = -_gridSize / 2 + _originOffset;
            double gridOriginY = 0; // 床面に配置
            double gridOriginZ = -_gridSize / 2 + _originOffset;
            
            Point3D origin = new Point3D(gridOriginX, gridOriginY, gridOriginZ);

            // X軸（赤色）
            CreateAxisLine(
                origin,
                new Point3D(origin.X + _axisLength, origin.Y, origin.Z),
                _xAxisColor,
                "X",
                "X"  // X軸のラベル
            );

            // Y軸（緑色）
            CreateAxisLine(
                origin,
                new Point3D(origin.X, origin.Y + _axisLength, origin.Z),
                _yAxisColor,
                "Y",
                "Y"  // Y軸のラベル
            );

            // Z軸（青色）
            CreateAxisLine(
                origin,
                new Point3D(origin.X, origin.Y, origin.Z + _axisLength),
                _zAxisColor,
                "Z",
                "Z"  // Z軸のラベル
            );

            // 目盛りとラベルを作成
            if (_showTicks || _showLabels)
            {
                CreateTicksAndLabels(origin);
            }
        }

        /// <summary>
        /// 軸線を作成します。
        /// </summary>
        private void CreateAxisLine(Point3D start, Point3D end, Color color, string axisName, string axisLabel)
        {
            // 軸線
            LinesVisual3D line = new LinesVisual3D();
            line.Points.Add(start);
            line.Points.Add(end);
            line.Thickness = _axisThickness;
            line.Color = color;
            Children.Add(line);
            
            // 軸の先端に矢印を追加
            CreateSimpleArrow(end, axisName, color);
            
            // 軸のラベルを軸の終点に配置
            CreateAxisLabel(end, axisName, axisLabel, color);
        }
        
        /// <summary>
        /// シンプルな矢印を作成します。
        /// </summary>
        private void CreateSimpleArrow(Point3D position, string axisName, Color color)
        {
            // 軸の方向に応じた直交ベクトルを取得
            Vector3D axisDir;
            Vector3D right;
            Vector3D up;
            
            // Axis direction and both barb directions are chosen by name rather than computed from
            // the line, so the arrow always points along a world axis.
            if (axisName == "X")
            {
                axisDir = new Vector3D(1, 0, 0); // X方向
                right = new Vector3D(0, 1, 0);   // Y方向
                up = new Vector3D(0, 0, 1);      // Z方向
            }
            else if (axisName == "Y")
            {
                axisDir = new Vector3D(0, 1, 0); // Y方向
                right = new Vector3D(1, 0, 0);   // X方向
                up = new Vector3D(0, 0, 1);      // Z方向
            }
            else if (axisName == "Z")
            {
                axisDir = new Vector3D(0, 0, 1); // Z方向
                right = new Vector3D(1, 0, 0);   // X方向
                up = new Vector3D(0, 1, 0);      // Y方向
            }
            else
            {
                // An unrecognised axis name draws no arrowhead.
                return;
            }
            
            // 矢印のパラメータ
            double arrowLength = _axisThickness * 5; // 矢印の長さを太さに比例させる
            double arrowWidth = _axisThickness * 2;  // 矢印の幅を太さに比例させる
            
            // 矢印の先端点
            Point3D tipPoint = new Point3D(
                position.X + axisDir.X * arrowLength,
                position.Y + axisDir.Y * arrowLength,
                position.Z + axisDir.Z * arrowLength
            );
            
            // 主矢印（1本）
            LinesVisual3D mainArrow = new LinesVisual3D();
            mainArrow.Points.Add(tipPoint);
            // Each barb steps back 0.7 × arrowLength along the axis and out by arrowWidth; for the
            // X axis with defaults it runs from the tip at +30 to +9 along X and +12 along Y.
            mainArrow.Points.Add(new Point3D(
                tipPoint.X - axisDir.X * arrowLength * 0.7 + right.X * arrowWidth,
                tipPoint.Y - axisDir.Y * arrowLength * 0.7 + right.Y * arrowWidth,
                tipPoint.Z - axisDir.Z * arrowLength * 0.7 + right.Z * arrowWidth
            ));
            mainArrow.Thickness = _axisThickness;
            mainArrow.Color = color;
            Children.Add(mainArrow);
            
            // 補助矢印（もう1本）
            LinesVisual3D subArrow = new LinesVisual3D();
            subArrow.Points.Add(tipPoint);
            // The second barb uses up instead of right, placing it in the perpendicular plane, XZ
            // for the X axis.
            subArrow.Points.Add(new Point3D(
                tipPoint.X - axisDir.X * arrowLength * 0.7 + up.X * arrowWidth,
                tipPoint.Y - axisDir.Y * arrowLength * 0.7 + up.Y * arrowWidth,
                tipPoint.Z - axisDir.Z * arrowLength * 0.7 + up.Z * arrowWidth
            ));
            subArrow.Thickness = _axisThickness;
            subArrow.Color = color;
            Children.Add(subArrow);
        }
        
        /// <summary>
        /// 軸のラベル（X, Y, Z）を作成します
        /// </summary>
        private void CreateAxisLabel(Point3D position, string axisName, string labelText, Color color)
        {
            // ラベルを軸の端から少し延長した位置に配置
            double labelOffset = _axisThickness * 8; // ラベルオフセットを調整して軸に重ならないようにする
            
            // 軸方向にオフセットを加える
            Point3D labelPosition = position;
            // Unrecognised names fall through with labelPosition left at the axis end.
            switch (axisName)
            {
                case "X":
                    labelPosition = new Point3D(position.X + labelOffset, position.Y, position.Z);
                    break;
                case "Y":
                    labelPosition = new Point3D(position.X, position.Y + labelOffset, position.Z);
                    break;
                case "Z":
                    labelPosition = new Point3D(position.X, position.Y, position.Z + labelOffset);
                    break;
            }
            
            // 太字のラベルを作成
            CreateLabel(labelPosition, labelText, color, 14, true);
        }

        /// <summary>
        /// 目盛りと数値ラベルを作成します。
        /// </summary>
        private void CreateTicksAndLabels(Point3D origin)
        {
            // Counts whole intervals only, e.g. 5000 / 1200 gives 4 ticks at 1200, 2400, 3600 and
            // 4800; starting at 1 skips the origin, and no loop covers the negative side.
            int tickCount = (int)(_axisLength / _tickInterval);
            
            for (int i = 1; i <= tickCount; i++)
            {
                double pos = i * _tickInterval;
                
                // X軸上の目盛り
                CreateXTick(origin, pos);
                
                // Y軸上の目盛り
                CreateYTick(origin, pos);
                    
                // Z軸上の目盛り
                CreateZTick(origin, pos);
            }
        }

        /// <summary>
        /// X軸上の目盛りを作成します。
        /// </summary>
        private void CreateXTick(Point3D origin, double xValue)
        {
            // Tick positions are offsets from the corner origin, so world X is origin.X + xValue
            // (800 for the first default tick), while the label shows xValue itself.
            if (_showTicks)
            {
                // X軸上の目盛り（XY平面）
                CreateTickLine(
                    new Point3D(origin.X + xValue, origin.Y - _tickSize, origin.Z),
                    new Point3D(origin.X + xValue, origin.Y + _tickSize, origin.Z),
                    _tickColor
                );
                
                // X軸上の目盛り（XZ平面）
                CreateTickLine(
                    new Point3D(origin.X + xValue, origin.Y, origin.Z - _tickSize),
                    new Point3D(origin.X + xValue, origin.Y, origin.Z + _tickSize),
                    _tickColor
                );
            }
            
            if (_showLabels)
            {
                // 数値ラベル
                CreateLabel(
                    new Point3D(origin.X + xValue, origin.Y - _tickSize * 3, origin.Z),
                    FormatNumber(xValue),
                    _labelColor,
                    12,
                    false
                );
                
                CreateLabel(
                    new Point3D(origin.X + xValue, origin.Y, origin.Z - _tickSize * 3),
                    FormatNumber(xValue),
                    _labelColor,
                    12,
                    false
                );
            }
        }

        /// <summary>
        /// Y軸上の目盛りを作成します。
        /// </summary>
        private void CreateYTick(Point3D origin, double yValue)
        {
            // Same layout as CreateXTick: strokes along X and Z at height origin.Y + yValue,
            // labels offset along -X and -Z.
            if (_showTicks)
            {
                // Y軸上の目盛り（XY平面）
                CreateTickLine(
                    new Point3D(origin.X - _tickSize, origin.Y + yValue, origin.Z),
                    new Point3D(origin.X + _tickSize, origin.Y + yValue, origin.Z),
                    _tickColor
                );
                
                // Y軸上の目盛り（YZ平面）
                CreateTickLine(
                    new Point3D(origin.X, origin.Y + yValue, origin.Z - _tickSize),
                    new Point3D(origin.X, origin.Y + yValue, origin.Z + _tickSize),
                    _tickColor
                );
            }
            
            if (_showLabels)
            {
                // 数値ラベル
                CreateLabel(
                    new Point3D(origin.X - _tickSize * 3, origin.Y + yValue, origin.Z),
                    FormatNumber(yValue),
                    _labelColor,
                    12,
                    false
                );
                
                CreateLabel(
                    new Point3D(origin.X, origin.Y + yValue, origin.Z - _tickSize * 3),
                    FormatNumber(yValue),
                    _labelColor,
                    12,
                    false
                );
            }
        }

        /// <summary>
        /// Z軸上の目盛りを作成します。
        /// </summary>
        private void CreateZTick(Point3D origin, double zValue)
        {
            // Strokes along X and Y at depth origin.Z + zValue; labels are offset along -X and -Y.
            if (_showTicks)
            {
                // Z軸上の目盛り（XZ平面）
                CreateTickLine(
                    new Point3D(origin.X - _tickSize, origin.Y, origin.Z + zValue),
                    new Point3D(origin.X + _tickSize, origin.Y, origin.Z + zValue),
                    _tickColor
                );
                
                // Z軸上の目盛り（YZ平面）
                CreateTickLine(
                    new Point3D(origin.X, origin.Y - _tickSize, origin.Z + zValue),
                    new Point3D(origin.X, origin.Y + _tickSize, origin.Z + zValue),
                    _tickColor
                );
            }
            
            if (_showLabels)
            {
                // 数値ラベル
                CreateLabel(
                    new Point3D(origin.X - _tickSize * 3, origin.Y, origin.Z + zValue),
                    FormatNumber(zValue),
                    _labelColor,
                    12,
                    false
                );
                
                CreateLabel(
                    new Point3D(origin.X, origin.Y - _tickSize * 3, origin.Z + zValue),
                    FormatNumber(zValue),
                    _labelColor,
                    12,
                    false
                );
            }
        }

        /// <summary>
        /// 目盛り線を作成します。
        /// </summary>
        private void CreateTickLine(Point3D start, Point3D end, Color color)
        {
            LinesVisual3D line = new LinesVisual3D();
            line.Points.Add(start);
            line.Points.Add(end);
            // Tick strokes use a fixed thickness of 2, independent of AxisThickness.
            line.Thickness = 2;
            line.Color = color;
            Children.Add(line);
        }

        /// <summary>
        /// ラベルを作成します。
        /// </summary>
        private void CreateLabel(Point3D position, string text, Color color, double fontSize, bool bold)
        {
            // Billboard text faces the camera; size and weight come from the caller, with bold
            // mapping to FontWeights.Bold and anything else to Normal.
            BillboardTextVisual3D billboardText = new BillboardTextVisual3D
            {
                Text = text,
                Position = position,
                Foreground = new SolidColorBrush(color),
                Background = Brushes.Transparent,
                FontSize = fontSize,
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal
            };
            Children.Add(billboardText);
        }

        /// <summary>
        /// 数値を整形して表示します。
        /// </summary>
        private string FormatNumber(double value)
        {
            // Values within 0.001 of zero print as "0".
            if (Math.Abs(value) < 0.001) // 0値の対応
                return "0";
                
            // ミリメートル単位で整数として表示
            return ((int)value).ToString();
        }

        /// <summary>
        /// 座標系の表示/非表示を設定します。
        /// </summary>
        public void SetVisibility(bool isVisible)
        {
            // Goes through the Visible setter, so its same-value check applies.
            Visible = isVisible;
        }
        
        /// <summary>
        /// グリッドサイズを更新します。
        /// </summary>
        public void UpdateGridSize(double gridSize)
        {
            // Equivalent to assigning GridSize: the value is stored unchecked and everything is
            // rebuilt, moving the origin to -gridSize/2 + _originOffset.
            _gridSize = gridSize;
            RebuildCoordinateSystem();
        }
    }
}
