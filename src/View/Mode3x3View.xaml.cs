/*
 * Lays an 8x8 grid of Border cells over the depth image on a canvas and turns hovering over those
 * cells into channel selections on a Mode3x3ViewModel. Each border stores its column and row in
 * its Tag. The hover handlers turn that into a row-major index (row * 8 + column), pass it to
 * SetCurrentChannel, and call ClearSelection when the pointer leaves. The grid is rebuilt whenever
 * the DataContext becomes a Mode3x3ViewModel, and it is resized in place when layout changes,
 * while the view model is kept told of the image's rendered size. DepthImage_MouseMove maps raw
 * pointer positions to a cell only while no borders exist.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.Generic;
using TofSensor.ViewModels;
using System.Windows.Threading;

namespace TofSensor.View
{
    public partial class Mode3x3View : UserControl
    {
        /// <summary>
        /// GRID_WIDTH is also the row stride in every index calculation, so indexes run from 0 to
        /// 63.
        /// </summary>
        private const int GRID_WIDTH = 8;
        private const int GRID_HEIGHT = 8;
        /// <summary>
        /// Upper bound for index validation, equal to GRID_WIDTH * GRID_HEIGHT.
        /// </summary>
        private const int TOTAL_CHANNELS = 64;
        /// <summary>
        /// Minimum movement, in device-independent pixels on at least one axis, before the
        /// pointer-position handler recomputes the cell.
        /// </summary>
        private const double POSITION_THRESHOLD = 1.0;
        /// <summary>
        /// Starts at (-1,-1), so the first move at or beyond the image's top-left corner passes the
        /// threshold check.
        /// </summary>
        private Point _lastMousePosition = new Point(-1, -1);
        /// <summary>
        /// Each hover handler checks this for null before restarting or stopping it, and swallows
        /// any exception it raises.
        /// </summary>
        private DispatcherTimer _infoPanelTimer;
        private const int INFO_PANEL_DELAY_MS = 50;
        /// <summary>
        /// Holds the borders in creation order, which is row-major, so UpdateChannelGrid can
        /// recover the column as i % 8 and the row as i / 8.
        /// </summary>
        private List<Border> _channelBorders = new List<Border>();
        /// <summary>
        /// Row-major index of the hovered cell, or -1 when no cell is hovered; MouseMove compares
        /// against it to skip repeat notifications.
        /// </summary>
        private int _currentHoveredChannel = -1;
        private bool _isViewLoaded = false; // Tracks the load state
        /// <summary>
        /// Remembered so that a DataContext change can clear hover state and borders before the
        /// grid is rebuilt for the new view model.
        /// </summary>
        private Mode3x3ViewModel _currentViewModel; // Track current ViewModel for cleanup

        /// <summary>
        /// Wires lifetime, layout, pointer and DataContext events; the grid itself is built later,
        /// once a Mode3x3ViewModel is present.
        /// </summary>
        public Mode3x3View()
        {
            InitializeComponent();
            this.Loaded += OnLoaded;
            this.SizeChanged += OnUserControlSizeChanged;
            DepthImage.SizeChanged += OnDepthImageSizeChanged;
            this.MouseLeave += OnUserControlMouseLeave;
            this.DataContextChanged += OnDataContextChanged;
        }


        /// <summary>
        /// Builds the grid at load only if OnDataContextChanged has not already built it.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Only initialize if not already done and we have a valid ViewModel
            if (_channelBorders.Count == 0 && DataContext is Mode3x3ViewModel)
            {
                InitializeChannelGrid();
            }
        }

        /// <summary>
        /// Keeps the view model's image size and the border layout in step with the control's size;
        /// the image's own SizeChanged handler below does the same.
        /// </summary>
        private void OnUserControlSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateViewModelImageSize();
            UpdateChannelGrid();
        }

        private void OnDepthImageSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateViewModelImageSize();
            UpdateChannelGrid();
        }

        /// <summary>
        /// Detaches the three pointer handlers, then empties the canvas and the list together so
        /// both stay the same length, and marks no cell as hovered.
        /// </summary>
        private void ClearChannelBorders()
        {
            // Remove event handlers before clearing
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

        /// <summary>
        /// Clears the selection through the current DataContext, then removes the grid.
        /// </summary>
        private void CleanupViewModel()
        {
            ClearHoverState();
            ClearChannelBorders();
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Cleanup old ViewModel first
            if (_currentViewModel != null)
            {
                CleanupViewModel();
            }

            // The "as" cast yields null for any other DataContext type, and then no grid is built.
            _currentViewModel = e.NewValue as Mode3x3ViewModel;

            if (_currentViewModel != null)
            {
                // Always clear state and reinitialize when DataContext changes
                ClearHoverState();
                // The borders take their size from the image's current ActualWidth and
                // ActualHeight, which may still be zero at this point; the deferred
                // UpdateChannelGrid applies the real sizes.
                InitializeChannelGrid();
                UpdateViewModelImageSize();
                
                // Use Dispatcher to ensure UI updates happen after data context is fully set
                this.Dispatcher.BeginInvoke(new Action(() => 
                {
                    UpdateChannelGrid();
                }), DispatcherPriority.Render);
            }
        }

        /// <summary>
        /// Sends the rendered size only when both sides are positive, so this method never passes a
        /// zero size to the view model.
        /// </summary>
        private void UpdateViewModelImageSize()
        {
            if (DataContext is Mode3x3ViewModel viewModel)
            {
                double width = DepthImage.ActualWidth;
                double height = DepthImage.ActualHeight;
                if (width > 0 && height > 0)
                {
                    viewModel.SetImageSize(width, height);
                }
            }
        }

        /// <summary>
        /// Adds 64 borders row by row, each tagged with a (column,row) Point. FindResource throws
        /// if the ChannelBorderStyle resource cannot be found.
        /// </summary>
        private void InitializeChannelGrid()
        {
            // Clear existing borders and reset state
            ChannelGridCanvas.Children.Clear();
            _channelBorders.Clear();

            // Create 8x8 channel borders
            for (int y = 0; y < GRID_HEIGHT; y++)
            {
                for (int x = 0; x < GRID_WIDTH; x++)
                {
                    var border = new Border
                    {
                        Style = (Style)FindResource("ChannelBorderStyle"),
                        Width = DepthImage.ActualWidth / GRID_WIDTH,
                        Height = DepthImage.ActualHeight / GRID_HEIGHT,
                        Tag = new Point(x, y)
                    };

                    // Add event handlers
                    border.MouseEnter += ChannelBorder_MouseEnter;
                    border.MouseLeave += ChannelBorder_MouseLeave;
                    border.MouseMove += ChannelBorder_MouseMove;

                    // Position the border
                    Canvas.SetLeft(border, x * (DepthImage.ActualWidth / GRID_WIDTH));
                    Canvas.SetTop(border, y * (DepthImage.ActualHeight / GRID_HEIGHT));

                    ChannelGridCanvas.Children.Add(border);
                    _channelBorders.Add(border);
                }
            }
        }

        private void ChannelBorder_MouseEnter(object sender, MouseEventArgs e)
        {
            // The cell comes from the border's Tag rather than from the pointer position, so the
            // index always matches the element that raised the event.
            if (sender is Border border && border.Tag is Point tag)
            {
                // Ensure we're getting the correct channel for the border being hovered
                int x = (int)tag.X;
                int y = (int)tag.Y;

                if (x >= 0 && x < GRID_WIDTH && y >= 0 && y < GRID_HEIGHT)
                {
                    // Example: the border tagged (3,2) gives 2 * 8 + 3 = 19.
                    int channelIndex = y * GRID_WIDTH + x;
                    
                    // Ensure we're setting the current channel for the exact border being hovered
                    // This prevents coordinate mix-ups when multiple borders are involved
                    if (channelIndex >= 0 && channelIndex < TOTAL_CHANNELS)
                    {
                        _currentHoveredChannel = channelIndex;
                        // Calling Stop and then Start restarts the timer's interval; a timer
                        // failure is swallowed so the view model is still notified.
                        try
                        {
                            if (_infoPanelTimer != null)
                            {
                                _infoPanelTimer.Stop();
                                _infoPanelTimer.Start();
                            }
                        }
                        catch (Exception)
                        {
                        }
                        
                        // Update the ViewModel with the coordinates from the border's Tag
                        NotifyViewModelChannelHover(x, y, channelIndex);
                    }
                }
            }
        }

        private void ChannelBorder_MouseLeave(object sender, MouseEventArgs e)
        {
            // Stops the timer if it is running and clears the selection; the next cell's
            // MouseEnter or MouseMove sets a selection again.
            try
            {
                if (_infoPanelTimer != null && _infoPanelTimer.IsEnabled)
                {
                    _infoPanelTimer.Stop();
                }
            }
            catch (Exception)
            {
            }

            // Simple and safe clear state
            ClearHoverState();
        }

        private void ChannelBorder_MouseMove(object sender, MouseEventArgs e)
        {
            // Ensure position info is updated when mouse moves within the same border
            if (sender is Border border && border.Tag is Point tag)
            {
                // Ensure we're updating the correct channel for the border being hovered
                int x = (int)tag.X;
                int y = (int)tag.Y;
                int channelIndex = y * GRID_WIDTH + x;

                if (channelIndex != _currentHoveredChannel)
                {
                    _currentHoveredChannel = channelIndex;
                    // Update the ViewModel with the coordinates from the border's Tag
                    NotifyViewModelChannelHover(x, y, channelIndex);
                }
            }
        }

        private void NotifyViewModelChannelHover(int x, int y, int channelIndex)
        {
            // The single path for hover updates to the view model; it does nothing unless the
            // DataContext is a Mode3x3ViewModel.
            if (DataContext is Mode3x3ViewModel viewModel)
            {
                viewModel.SetCurrentChannel(x, y, channelIndex);
            }
        }

        private void InfoPanelTimer_Tick(object sender, EventArgs e)
        {
            // Stops the timer on its first tick, so each restart produces one tick.
            try
            {
                if (_infoPanelTimer != null)
                {
                    _infoPanelTimer.Stop();
                }
            }
            catch (Exception)
            {
            }
        }

        private void ClearChannelInfo()
        {
            // Clear state but keep data context
            _lastMousePosition = new Point(-1, -1);
            _currentHoveredChannel = -1;

            if (DataContext is Mode3x3ViewModel viewModel)
            {
                viewModel.ClearSelection();
            }
        }

        private void UpdateChannelGrid()
        {
            // Resizes and moves the existing borders instead of rebuilding them, and changes
            // nothing while the image has no size.
            if (DepthImage.ActualWidth <= 0 || DepthImage.ActualHeight <= 0)
                return;

            double channelWidth = DepthImage.ActualWidth / GRID_WIDTH;
            double channelHeight = DepthImage.ActualHeight / GRID_HEIGHT;

            for (int i = 0; i < _channelBorders.Count; i++)
            {
                var border = _channelBorders[i];
                border.Width = channelWidth;
                border.Height = channelHeight;

                // The position comes from list order; this matches the Tag because
                // InitializeChannelGrid adds borders row by row. Example: i = 19 gives column 3,
                // row 2.
                int x = i % GRID_WIDTH;
                int y = i / GRID_WIDTH;

                Canvas.SetLeft(border, x * channelWidth);
                Canvas.SetTop(border, y * channelHeight);
            }
        }

        private void DepthImage_MouseMove(object sender, MouseEventArgs e)
        {
            // Maps raw pointer coordinates to a cell only when the border grid is empty.
            if (_channelBorders.Count > 0) return; // Use border grid if available

            Point currentPosition = e.GetPosition(DepthImage);

            // Only process when mouse moves (avoid unnecessary processing)
            if (Math.Abs(currentPosition.X - _lastMousePosition.X) < POSITION_THRESHOLD &&
                Math.Abs(currentPosition.Y - _lastMousePosition.Y) < POSITION_THRESHOLD)
                return;

            _lastMousePosition = currentPosition;
            double imageWidth = DepthImage.ActualWidth;
            double imageHeight = DepthImage.ActualHeight;
            
            if (imageWidth > 0 && imageHeight > 0 && DataContext is Mode3x3ViewModel)
            {
                // Example: on a 400-wide image, X = 130 gives 0.325 * 8 = 2.6, truncated to column
                // 2; X = 400 gives 8, which the clamp below reduces to 7.
                double normalizedX = currentPosition.X / imageWidth;
                double normalizedY = currentPosition.Y / imageHeight;

                // Calculate channel position for 8x8 grid
                int x = (int)(normalizedX * GRID_WIDTH);
                int y = (int)(normalizedY * GRID_HEIGHT);

                // Clamp values to the valid range
                x = Math.Max(0, Math.Min(GRID_WIDTH - 1, x));
                y = Math.Max(0, Math.Min(GRID_HEIGHT - 1, y));

                // Convert to one-dimensional index
                int channelIndex = y * GRID_WIDTH + x;

                _currentHoveredChannel = channelIndex;
                try
                {
                    if (_infoPanelTimer != null)
                    {
                        _infoPanelTimer.Stop();
                        _infoPanelTimer.Start();
                    }
                }
                catch (Exception)
                {
                }
                
                // Update the ViewModel with the hovered channel index
                NotifyViewModelChannelHover(x, y, channelIndex);
            }
        }

        private void DepthImage_MouseLeave(object sender, MouseEventArgs e)
        {
            // Same teardown as ChannelBorder_MouseLeave, for when the pointer-position path is in
            // use.
            try
            {
                if (_infoPanelTimer != null && _infoPanelTimer.IsEnabled)
                {
                    _infoPanelTimer.Stop();
                }
            }
            catch (Exception)
            {
            }

            // Simple and safe clear state
            ClearHoverState();
        }

        private void OnUserControlMouseLeave(object sender, MouseEventArgs e)
        {
            // Simple and safe clear state
            ClearHoverState();
        }

        // Separate method to clear hover state
        private void ClearHoverState()
        {
            // Shared reset for the leave handlers and cleanup: stops a running timer, marks no
            // cell as hovered and asks the view model to clear its selection.
            try
            {
                if (_infoPanelTimer != null && _infoPanelTimer.IsEnabled)
                {
                    _infoPanelTimer.Stop();
                }
            }
            catch (Exception)
            {
            }

            _currentHoveredChannel = -1;

            // Clear ViewModel selection
            if (DataContext is Mode3x3ViewModel viewModel)
            {
                viewModel.ClearSelection();
            }
        }

        private void CleanupTimer()
        {
            // Detaches Tick and drops the reference, so later hover code sees null and skips all
            // timer work.
            try
            {
                if (_infoPanelTimer != null)
                {
                    if (_infoPanelTimer.IsEnabled)
                    {
                        _infoPanelTimer.Stop();
                    }
                    _infoPanelTimer.Tick -= InfoPanelTimer_Tick;
                    _infoPanelTimer = null;
                }
            }
            catch (Exception)
            {
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Tears down the timer, then the hover state and the grid, and marks the view as not
            // loaded.
            CleanupTimer();
            CleanupViewModel();
            _isViewLoaded = false;
        }
    }
}
