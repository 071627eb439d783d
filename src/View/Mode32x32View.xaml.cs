/*
 * Lays a 32×32 canvas of transparent borders over the depth image and turns pointer hover into a
 * column, a row and a row-major channel index, which it passes to Mode32x32ViewModel through
 * SetCurrentChannel; leaving clears it through ClearSelection. The grid is built only after
 * Loaded, only while the DataContext is a Mode32x32ViewModel, and only once the image has a
 * positive size. After a DataContext change the grid is rebuilt in a deferred dispatcher call, and
 * after size changes it is resized in place. The handlers share the border list, the hovered index
 * and two flags. When no borders exist, DepthImage_MouseMove works out the cell from the pointer
 * position instead.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.Generic;
using System.Windows.Threading;
using TofSensor.ViewModels;

namespace TofSensor.View
{
    public partial class Mode32x32View : UserControl
    {
        /// <summary>
        /// Depth image view with a 32×32 grid of transparent borders. It reports hover to
        /// Mode32x32ViewModel in the same way as the 8×8 view.
        /// </summary>
        private const int GRID_WIDTH = 32;
        private const int GRID_HEIGHT = 32;
        /// <summary>
        /// Must equal 32 * 32 = 1024.
        /// </summary>
        private const int TOTAL_CHANNELS = 1024;
        /// <summary>
        /// The pointer must move at least this many device-independent units on one axis before
        /// DepthImage_MouseMove works out the cell again.
        /// </summary>
        private const double POSITION_THRESHOLD = 1.0;

        /// <summary>
        /// Starting at (-1, -1) means any first position with X or Y at or above 0 differs by at
        /// least 1, so it passes the threshold check.
        /// </summary>
        private Point _lastMousePosition = new Point(-1, -1);
        /// <summary>
        /// Kept in row-major order, which UpdateChannelGrid relies on to get col and row back from
        /// the index; a count of 0 means no grid and makes DepthImage_MouseMove take over hover.
        /// </summary>
        private List<Border> _channelBorders = new List<Border>();
        /// <summary>
        /// -1 means no cell; ChannelBorder_MouseMove compares against it so that moving within one
        /// cell sends no repeated notifications.
        /// </summary>
        private int _currentHoveredChannel = -1;

        private bool _isViewLoaded = false;
        /// <summary>
        /// Set only by the deferred callback in OnDataContextChanged, so several queued callbacks
        /// build the grid once; unload and each context change reset it.
        /// </summary>
        private bool _isInitialized = false;

        public Mode32x32View()
        {
            InitializeComponent();
            this.Loaded += OnLoaded;
            this.Unloaded += OnUnloaded;
            this.SizeChanged += OnUserControlSizeChanged;
            DepthImage.SizeChanged += OnDepthImageSizeChanged;
            this.MouseLeave += OnUserControlMouseLeave;
            this.DataContextChanged += OnDataContextChanged;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _isViewLoaded = true;
            // This may build nothing if the image has no size yet; OnDepthImageSizeChanged then
            // builds the grid when layout sizes it.
            InitializeResources();

        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Runs before the flags reset, while DataContext still holds the view model, so
            // ClearSelection still reaches it.
            CleanupResources();
            _isViewLoaded = false;
            _isInitialized = false;
        }

        private void InitializeResources()
        {
            if (DataContext is Mode32x32ViewModel)
            {
                InitializeChannelGrid();
                UpdateViewModelImageSize();
            }

        }

        private void CleanupResources()
        {
            ClearChannelBorders();
            ClearHoverState();

        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Before Loaded, OnLoaded does the setup, so a context change needs no work here.
            if (!_isViewLoaded) return;

            ClearChannelBorders();
            // DataContext already returns the new value here, so any ClearSelection call goes to
            // the new view model, not the old one.
            ClearHoverState();
            _isInitialized = false;

            if (e.NewValue is Mode32x32ViewModel)
            {
                // 使用 Loaded 优先级，因为此时更重要的是完成初始化和布局，而不是立即渲染。
                // 完成这些繁重的工作后，系统会才会考虑渲染。
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Two quick context changes queue two callbacks; the first builds the grid and
                    // sets the flag, so the second does nothing.
                    if (!_isInitialized)
                    {
                        InitializeChannelGrid();
                        UpdateViewModelImageSize();
                        // Set even if InitializeChannelGrid returned early on a zero-size image;
                        // OnDepthImageSizeChanged builds the grid later in that case.
                        _isInitialized = true;
                    }
                }), DispatcherPriority.Loaded);
            }
        }

        private void InitializeChannelGrid()
        {
            // While the image has zero size no grid is built; OnDepthImageSizeChanged builds it
            // once layout gives both sides a positive size.
            if (DepthImage.ActualWidth <= 0 || DepthImage.ActualHeight <= 0)
            {
                return;
            }


            // Clearing first means repeated calls replace the 1024 borders instead of adding more.
            ClearChannelBorders();

            // For example, a 320×320 image gives 10×10 cells.
            double channelWidth = DepthImage.ActualWidth / GRID_WIDTH;
            double channelHeight = DepthImage.ActualHeight / GRID_HEIGHT;

            for (int row = 0; row < GRID_HEIGHT; row++)
            {
                for (int col = 0; col < GRID_WIDTH; col++)
                {
                    var border = CreateChannelBorder(col, row, channelWidth, channelHeight);
                    ChannelGridCanvas.Children.Add(border);
                    _channelBorders.Add(border);
                }
            }

        }

        private Border CreateChannelBorder(int col, int row, double width, double height)
        {
            // FindResource throws if no "ChannelBorderStyle" resource is in scope; Tag carries col
            // and row for the mouse handlers.
            var border = new Border
            {
                Style = (Style)FindResource("ChannelBorderStyle"),
                Width = width,
                Height = height,
                Tag = new Point(col, row)
            };

            border.MouseEnter += ChannelBorder_MouseEnter;
            border.MouseLeave += ChannelBorder_MouseLeave;
            border.MouseMove += ChannelBorder_MouseMove;

            Canvas.SetLeft(border, col * width);
            Canvas.SetTop(border, row * height);

            return border;
        }

        private void ClearChannelBorders()
        {
            // Handlers are detached before removal so discarded borders no longer call into this
            // view; the view model is not told that the hovered index reset.
            foreach (var border in _channelBorders)
            {
                border.MouseEnter -= ChannelBorder_MouseEnter;
                border.MouseLeave -= ChannelBorder_MouseLeave;
                border.MouseMove -= ChannelBorder_MouseMove;
            }

            ChannelGridCanvas.Children.Clear();
            _channelBorders.Clear();
            _currentHoveredChannel = -1;
        }

        private void ChannelBorder_MouseEnter(object sender, MouseEventArgs e)
        {
            // Ignores senders that are not borders built by CreateChannelBorder with a Point tag.
            if (!(sender is Border border) || !(border.Tag is Point tag))
                return;

            int col = (int)tag.X;
            int row = (int)tag.Y;
            if (col < 0 || col >= GRID_WIDTH || row < 0 || row >= GRID_HEIGHT)
                return;

            // Row-major index, for example col = 5, row = 2 gives 2 * 32 + 5 = 69.
            int channelIndex = row * GRID_WIDTH + col;
            if (channelIndex < 0 || channelIndex >= TOTAL_CHANNELS)
                return;

            _currentHoveredChannel = channelIndex;

            NotifyViewModelChannelHover(col, row, channelIndex);
        }

        private void ChannelBorder_MouseLeave(object sender, MouseEventArgs e)
        {
            ClearHoverState();
        }

        private void ChannelBorder_MouseMove(object sender, MouseEventArgs e)
        {
            // After MouseEnter the index already matches, so nothing is sent; it notifies only
            // when the stored index differs, e.g. -1 after ClearHoverState while the pointer
            // stayed on this border.
            if (!(sender is Border border) || !(border.Tag is Point tag))
                return;

            int col = (int)tag.X;
            int row = (int)tag.Y;
            int channelIndex = row * GRID_WIDTH + col;

            if (channelIndex != _currentHoveredChannel)
            {
                _currentHoveredChannel = channelIndex;
                NotifyViewModelChannelHover(col, row, channelIndex);
            }
        }

        /// <summary>
        /// x and y are grid column and row, not pixels.
        /// </summary>
        private void NotifyViewModelChannelHover(int x, int y, int channelIndex)
        {
            if (DataContext is Mode32x32ViewModel viewModel)
            {
                viewModel.SetCurrentChannel(x, y, channelIndex);
            }
        }

        private void DepthImage_MouseMove(object sender, MouseEventArgs e)
        {
            // Used only when no border grid exists, since borders then take the hover.
            if (_channelBorders.Count > 0) return;

            var currentPosition = e.GetPosition(DepthImage);

            if (Math.Abs(currentPosition.X - _lastMousePosition.X) < POSITION_THRESHOLD &&
                Math.Abs(currentPosition.Y - _lastMousePosition.Y) < POSITION_THRESHOLD)
                return;

            _lastMousePosition = currentPosition;

            double imageWidth = DepthImage.ActualWidth;
            double imageHeight = DepthImage.ActualHeight;

            if (imageWidth > 0 && imageHeight > 0 && DataContext is Mode32x32ViewModel)
            {
                // Clamping the ratio to [0, 1] still allows 1.0, which gives col or row 32. The
                // clamp below keeps these at 31.
                double clampedX = Math.Max(0, Math.Min(1, currentPosition.X / imageWidth));
                double clampedY = Math.Max(0, Math.Min(1, currentPosition.Y / imageHeight));

                // For example, a 320-wide image with X = 165 gives 0.515625 × 32 = 16.5, truncated
                // to column 16.
                int col = (int)(clampedX * GRID_WIDTH);
                int row = (int)(clampedY * GRID_HEIGHT);

                col = Math.Max(0, Math.Min(GRID_WIDTH - 1, col));
                row = Math.Max(0, Math.Min(GRID_HEIGHT - 1, row));
                int channelIndex = row * GRID_WIDTH + col;

                if (channelIndex >= 0 && channelIndex < TOTAL_CHANNELS)
                {
                    // Unlike the border handlers, this notifies on every move past the threshold,
                    // even inside the same cell.
                    _currentHoveredChannel = channelIndex;

                    NotifyViewModelChannelHover(col, row, channelIndex);
                }
            }
        }

        private void DepthImage_MouseLeave(object sender, MouseEventArgs e)
        {
            ClearHoverState();
        }

        private void OnUserControlMouseLeave(object sender, MouseEventArgs e)
        {
            ClearHoverState();
        }

        /// <summary>
        /// Reached from border, image and control leave, cleanup and context changes; it calls
        /// ClearSelection even when nothing was hovered.
        /// </summary>
        private void ClearHoverState()
        {
            _currentHoveredChannel = -1;

            if (DataContext is Mode32x32ViewModel viewModel)
            {
                viewModel.ClearSelection();
            }
        }

        #region Size Change Handling

        private void OnUserControlSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The view model gets the size first, then the existing borders are resized in place
            // rather than rebuilt.
            UpdateViewModelImageSize();
            UpdateChannelGrid();
        }

        private void OnDepthImageSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Builds the grid the first time the image gets a positive size after load;
            // UpdateChannelGrid below then sets the same sizes again.
            if (_isViewLoaded && _channelBorders.Count == 0 && DataContext is Mode32x32ViewModel)
            {
                InitializeChannelGrid();
            }
            UpdateViewModelImageSize();
            UpdateChannelGrid();
        }

        private void UpdateViewModelImageSize()
        {
            if (DataContext is Mode32x32ViewModel viewModel)
            {
                double width = DepthImage.ActualWidth;
                double height = DepthImage.ActualHeight;
                // Zero sizes, seen before layout, are never passed to the view model.
                if (width > 0 && height > 0)
                {
                    viewModel.SetImageSize(width, height);
                }
            }
        }

        private void UpdateChannelGrid()
        {
            if (_channelBorders.Count == 0 || DepthImage.ActualWidth <= 0 || DepthImage.ActualHeight <= 0)
                return;

            // For example, a 640×480 image gives 20×15 cells.
            double channelWidth = DepthImage.ActualWidth / GRID_WIDTH;
            double channelHeight = DepthImage.ActualHeight / GRID_HEIGHT;

            for (int i = 0; i < _channelBorders.Count; i++)
            {
                var border = _channelBorders[i];
                border.Width = channelWidth;
                border.Height = channelHeight;

                // For example, i = 69 gives col = 5, row = 2.
                int col = i % GRID_WIDTH;
                int row = i / GRID_WIDTH;

                Canvas.SetLeft(border, col * channelWidth);
                Canvas.SetTop(border, row * channelHeight);
            }
        }
        #endregion
    }
}
