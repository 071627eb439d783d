/*
 * Turns per-pixel distance and confidence arrays from a depth sensor into a 3D point cloud shown
 * in a HelixToolkit viewport, and exposes display settings, statistics and commands for WPF
 * binding. A frame enters through UpdatePointCloudAsync, which stores the arrays and derives the
 * grid width and height from the point count. It then fills the shared _pointBuffer and
 * _colorBuffer, on a worker thread when EnableAsyncProcessing is set, and on the dispatcher copies
 * the first _validPointCount points into one PointsVisual3D and updates the frame rate. Filter,
 * scale and color settings run the stored arrays through the same processing, so a change shows
 * without waiting for a new frame. The viewport is built on the first read of HelixViewport, and
 * the buffers, counts and last arrays are fields shared by the worker and UI threads.
 */
using HelixToolkit.Wpf;
using System;
using System.Threading;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Color = System.Windows.Media.Color;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Diagnostics;

namespace TofSensor.ViewModels
{
    /// <summary>
    /// Every bindable property goes through SetField, which raises OnPropertyChanged only when the
    /// stored value actually changes.
    /// </summary>
    internal class HelixPointCloudViewModel : BaseViewModel
    {
        /// <summary>
        /// The viewport that every helper method modifies; InitializeViewport publishes the same
        /// instance through HelixViewport.
        /// </summary>
        private HelixViewport3D _viewport3D;
        /// <summary>
        /// Receives every frame's points; it carries a single Color, which is set to the average of
        /// the color buffer.
        /// </summary>
        private PointsVisual3D _pointsVisual;
        /// <summary>
        /// The grid is moved by this amount along Z when it is added.
        /// </summary>
        private const double GRID_OFFSET = -20.0;
        
        // 传感器分辨率属性
        private int width;
        /// <summary>
        /// Set only for the four recognised point counts (64, 256, 1024, 1536). While both are
        /// zero, width * height is zero, so processing emits no points.
        /// </summary>
        private int height;
        
        /// <summary>
        /// Taken by InitializeViewport, ClearPointCloud and ClearBuffers.
        /// </summary>
        private readonly object _syncLock = new object();
        private List<Point3D> _currentPoints = new List<Point3D>();
        private List<Color> _pointColors = new List<Color>();
        private DateTime _lastUpdateTime = DateTime.Now;
        
        // 帧率计算优化
        private Stopwatch _frameTimer = new Stopwatch();
        /// <summary>
        /// Holds at most MAX_FRAME_SAMPLES frame durations in milliseconds; the oldest entry is
        /// dropped first.
        /// </summary>
        private Queue<double> _frameTimeQueue = new Queue<double>();
        
        private int _frameCount;
        
        private double _frameRate;
        private const int MAX_FRAME_SAMPLES = 60;
        /// <summary>
        /// True while UpdatePointCloudAsync runs; frames that arrive meanwhile are dropped, not
        /// queued.
        /// </summary>
        private volatile bool _isProcessing;
        
        /// <summary>
        /// Replaced for each asynchronous frame after the previous one is cancelled.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        
        // 性能监控
        private DateTime _lastGCTime = DateTime.Now;
        /// <summary>
        /// Written by UpdatePerformanceInfo.
        /// </summary>
        private long _lastMemoryUsage;
        private string _performanceInfo = "";
        
        // 内存优化
        private volatile Point3D[] _pointBuffer;
        /// <summary>
        /// Index-aligned with _pointBuffer: entry i is the color of point i.
        /// </summary>
        private volatile Color[] _colorBuffer;
        /// <summary>
        /// Number of leading buffer entries that hold valid points; zero makes the visual update
        /// return early.
        /// </summary>
        private volatile int _validPointCount = 0;

        // 最近一次的原始数据
        private double[] _lastDistances;
        private int[] _lastConfidences;

        // HelixViewport属性
        private HelixViewport3D _helixViewport;
        /// <summary>
        /// Creates the viewport on first read, so binding to this property builds the whole scene.
        /// </summary>
        public HelixViewport3D HelixViewport
        {
            get
            {
                // 如果HelixViewport尚未创建，则初始化视口
                if (_helixViewport == null)
                {
                    InitializeViewport();
                }
                return _helixViewport;
            }
            private set
            {
                _helixViewport = value;
                OnPropertyChanged(nameof(HelixViewport));
            }
        }

        private int _pointCount;

        public int PointCount
        {
            get => _pointCount;
            set => SetField(ref _pointCount, value);
        }

        private double _frameRateDisplay;
        public double FrameRateDisplay
        {
            get => _frameRateDisplay;
            set => SetField(ref _frameRateDisplay, value);
        }

        public string PerformanceInfo
        {
            get => _performanceInfo;
            set => SetField(ref _performanceInfo, value);
        }

        private string _sensorMode = "Unknown";
        public string SensorMode
        {
            get => _sensorMode;
            set => SetField(ref _sensorMode, value);
        }

        /// <summary>
        /// Clamped to the range 1 to 10, so a value of 15 is stored as 10. Only the visual's point
        /// size changes; no reprocessing happens.
        /// </summary>
        private double _pointSize = 3.0;
        public double PointSize
        {
            get => _pointSize;
            set
            {
                if (SetField(ref _pointSize, Math.Max(1.0, Math.Min(10.0, value))))
                {
                    UpdatePointVisualization();
                }
            }
        }

        // 缩放因子属性
        private double _scaleFactor = 1.0;
        /// <summary>
        /// Clamped to the range 0.01 to 1 and multiplied into each point's Y coordinate. A change
        /// reprocesses the last frame synchronously on the calling thread, with point count 0,
        /// which means the array length.
        /// </summary>
        public double ScaleFactor
        {
            get => _scaleFactor;
            set
            {
                if (SetField(ref _scaleFactor, Math.Max(0.01, Math.Min(1.0, value))))
                {
                    // 缩放因子变化时，重新计算点云位置
                    if (_lastDistances != null && _lastConfidences != null)
                    {
                        ProcessPointsFromDistancesOptimized(_lastDistances, _lastConfidences, CancellationToken.None, 0);
                        UpdatePointsVisualOptimized();
                    }
                }
            }
        }

        /// <summary>
        /// Each member maps to a color function in CalculatePointColor; any other value renders
        /// white.
        /// </summary>
        public enum PointCloudColorMode
        {
            Distance,
            Confidence,
            Monochrome,
            HeightMap,
            Rainbow,
            Temperature,
            GrayScale
        }

        private PointCloudColorMode _colorMode = PointCloudColorMode.Distance;
        public PointCloudColorMode ColorMode
        {
            get => _colorMode;
            set
            {
                if (SetField(ref _colorMode, value))
                {
                    if (_lastDistances != null && _lastConfidences != null)
                    {
                        ProcessPointsFromDistancesOptimized(_lastDistances, _lastConfidences, CancellationToken.None, 0);
                        UpdatePointsVisualOptimized();
                    }
                }
            }
        }

        private bool _showGrid = true;
        public bool ShowGrid
        {
            get => _showGrid;
            set
            {
                if (SetField(ref _showGrid, value))
                {
                    UpdateGridVisibility();
                }
            }
        }

        private bool _showAxes = true;
        public bool ShowAxes
        {
            get => _showAxes;
            set
            {
                if (SetField(ref _showAxes, value))
                {
                    UpdateAxesVisibility();
                }
            }
        }

        /// <summary>
        /// When true, frame processing runs through Task.Run; when false, it runs on the thread
        /// that called UpdatePointCloudAsync.
        /// </summary>
        private bool _enableAsyncProcessing = true;
        public bool EnableAsyncProcessing
        {
            get => _enableAsyncProcessing;
            set => SetField(ref _enableAsyncProcessing, value);
        }

        /// <summary>
        /// When true, the visual's existing Point3DCollection is cleared and refilled; when false,
        /// a new collection is built from a copy of the buffer.
        /// </summary>
        private bool _reusePointCollection = true;
        public bool ReusePointCollection
        {
            get => _reusePointCollection;
            set => SetField(ref _reusePointCollection, value);
        }

        /// <summary>
        /// Applies only in Distance mode, where it uses a plain two-color blend that ignores
        /// MidColor and ColorSaturation.
        /// </summary>
        private bool _useFastColorMode = false;
        public bool UseFastColorMode
        {
            get => _useFastColorMode;
            set
            {
                if (SetField(ref _useFastColorMode, value))
                {
                    UpdateColors();
                }
            }
        }

        /// <summary>
        /// Clamped to the range 1000 to 500000, and caps how many buffer entries a frame may fill.
        /// </summary>
        private int _maxPointsToDisplay = 100000;
        public int MaxPointsToDisplay
        {
            get => _maxPointsToDisplay;
            set
            {
                if (SetField(ref _maxPointsToDisplay, Math.Max(1000, Math.Min(500000, value))))
                {
                    if (_lastDistances != null && _lastConfidences != null)
                    {
                        ProcessPointsFromDistancesOptimized(_lastDistances, _lastConfidences, CancellationToken.None, 0);
                        UpdatePointsVisualOptimized();
                    }
                }
            }
        }


        private bool _autoZoom = true;
        public bool AutoZoom
        {
            get => _autoZoom;
            set => SetField(ref _autoZoom, value);
        }

        /// <summary>
        /// MinDistance and MaxDistance set both the accepted distance range and the range that
        /// distance-based colors are normalised over.
        /// </summary>
        private double _minDistance;
        public double MinDistance
        {
            get => _minDistance;
            set
            {
                if (SetField(ref _minDistance, value))
                {
                    if (_lastDistances != null && _lastConfidences != null)
                    {
                        ProcessPointsFromDistancesOptimized(_lastDistances, _lastConfidences, CancellationToken.None, 0);
                        UpdatePointsVisualOptimized();
                    }
                }
            }
        }

        private double _maxDistance = 4000.0;
        public double MaxDistance
        {
            get => _maxDistance;
            set
            {
                if (SetField(ref _maxDistance, value))
                {
                    if (_lastDistances != null && _lastConfidences != null)
                    {
                        ProcessPointsFromDistancesOptimized(_lastDistances, _lastConfidences, CancellationToken.None, 0);
                        UpdatePointsVisualOptimized();
                    }
                }
            }
        }

        /// <summary>
        /// Points whose confidence is below this value are discarded.
        /// </summary>
        private int _confidenceThreshold = 10;
        public int ConfidenceThreshold
        {
            get => _confidenceThreshold;
            set
            {
                if (SetField(ref _confidenceThreshold, value))
                {
                    if (_lastDistances != null && _lastConfidences != null)
                    {
                        ProcessPointsFromDistancesOptimized(_lastDistances, _lastConfidences, CancellationToken.None, 0);
                        UpdatePointsVisualOptimized();
                    }
                }
            }
        }

        public ICommand ResetViewCommand { get; private set; }
        public ICommand ZoomInCommand { get; private set; }
        public ICommand ZoomOutCommand { get; private set; }
        public ICommand ToggleGridCommand { get; private set; }
        public ICommand ToggleAxesCommand { get; private set; }
        public ICommand ToggleColorLegendCommand { get; private set; }
        public ICommand ResetColorMappingCommand { get; private set; }
        public ICommand AutoAdjustColorsCommand { get; private set; }
        public ICommand SavePointCloudCommand { get; private set; }
        public ICommand OptimizeMemoryCommand { get; private set; }
        public ICommand ClearBuffersCommand { get; private set; }

        private Color _nearColor = Colors.Blue;
        public Color NearColor
        {
            get => _nearColor;
            set
            {
                if (SetField(ref _nearColor, value))
                {
                    UpdateColors();
                }
            }
        }

        private Color _farColor = Colors.Red;
        public Color FarColor
        {
            get => _farColor;
            set
            {
                if (SetField(ref _farColor, value))
                {
                    UpdateColors();
                }
            }
        }

        private Color _midColor = Colors.Green;
        public Color MidColor
        {
            get => _midColor;
            set
            {
                if (SetField(ref _midColor, value))
                {
                    UpdateColors();
                }
            }
        }

        private bool _useThreeColorGradient = true;
        public bool UseThreeColorGradient
        {
            get => _useThreeColorGradient;
            set
            {
                if (SetField(ref _useThreeColorGradient, value))
                {
                    UpdateColors();
                }
            }
        }

        private bool _showColorLegend = true;
        public bool ShowColorLegend
        {
            get => _showColorLegend;
            set => SetField(ref _showColorLegend, value);
        }

        /// <summary>
        /// Pulls normalised distances toward 0.5. For example, a saturation of 0.5 maps 1.0 to 0.75
        /// and 0 to 0.25.
        /// </summary>
        private double _colorSaturation = 1.0;
        public double ColorSaturation
        {
            get => _colorSaturation;
            set
            {
                if (SetField(ref _colorSaturation, Math.Max(0.0, Math.Min(1.0, value))))
                {
                    UpdateColors();
                }
            }
        }

        /// <summary>
        /// These three statistics describe only the valid points of the last processed frame, and
        /// are 0 when there are none.
        /// </summary>
        private double _averageDistance;
        public double AverageDistance
        {
            get => _averageDistance;
            set => SetField(ref _averageDistance, value);
        }

        private double _minDisplayDistance;
        public double MinDisplayDistance
        {
            get => _minDisplayDistance;
            set => SetField(ref _minDisplayDistance, value);
        }

        private double _maxDisplayDistance;
        public double MaxDisplayDistance
        {
            get => _maxDisplayDistance;
            set => SetField(ref _maxDisplayDistance, value);
        }

        /// <summary>
        /// Commands are created before any binding can run them; the 10000-entry buffers are
        /// replaced later if a frame needs more.
        /// </summary>
        public HelixPointCloudViewModel()
        {
            InitializeCommands();
            // 预分配缓冲区
            _pointBuffer = new Point3D[10000];
            _colorBuffer = new Color[10000];
            _frameTimer = new Stopwatch();
        }

        private void InitializeCommands()
        {
            ResetViewCommand = new RelayCommand(ResetView);
            // Reading HelixViewport creates the viewport if needed. The argument to ZoomExtents is
            // an animation time in milliseconds, so both commands fit the scene's extents and
            // differ only in how long the animation takes.
            ZoomInCommand = new RelayCommand(() => { HelixViewport?.ZoomExtents(500); });
            ZoomOutCommand = new RelayCommand(() => { HelixViewport?.ZoomExtents(1500); });
            ToggleGridCommand = new RelayCommand(() => { ShowGrid = !ShowGrid; });
            ToggleAxesCommand = new RelayCommand(() => { ShowAxes = !ShowAxes; });
            ToggleColorLegendCommand = new RelayCommand(() => { ShowColorLegend = !ShowColorLegend; });
            ResetColorMappingCommand = new RelayCommand(ResetColorMapping);
            AutoAdjustColorsCommand = new RelayCommand(AutoAdjustColors);
            SavePointCloudCommand = new RelayCommand(SavePointCloud);
            OptimizeMemoryCommand = new RelayCommand(OptimizeMemory);
            ClearBuffersCommand = new RelayCommand(ClearBuffers);
        }

        /// <summary>
        /// Builds the scene in a fixed order: lights, then the optional grid, the points visual,
        /// the camera and the view cube. The coordinate system starts hidden and is switched on
        /// later at Background priority when ShowAxes is true.
        /// </summary>
        private void InitializeViewport()
        {
            lock (_syncLock)
            {
                _viewport3D = new HelixViewport3D();

                AddLightsToViewport();

                // 强制禁用坐标系，确保在任何情况下都不会显示
                _viewport3D.ShowCoordinateSystem = false;

                // 添加网格
                if (ShowGrid)
                {
                    AddOptimizedGrid();
                }

                // 创建点云可视化对象
                _pointsVisual = new PointsVisual3D
                {
                    Size = PointSize,
                    Color = Colors.Cyan
                };

                _viewport3D.Children.Add(_pointsVisual);

                // 设置默认相机
                SetDefaultCamera();

                // 添加视图标签显示（控制立方体）
                _viewport3D.ShowViewCube = true;
                _viewport3D.ViewCubeOpacity = 0.8;

                // 启用自动缩放
                _viewport3D.ZoomExtentsWhenLoaded = true;
                _viewport3D.ZoomSensitivity = 0.5;

                // 延迟显示坐标系，避免初始化时的累积
                if (ShowAxes)
                {
                    // Runs after the dispatcher has finished higher-priority work, so the axes
                    // appear only once the viewport is in use.
                    Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                    {
                        // 只设置属性，不创建额外的对象
                        _viewport3D.ShowCoordinateSystem = true;
                    }));
                }

                // Assigning through the property raises the change notification, so a bound view
                // picks up the new viewport.
                HelixViewport = _viewport3D;
            }
        }

        /// <summary>
        /// Fits the camera to the bounding box of the valid points. For example, with a largest
        /// extent of 1000 in 32x32 mode, the distance is max(50, 1000 * 0.6) = 600, and the camera
        /// sits at the centre offset by (-420, -300, +300), looking at the centre.
        /// </summary>
        private void AutoAdjustCameraPosition()
        {
            if (_viewport3D == null || _validPointCount == 0) 
                return;

            // 计算点云的边界
            double minX = double.MaxValue, maxX = double.MinValue;
            double minY = double.MaxValue, maxY = double.MinValue;
            double minZ = double.MaxValue, maxZ = double.MinValue;

            for (int i = 0; i < _validPointCount; i++)
            {
                var point = _pointBuffer[i];
                minX = Math.Min(minX, point.X);
                maxX = Math.Max(maxX, point.X);
                minY = Math.Min(minY, point.Y);
                maxY = Math.Max(maxY, point.Y);
                minZ = Math.Min(minZ, point.Z);
                maxZ = Math.Max(maxZ, point.Z);
            }

            // 计算中心点
            double centerX = (minX + maxX) / 2;
            double centerY = (minY + maxY) / 2;
            double centerZ = (minZ + maxZ) / 2;

            // 计算最大范围
            double rangeX = maxX - minX;
            double rangeY = maxY - minY;
            double rangeZ = maxZ - minZ;
            double maxRange = Math.Max(rangeX, Math.Max(rangeY, rangeZ));

            // 根据传感器模式调整缩放比例
            double scaleFactor = 0.8; // 默认缩放比例
            
            // 针对不同传感器模式调整缩放
            if (SensorMode.Contains("8x8"))
            {
                scaleFactor = 0.3; // 小点云更紧凑的显示
            }
            else if (SensorMode.Contains("16x16"))
            {
                scaleFactor = 0.4;
            }
            else if (SensorMode.Contains("32x32"))
            {
                scaleFactor = 0.6;
            }
            else if (SensorMode.Contains("48x32"))
            {
                scaleFactor = 0.8;
            }

            // 计算合适的相机距离（留出边距）
            double cameraDistance = Math.Max(50, maxRange * scaleFactor);

            // 设置相机位置
            Point3D cameraPosition = new Point3D(
                centerX - (cameraDistance * 0.7), 
                centerY - (cameraDistance * 0.5), 
                centerZ + (cameraDistance * 0.5)
            );

            // 更新相机
            if (_viewport3D.Camera is PerspectiveCamera perspectiveCamera)
            {
                perspectiveCamera.Position = cameraPosition;
                perspectiveCamera.LookDirection = new Vector3D(
                    centerX - cameraPosition.X,
                    centerY - cameraPosition.Y,
                    centerZ - cameraPosition.Z
                );
                
                // 设置合适的视场角
                perspectiveCamera.FieldOfView = 45;
            }
        }

        /// <summary>
        /// Tests substrings in order and falls back to 1536 for any mode it does not recognise.
        /// </summary>
        private int GetPointCountFromSensorMode(string sensorMode)
        {
            if (sensorMode.Contains("8x8")) return 64; // 8行 × 8列
            if (sensorMode.Contains("16x16")) return 256; // 16行 × 16列
            if (sensorMode.Contains("32x32")) return 1024; // 32行 × 32列
            if (sensorMode.Contains("48x32")) return 1536; // 48行 × 32列
            return 1536; // 默认值
        }

        /// <summary>
        /// Stores the frame, fixes the grid layout, processes the points and then updates the
        /// visual, statistics and frame rate on the UI thread. Passing pointCount 0 derives the
        /// count from the sensor mode string.
        /// </summary>
        public async Task UpdatePointCloudAsync(double[] distances, int[] confidences, string sensorMode, int pointCount = 0)
        {
            // A frame is discarded when a previous one is still being processed.
            if (distances == null || confidences == null || _isProcessing) 
                return;

            _isProcessing = true;
            try
            {
                // 保存原始数据以备用（如缩放、颜色模式变化时）
                _lastDistances = distances;
                _lastConfidences = confidences;

                // 更新传感器模式
                SensorMode = sensorMode;

                // 如果未指定 pointCount，则从 sensorMode 获取
                if (pointCount == 0)
                {
                    pointCount = GetPointCountFromSensorMode(sensorMode);
                }

                // 根据点数估算宽高
                if (pointCount == 64) { width = 8; height = 8; }
                else if (pointCount == 256) { width = 16; height = 16; }
                else if (pointCount == 1024) { width = 32; height = 32; }
                else if (pointCount == 1536) { width = 48; height = 32; }
                // 否则保持当前宽高不变

                if (HelixViewport == null)
                    InitializeViewport();

                if (EnableAsyncProcessing)
                {
                    // Cancelling only stops a run that is still inside the processing loop, which
                    // checks the token on each point.
                    _cancellationTokenSource?.Cancel();
                    _cancellationTokenSource = new CancellationTokenSource();

                    await Task.Run(() =>
                    {
                        // 传入的是实际点数，而不是原始数组长度
                        ProcessPointsFromDistancesOptimized(distances, confidences, _cancellationTokenSource.Token, pointCount);
                    });
                }
                else
                {
                    ProcessPointsFromDistancesOptimized(distances, confidences, CancellationToken.None, pointCount);
                }

                // Awaited, so _isProcessing stays set until the visual has been refreshed at
                // Background priority.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    UpdatePointsVisualOptimized();
                    UpdateStatistics();
                    CalculateFrameRateOptimized();
                }, System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (OperationCanceledException)
            {
                // 操作被取消，这是正常的
            }
            finally
            {
                // Cleared even after a cancellation or an exception, so the next frame is
                // accepted.
                _isProcessing = false;
            }
        }

        /// <summary>
        /// Fire-and-forget: the caller never observes the task or any exception other than the
        /// cancellation that is caught inside.
        /// </summary>
        public void UpdatePointCloud(double[] distances, int[] confidences, string sensorMode)
        {
            _ = UpdatePointCloudAsync(distances, confidences, sensorMode, 0);
        }

        /// <summary>
        /// Removes the displayed points and zeroes the statistics; the stored last arrays stay, so
        /// a later setting change can bring the points back.
        /// </summary>
        public void ClearPointCloud()
        {
            lock (_syncLock)
            {
                if (_pointsVisual != null)
                {
                    _pointsVisual.Points = null;
                }
                _currentPoints.Clear();
                _pointColors.Clear();
                _validPointCount = 0;

                // 更新统计信息
                PointCount = 0;
                AverageDistance = 0;
                MinDisplayDistance = 0;
                MaxDisplayDistance = 0;
            }
        }

        /// <summary>
        /// Maps each pixel index to a grid column and row, keeps points that pass IsValidPoint, and
        /// writes them compactly into the buffers. For example, on a 32x32 grid, index 33 gives
        /// column 1 and row 1, so x = (1 - 16) * 25 = -375 and z = (16 - 1) * 25 = 375. A distance
        /// of 800 with ScaleFactor 0.5 gives y = 400, so depth lies along Y.
        /// </summary>
        private void ProcessPointsFromDistancesOptimized(double[] distances, int[] confidences, CancellationToken token, int pointCount = 0)
        {
            if (distances == null || confidences == null) 
                return;

            // 如果未指定 pointCount，则使用数组长度（向后兼容）
            if (pointCount == 0)
            {
                // The cap by MaxPointsToDisplay applies on both paths, and the grid size below can
                // lower the count further.
                pointCount = Math.Min(distances.Length, MaxPointsToDisplay);
            }
            else
            {
                pointCount = Math.Min(pointCount, MaxPointsToDisplay);
            }

            // 动态计算布局尺寸
            int totalPoints = width * height;

            // 确保 pointCount 不超过实际数据量
            pointCount = Math.Min(pointCount, totalPoints);
            
            // 确保缓冲区大小足够
            if (_pointBuffer == null || _pointBuffer.Length < pointCount)
            {
                // Both arrays are reallocated together so they keep the same length; the buffers
                // only ever grow here.
                _pointBuffer = new Point3D[pointCount];
                _colorBuffer = new Color[pointCount];
            }
            
            // 设置点间距系数
            double spacing = 25.0; // 增加间距系数，使点云更分散
            
            double minDist = double.MaxValue;
            double maxDist = double.MinValue;
            double totalDist = 0;
            
            int processedCount = 0;
            int skipCount = 1;
            
            // 根据点数调整处理策略
            if (pointCount > MaxPointsToDisplay)
            {
                skipCount = (int)Math.Ceiling((double)pointCount / MaxPointsToDisplay);
            }
            

            // 性能优化：批量处理点，每隔一定数量的点进行一次处理
            for (int i = 0; i < pointCount && processedCount < MaxPointsToDisplay; i += skipCount)
            {
                // Returns without writing _validPointCount or the statistics.
                if (token.IsCancellationRequested) return;

                // 动态计算 X, Y 坐标（避免硬编码 32）
                int y = i / width;
                int x = i % width;

                double distance = distances[i];
                // A confidence array shorter than the distance array yields 0 for the missing
                // entries, which fails any positive threshold.
                int confidence = i < confidences.Length ? confidences[i] : 0;

                // 应用有效性检查
                if (IsValidPoint(distance, confidence))
                {
                    minDist = Math.Min(minDist, distance);
                    maxDist = Math.Max(maxDist, distance);
                    totalDist += distance;

                    double xPos = (x - width / 2.0) * spacing;
                    double yPos = distance * ScaleFactor;
                    double zPos = (height / 2.0 - y) * spacing;

                    _pointBuffer[processedCount] = new Point3D(xPos, yPos, zPos);

                    if (UseFastColorMode && ColorMode == PointCloudColorMode.Distance)
                    {
                        // For example, with MinDistance 0 and MaxDistance 4000, a distance of 1000
                        // normalises to 0.25.
                        double normalized = Math.Max(0, Math.Min(1,
                            (distance - MinDistance) / (MaxDistance - MinDistance)));
                        _colorBuffer[processedCount] = FastColorInterpolation(NearColor, FarColor, normalized);
                    }
                    else
                    {
                        _colorBuffer[processedCount] = CalculatePointColor(distance, confidence, x, y, width, height);
                    }

                    processedCount++;
                }
            }

            // Published only after the loop finishes, so the visual never reads a count larger
            // than what was written in this run.
            _validPointCount = processedCount;

            // 在UI线程上更新状态
            Application.Current.Dispatcher.Invoke(() =>
            {
                // 更新统计信息
                PointCount = _validPointCount;
                AverageDistance = _validPointCount > 0 ? totalDist / _validPointCount : 0;
                MinDisplayDistance = minDist != double.MaxValue ? minDist : 0;
                MaxDisplayDistance = maxDist != double.MinValue ? maxDist : 0;
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        // 根据传感器模式计算间距
        private double GetSpacingForMode(string sensorMode)
        {
            if (sensorMode.Contains("8x8"))
                return 3.0 * ScaleFactor;
            else if (sensorMode.Contains("16x16"))
                return 2.0 * ScaleFactor;
            else if (sensorMode.Contains("32x32"))
                return 1.0 * ScaleFactor;
            else if (sensorMode.Contains("48x32"))
                return 0.8 * ScaleFactor;
            else
                return 1.0 * ScaleFactor; // 默认
        }




        /// <summary>
        /// HeightMap mode colors by grid row and Confidence mode by confidence; the other
        /// non-constant modes color by distance.
        /// </summary>
        private Color CalculatePointColor(double distance, int confidence, int x, int y, int width, int height)
        {
            switch (ColorMode)
            {
                case PointCloudColorMode.Distance:
                    return CalculateDistanceColor(distance);
                case PointCloudColorMode.Confidence:
                    return CalculateConfidenceColor(confidence);
                case PointCloudColorMode.Monochrome:
                    return Colors.Cyan;
                case PointCloudColorMode.HeightMap:
                    return CalculateHeightMapColor(y, height);
                case PointCloudColorMode.Rainbow:
                    return CalculateRainbowColor(distance);
                case PointCloudColorMode.Temperature:
                    return CalculateTemperatureColor(distance);
                case PointCloudColorMode.GrayScale:
                    return CalculateGrayScaleColor(distance);
                default:
                    return Colors.White;
            }
        }

        /// <summary>
        /// For example, with MinDistance 0, MaxDistance 4000 and saturation 1, a distance of 3000
        /// normalises to 0.75; in three-color mode, t = 0.5 between MidColor and FarColor. A range
        /// of zero or less normalises every point to 0.
        /// </summary>
        private Color CalculateDistanceColor(double distance)
        {
            double range = MaxDistance - MinDistance;
            double normalized = range > 0 ? Math.Max(0, Math.Min(1, (distance - MinDistance) / range)) : 0;

            normalized = normalized * ColorSaturation + (1 - ColorSaturation) * 0.5;

            if (UseThreeColorGradient)
            {
                if (normalized < 0.5)
                {
                    double t = normalized * 2;
                    return InterpolateColor(NearColor, MidColor, t);
                }
                else
                {
                    double t = (normalized - 0.5) * 2;
                    return InterpolateColor(MidColor, FarColor, t);
                }
            }

            return InterpolateColor(NearColor, FarColor, normalized);
        }

        /// <summary>
        /// Confidence 0 gives red and 255 or more gives green; 128 gives about the midpoint.
        /// </summary>
        private Color CalculateConfidenceColor(int confidence)
        {
            double normalized = Math.Max(0, Math.Min(1, confidence / 255.0));
            return InterpolateColor(Colors.Red, Colors.Green, normalized);
        }

        /// <summary>
        /// Row 0 maps to 0, and rows run up to height - 1, so the value stays below 1.
        /// </summary>
        private Color CalculateHeightMapColor(int y, int height)
        {
            double normalized = y / (double)height;
            return ColorFromHeight(normalized);
        }

        private Color CalculateRainbowColor(double distance)
        {
            double range = MaxDistance - MinDistance;
            double normalized = range > 0 ? Math.Max(0, Math.Min(1, (distance - MinDistance) / range)) : 0;
            return RainbowColor(normalized);
        }

        private Color CalculateTemperatureColor(double distance)
        {
            double range = MaxDistance - MinDistance;
            double normalized = range > 0 ? Math.Max(0, Math.Min(1, (distance - MinDistance) / range)) : 0;
            return TemperatureColor(normalized);
        }

        /// <summary>
        /// For example, a normalised value of 0.5 gives (byte)127.5 = 127 on all three channels.
        /// </summary>
        private Color CalculateGrayScaleColor(double distance)
        {
            double range = MaxDistance - MinDistance;
            double normalized = range > 0 ? Math.Max(0, Math.Min(1, (distance - MinDistance) / range)) : 0;
            byte value = (byte)(normalized * 255);
            return Color.FromRgb(value, value, value);
        }

        /// <summary>
        /// Integer arithmetic truncates toward zero; for example, a red channel from 0 to 255 at
        /// factor 0.25 gives 63. The clamps keep each channel within the byte range.
        /// </summary>
        private Color FastColorInterpolation(Color start, Color end, double factor)
        {
            factor = Math.Max(0, Math.Min(1, factor));
            
            // 简化为整数运算
            int r = start.R + (int)((end.R - start.R) * factor);
            int g = start.G + (int)((end.G - start.G) * factor);
            int b = start.B + (int)((end.B - start.B) * factor);
            
            return Color.FromRgb(
                (byte)Math.Max(0, Math.Min(255, r)), 
                (byte)Math.Max(0, Math.Min(255, g)), 
                (byte)Math.Max(0, Math.Min(255, b)));
        }

        /// <summary>
        /// Must run on the UI thread because it modifies the visual. With no valid points it
        /// returns and leaves the previous points on screen. Any exception while updating is
        /// swallowed.
        /// </summary>
        private void UpdatePointsVisualOptimized()
        {
            if (_pointsVisual == null || _validPointCount == 0) return;

            try
            {
                if (ReusePointCollection)
                {
                    if (_pointsVisual.Points == null)
                    {
                        // Pre-sizes the new collection to the current number of points.
                        _pointsVisual.Points = new Point3DCollection(_validPointCount);
                    }
                    
                    var pointsCollection = _pointsVisual.Points;
                    pointsCollection.Clear();
                    
                    for (int i = 0; i < _validPointCount; i++)
                    {
                        pointsCollection.Add(_pointBuffer[i]);
                    }
                }
                else
                {
                    var points = new Point3D[_validPointCount];
                    Array.Copy(_pointBuffer, points, _validPointCount);
                    _pointsVisual.Points = new Point3DCollection(points);
                }
                
                _pointsVisual.Size = PointSize;
                
                if (_colorBuffer != null && _validPointCount > 0)
                {
                    // PointsVisual3D has a single color, so the per-point colors are reduced to
                    // their average.
                    _pointsVisual.Color = CalculateAverageColorOptimized();
                }
            }
            catch (Exception)
            {
                // 忽略可视化更新错误
            }
        }

        /// <summary>
        /// Sums the channels four entries at a time, then adds the remainder; for 6 points, the
        /// first loop covers entries 0 to 3 and the second covers 4 and 5. The integer division
        /// truncates each average.
        /// </summary>
        private Color CalculateAverageColorOptimized()
        {
            if (_colorBuffer == null || _validPointCount == 0)
                return Colors.Cyan;
                
            long totalR = 0, totalG = 0, totalB = 0;
            
            int count = _validPointCount;
            int i = 0;
            
            for (; i + 3 < count; i += 4)
            {
                totalR += _colorBuffer[i].R + _colorBuffer[i + 1].R + 
                          _colorBuffer[i + 2].R + _colorBuffer[i + 3].R;
                totalG += _colorBuffer[i].G + _colorBuffer[i + 1].G + 
                          _colorBuffer[i + 2].G + _colorBuffer[i + 3].G;
                totalB += _colorBuffer[i].B + _colorBuffer[i + 1].B + 
                          _colorBuffer[i + 2].B + _colorBuffer[i + 3].B;
            }
            
            for (; i < count; i++)
            {
                totalR += _colorBuffer[i].R;
                totalG += _colorBuffer[i].G;
                totalB += _colorBuffer[i].B;
            }
            
            return Color.FromRgb(
                (byte)(totalR / count),
                (byte)(totalG / count),
                (byte)(totalB / count));
        }

        /// <summary>
        /// Reprocesses the stored frame on a worker thread with point count 0, then refreshes the
        /// visual on the UI thread.
        /// </summary>
        private void UpdateColors()
        {
            if (_lastDistances == null || _lastConfidences == null) return;
            
            Task.Run(() =>
            {
                ProcessPointsFromDistancesOptimized(_lastDistances, _lastConfidences, CancellationToken.None);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    UpdatePointsVisualOptimized();
                }, System.Windows.Threading.DispatcherPriority.Background);
            });
        }

        private void UpdatePointVisualization()
        {
            if (_pointsVisual != null)
            {
                _pointsVisual.Size = PointSize;
            }
        }

        private void UpdateAxesVisibility()
        {
            if (_viewport3D != null)
            {
                // 使用HelixViewport3D内置的坐标系显示控制
                _viewport3D.ShowCoordinateSystem = ShowAxes;
            }
        }

        /// <summary>
        /// Deferred to the dispatcher. The grid is added only when none exists and removed only
        /// when one does, so repeated toggles never stack grids.
        /// </summary>
        private void UpdateGridVisibility()
        {
            if (_viewport3D != null)
            {
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    var existingGrid = _viewport3D.Children.OfType<GridLinesVisual3D>().FirstOrDefault();
                    
                    if (ShowGrid && existingGrid == null)
                    {
                        AddOptimizedGrid();
                    }
                    else if (!ShowGrid && existingGrid != null)
                    {
                        _viewport3D.Children.Remove(existingGrid);
                    }
                }));
            }
        }

        private void UpdateStatistics()
        {
            // 统计信息已在ProcessPointsFromDistancesOptimized中更新
        }

        /// <summary>
        /// The first call only starts the stopwatch; each later call measures the time since the
        /// previous call. For example, samples averaging 50 ms give 1000 / 50 = 20.0 FPS, rounded
        /// to one decimal place.
        /// </summary>
        private void CalculateFrameRateOptimized()
        {
            // 启动帧率统计
            if (!_frameTimer.IsRunning)
            {
                _frameTimer.Start();
            }
            else
            {
                // 记录每一帧的时间（毫秒）
                double frameTime = _frameTimer.Elapsed.TotalMilliseconds;

                // 重置计时器以准备下一帧测量
                _frameTimer.Restart();

                // 将帧时间加入队列
                _frameTimeQueue.Enqueue(frameTime);

                // 限制队列大小为最大样本数
                if (_frameTimeQueue.Count > MAX_FRAME_SAMPLES)
                {
                    _frameTimeQueue.Dequeue();
                }

                // 计算平均帧时间
                double sum = 0;
                foreach (double t in _frameTimeQueue)
                {
                    sum += t;
                }
                double avgFrameTime = sum / _frameTimeQueue.Count;

                // 计算实际帧率（FPS）
                double estimatedFPS = avgFrameTime > 0 ? 1000 / avgFrameTime : 0;

                // 格式化并显示帧率
                FrameRateDisplay = Math.Round(estimatedFPS, 1);

                // 每当有足够数据时更新性能信息
                if (_frameTimeQueue.Count >= 30) // 至少有30帧数据才更新
                {
                    UpdatePerformanceInfo();
                }
            }
        }
        /// <summary>
        /// Reads the heap size without forcing a collection.
        /// </summary>
        private void UpdatePerformanceInfo()
        {
            // 更新性能信息
            _lastMemoryUsage = GC.GetTotalMemory(false);
        }
        /// <summary>
        /// One ambient light plus two directional lights from opposite sides, grouped in one
        /// ModelVisual3D.
        /// </summary>
        private void AddLightsToViewport()
        {
            if (_viewport3D == null) 
                return;

            var modelGroup = new Model3DGroup();

            // 增加环境光以提高整体亮度
            var ambientLight = new AmbientLight(Color.FromRgb(80, 80, 80));
            modelGroup.Children.Add(ambientLight);

            // 添加两个方向性光源以获得更均匀的照明
            var directionalLight1 = new DirectionalLight(Color.FromRgb(220, 220, 220), new Vector3D(-1, -1, -1));
            modelGroup.Children.Add(directionalLight1);

            var directionalLight2 = new DirectionalLight(Color.FromRgb(180, 180, 180), new Vector3D(1, -1, 1));
            modelGroup.Children.Add(directionalLight2);

            var modelVisual = new ModelVisual3D { Content = modelGroup };
            _viewport3D.Children.Add(modelVisual);
        }

        /// <summary>
        /// A 500 by 500 grid with minor lines every 50 units and major lines every 100, shifted by
        /// GRID_OFFSET along Z.
        /// </summary>
        private void AddOptimizedGrid()
        {
            if (_viewport3D == null) 
                return;

            var gridLines = new GridLinesVisual3D
            {
                Width = 500,
                Length = 500,
                MinorDistance = 50,
                MajorDistance = 100,
                Thickness = 0.1,
                Fill = Brushes.Transparent,
                Transform = new TranslateTransform3D(0, 0, GRID_OFFSET)
            };

            _viewport3D.Children.Add(gridLines);
        }

        /// <summary>
        /// Needs _viewport3D to be non-null; the legend text is fixed and does not follow the
        /// configured colors.
        /// </summary>
        private void AddColorLegend()
        {
            if (!ShowColorLegend) return;


            var legendText = new BillboardTextVisual3D
            {
                Text = "Color Legend: Blue (Near) → Red (Far)",
                Position = new Point3D(-400, -400, 0),
                Foreground = Brushes.White,
                Background = Brushes.Transparent,
                FontSize = 12,
                FontWeight = System.Windows.FontWeights.Bold
            };

            _viewport3D.Children.Add(legendText);
        }
        /// <summary>
        /// Replaces the camera object with one that uses Z as up, a 120-degree field of view and a
        /// far plane at 10000.
        /// </summary>
        private void SetDefaultCamera()
        {
            if (_viewport3D == null) return;

            var camera = new PerspectiveCamera
            {
                Position = new Point3D(500, 1500, 500),
                LookDirection = new Vector3D(-1, 29, 0),
                UpDirection = new Vector3D(0, 0, 1),    // Z轴为上方向
                FieldOfView = 120,
                NearPlaneDistance = 0.1,                // 近平面
                FarPlaneDistance = 10000
            };

            _viewport3D.Camera = camera;
        }
        /// <summary>
        /// For example, Blue (0,0,255) to Green (0,128,0) at 0.5 gives (0,64,127). Because factor
        /// is clamped, each channel stays between its two endpoints before the byte cast truncates
        /// it.
        /// </summary>
        private Color InterpolateColor(Color start, Color end, double factor)
        {
            factor = Math.Max(0, Math.Min(1, factor));

            byte r = (byte)(start.R + (end.R - start.R) * factor);
            byte g = (byte)(start.G + (end.G - start.G) * factor);
            byte b = (byte)(start.B + (end.B - start.B) * factor);

            return Color.FromRgb(r, g, b);
        }

        /// <summary>
        /// Three bands: blue rises, then green replaces blue, then red replaces green. For example,
        /// 0.5 gives green (byte)(0.17 * 3 * 255) = 130 and blue 125.
        /// </summary>
        private Color ColorFromHeight(double height)
        {
            if (height < 0.33) return Color.FromRgb(0, 0, (byte)(height * 3 * 255));
            if (height < 0.66)
            {
                byte green = (byte)((height - 0.33) * 3 * 255);
                return Color.FromRgb(0, green, (byte)(255 - green));
            }
            byte red = (byte)((height - 0.66) * 3 * 255);
            return Color.FromRgb(red, (byte)(255 - red), 0);
        }

        /// <summary>
        /// Six bands from red to violet; for example, 0.4 falls in the third band with t = (0.4 -
        /// 0.33) / 0.17, about 0.41, between yellow and green.
        /// </summary>
        private Color RainbowColor(double normalized)
        {
            if (normalized < 0.16) return InterpolateColor(Colors.Red, Colors.Orange, normalized / 0.16);
            if (normalized < 0.33) return InterpolateColor(Colors.Orange, Colors.Yellow, (normalized - 0.16) / 0.17);
            if (normalized < 0.5) return InterpolateColor(Colors.Yellow, Colors.Green, (normalized - 0.33) / 0.17);
            if (normalized < 0.66) return InterpolateColor(Colors.Green, Colors.Blue, (normalized - 0.5) / 0.16);
            if (normalized < 0.83) return InterpolateColor(Colors.Blue, Colors.Indigo, (normalized - 0.66) / 0.17);
            return InterpolateColor(Colors.Indigo, Colors.Violet, (normalized - 0.83) / 0.17);
        }

        /// <summary>
        /// Black to red, then red to yellow, then yellow to white; for example, 0.5 gives t of
        /// about 0.515 and a green channel of 131.
        /// </summary>
        private Color TemperatureColor(double normalized)
        {
            if (normalized < 0.33)
            {
                return Color.FromRgb((byte)(normalized / 0.33 * 255), 0, 0);
            }
            else if (normalized < 0.66)
            {
                double t = (normalized - 0.33) / 0.33;
                return Color.FromRgb(255, (byte)(t * 255), 0);
            }
            else
            {
                double t = (normalized - 0.66) / 0.34;
                return Color.FromRgb(255, 255, (byte)(t * 255));
            }
        }

        /// <summary>
        /// Defaults to 32x32 and then matches SensorMode substrings in the same order as
        /// GetPointCountFromSensorMode.
        /// </summary>
        private void GetSensorLayout(out int width, out int height)
        {
            // 默认：32×32 = 1024像素
            width = 32; height = 32;

            if (SensorMode.Contains("8x8")) { width = 8; height = 8; }
            else if (SensorMode.Contains("16x16")) { width = 16; height = 16; }
            else if (SensorMode.Contains("32x32")) { width = 32; height = 32; } // 1024像素模式
            else if (SensorMode.Contains("48x32")) { width = 48; height = 32; }
        }

        /// <summary>
        /// Both distance bounds are inclusive. For example, with the defaults 0 to 4000 and a
        /// threshold of 10, (4000, 10) passes and (4001, 50) fails.
        /// </summary>
        private bool IsValidPoint(double distance, int confidence)
        {
            return distance >= MinDistance &&
                   distance <= MaxDistance &&
                   confidence >= ConfidenceThreshold;
        }

        // 命令实现
        private void ResetView()
        {
            // Restores the default camera, then fits the view to the scene with no animation.
            SetDefaultCamera();
            
            if (_viewport3D != null)
            {
                // 确保视图可见
                _viewport3D.ZoomExtents(0);
            }
        }

        private void ResetColorMapping()
        {
            // Each setter that changes a value already queues its own recolor; the final
            // UpdateColors runs even when nothing changed.
            NearColor = Colors.Blue;
            FarColor = Colors.Red;
            MidColor = Colors.Green;
            UseThreeColorGradient = true;
            ColorSaturation = 1.0;
            UpdateColors();
        }

        private void AutoAdjustColors()
        {
            // Copies the last observed range into the filter bounds; because those setters
            // reprocess, later frames are filtered to this range too.
            if (MinDisplayDistance < MaxDisplayDistance)
            {
                MinDistance = MinDisplayDistance;
                MaxDistance = MaxDisplayDistance;
            }
            UpdateColors();
        }

        /// <summary>
        /// 把当前显示的点（_pointBuffer 的前 _validPointCount 个）写入 CSV，每行 "x,y,z"
        /// </summary>
        private void SavePointCloud()
        {
            // The count and the array reference are read once before the modal Windows Forms
            // dialog opens.
            int count = _validPointCount;
            var points = _pointBuffer;
            var dialog = new System.Windows.Forms.SaveFileDialog
            {
                Filter = "CSV文件|*.csv",
                DefaultExt = ".csv",
                FileName = $"TOF_PointCloud_{DateTime.Now:yyyy-MM-dd HH_mm_ss_fff}.csv"
            };
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

            using (var writer = new System.IO.StreamWriter(dialog.FileName))
            {
                for (int i = 0; i < count; i++)
                {
                    // Invariant formatting keeps the decimal point a '.', so it cannot clash with
                    // the comma separators.
                    writer.WriteLine(FormattableString.Invariant($"{points[i].X},{points[i].Y},{points[i].Z}"));
                }
            }
        }

        // GC优化
        public void OptimizeMemory()
        {
            // A full collection runs only when the reported heap exceeds 100 * 1024 * 1024 =
            // 104857600 bytes.
            long currentMemory = GC.GetTotalMemory(false);

            // 当内存占用超过阈值时执行完整GC
            if (currentMemory > 100 * 1024 * 1024)
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }
        public void ClearBuffers()
        {
            // With the buffers set to null, the next processing run reallocates them at exactly
            // the point count. A zero count makes visual updates return early.
            // GCCollectionMode.Optimized lets the runtime decide whether to collect at all.
            lock (_syncLock)
            {
                _pointBuffer = null;
                _colorBuffer = null;
                _currentPoints.Clear();
                _pointColors.Clear();
                _validPointCount = 0;

                // 显式调用GC以释放资源
                GC.Collect(0, GCCollectionMode.Optimized);
            }
        }



        /// <summary>
        /// CanExecute is true unless a predicate was supplied. Change notifications are forwarded
        /// to CommandManager.RequerySuggested, so WPF re-queries on its own triggers.
        /// </summary>
        public class RelayCommand : ICommand
            {
                private readonly Action _execute;
                private readonly Func<bool> _canExecute;

                public RelayCommand(Action execute, Func<bool> canExecute = null)
                {
                    _execute = execute ?? throw new ArgumentNullException(nameof(execute));
                    _canExecute = canExecute;
                }

                public bool CanExecute(object parameter)
                {
                    return _canExecute?.Invoke() ?? true;
                }

                public void Execute(object parameter)
                {
                    _execute();
                }

                public event EventHandler CanExecuteChanged
                {
                    add { CommandManager.RequerySuggested += value; }
                    remove { CommandManager.RequerySuggested -= value; }
                }
            }

        // 帮助方法设置字段并引发属性更改通知
        private bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // Returns false without any notification when the value is equal. Callers use this
            // result to skip reprocessing, so setting a clamped property to a value that clamps to
            // the current one does nothing.
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
