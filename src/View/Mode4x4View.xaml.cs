/*
 * Tracks which cell of a 16 by 16 channel grid over DepthImage the mouse is on and reports it to a
 * Mode4x4ViewModel. Once the image has a nonzero size, one Border per cell is built on
 * ChannelGridCanvas and kept sized to the image; while no borders exist, DepthImage_MouseMove maps
 * raw positions to cells instead. Either path computes index row*16+col, filters it through
 * ShouldUpdateChannel, and queues SetCurrentChannel via DebounceUpdate; leave events queue
 * ClearHoverState the same way. Load, unload and DataContext changes rebuild or tear down the
 * borders and the shared hover state.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using TofSensor.ViewModels;

namespace TofSensor.View
{
    public partial class Mode4x4View : UserControl
    {
        // 布局常數
        private const int GRID_WIDTH = 16;
        /// <summary>
        /// The range checks below rely on TOTAL_CHANNELS being GRID_WIDTH times GRID_HEIGHT, 16 *
        /// 16 = 256.
        /// </summary>
        private const int GRID_HEIGHT = 16;
        private const int TOTAL_CHANNELS = 256;
        private Point _lastMousePosition = new Point(-1, -1);
        /// <summary>
        /// Raw image moves shorter than this on both axes since the last accepted position are
        /// dropped; the start value (-1, -1) lies outside the image.
        /// </summary>
        private const double POSITION_THRESHOLD = 2; // 最小像素位移閾值
        /// <summary>
        /// Filled in row-major order, so list index i is channel i; UpdateChannelGrid recovers col
        /// and row from that index.
        /// </summary>
        private List<Border> _channelBorders = new List<Border>();
        /// <summary>
        /// Used only through SafeTimerAction, which does nothing while this field is null.
        /// </summary>
        private DispatcherTimer _infoPanelTimer;
        private const int INFO_PANEL_DELAY_MS = 50;
        /// <summary>
        /// When this is null, DebounceUpdate dispatches each action at once instead of waiting for
        /// a tick.
        /// </summary>
        private DispatcherTimer _debounceTimer;
        private const int DEBOUNCE_DELAY_MS = 100;
        /// <summary>
        /// Holds only the latest queued action; each DebounceUpdate call replaces whatever was
        /// waiting.
        /// </summary>
        private Action _pendingUpdateAction;
        private bool _isViewLoaded = false;
        /// <summary>
        /// Set by the batched initialization in OnDataContextChanged so that queued callback builds
        /// the grid at most once per reset.
        /// </summary>
        private bool _isInitialized = false;
        private readonly object _debounceLock = new object();
        /// <summary>
        /// -1 means no channel is hovered; compared against in ChannelBorder_MouseMove to skip
        /// repeats.
        /// </summary>
        private int _currentHoveredChannel = -1;
        /// <summary>
        /// Together with _lastUpdateTime this drives ShouldUpdateChannel; -1 makes the next channel
        /// always count as new.
        /// </summary>
        private int _lastUpdatedChannel = -1;
        private DateTime _lastUpdateTime = DateTime.MinValue;
        private const int MIN_UPDATE_INTERVAL_MS = 200; // 最小更新間隔

        public Mode4x4View()
        {
            InitializeComponent();

            // 設置事件處理程序
            this.Loaded += OnLoaded;
            this.Unloaded += OnUnloaded;
            this.SizeChanged += OnUserControlSizeChanged;
            DepthImage.SizeChanged += OnDepthImageSizeChanged;

            // 添加UserControl的MouseLeave事件處理
            this.MouseLeave += OnUserControlMouseLeave;

            // 監聽DataContext變化
            this.DataContextChanged += OnDataContextChanged;
        }

        /// <summary>
        /// The flag is set before initializing so a later OnDepthImageSizeChanged can build the
        /// grid if the image is still unsized here.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _isViewLoaded = true;
            InitializeResources();
        }

        /// <summary>
        /// Resources are released first, then the flags reset, so a later Loaded and
        /// DataContextChanged start from an empty grid.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            CleanupResources();
            _isViewLoaded = false;
            _isInitialized = false;
        }

        /// <summary>
        /// Nothing is built unless DataContext is already a Mode4x4ViewModel; otherwise
        /// OnDataContextChanged or OnDepthImageSizeChanged builds it later.
        /// </summary>
        private void InitializeResources()
        {
            if (DataContext is Mode4x4ViewModel)
            {
                // 初始化通道網格
                InitializeChannelGrid();

                // 更新ViewModel的影像大小
                UpdateViewModelImageSize();
            }
        }

        /// <summary>
        /// The pending action is dropped under the same lock DebounceUpdate uses, so no queued
        /// hover update survives the teardown.
        /// </summary>
        private void CleanupResources()
        {
            // 清理通道邊框
            ClearChannelBorders();

            // 清理計時器
            CleanupTimer(_infoPanelTimer, InfoPanelTimer_Tick);
            CleanupTimer(_debounceTimer, DebounceTimer_Tick);

            // 重置狀態
            lock (_debounceLock)
            {
                _pendingUpdateAction = null;
            }
            ClearHoverState();
        }

        /// <summary>
        /// Unhooking the Tick handler keeps a stopped timer from calling back into this control;
        /// any exception while doing so is swallowed.
        /// </summary>
        private void CleanupTimer(DispatcherTimer timer, EventHandler tickHandler)
        {
            if (timer != null)
            {
                try
                {
                    if (timer.IsEnabled)
                    {
                        timer.Stop();
                    }
                    timer.Tick -= tickHandler;
                }
                catch (Exception)
                {
                    // 忽略清理過程中的異常
                }
            }
        }

        /// <summary>
        /// Stops the timer so each burst of calls fires one tick, then takes and clears the pending
        /// action inside the lock and runs it later at Background priority.
        /// </summary>
        private void DebounceTimer_Tick(object sender, EventArgs e)
        {
            lock (_debounceLock)
            {
                if (_debounceTimer != null && _debounceTimer.IsEnabled)
                {
                    _debounceTimer.Stop();
                }

                if (_pendingUpdateAction != null)
                {
                    var action = _pendingUpdateAction;
                    _pendingUpdateAction = null;
                    // 使用BeginInvoke進行非同步執行，避免UI阻塞
                    Dispatcher.BeginInvoke(action, DispatcherPriority.Background);
                }
            }
        }

        /// <summary>
        /// Restarting the timer on every call means only the last action within DEBOUNCE_DELAY_MS
        /// of quiet runs; with no timer the action is queued immediately.
        /// </summary>
        private void DebounceUpdate(Action updateAction)
        {
            lock (_debounceLock)
            {
                _pendingUpdateAction = updateAction;
                if (_debounceTimer != null)
                {
                    // 重置計時器
                    if (_debounceTimer.IsEnabled)
                    {
                        _debounceTimer.Stop();
                    }
                    _debounceTimer.Start();
                }
                else
                {
                    // 如果計時器不可用，直接執行
                    Dispatcher.BeginInvoke(updateAction, DispatcherPriority.Background);
                }
            }
        }

        /// <summary>
        /// A new channel is accepted at once and its time recorded; the same channel again is
        /// accepted only once 200 ms have passed since that recorded time, which is not refreshed
        /// on repeats.
        /// </summary>
        private bool ShouldUpdateChannel(int channelIndex)
        {
            DateTime now = DateTime.Now;
            if (channelIndex == _lastUpdatedChannel)
            {
                return (now - _lastUpdateTime).TotalMilliseconds >= MIN_UPDATE_INTERVAL_MS;
            }
            _lastUpdatedChannel = channelIndex;
            _lastUpdateTime = now;
            return true;
        }

        /// <summary>
        /// Before Loaded this is ignored because OnLoaded initializes instead; afterwards the old
        /// grid and selection are cleared even if the new value is not a Mode4x4ViewModel.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!_isViewLoaded) return;

            // 清理舊的狀態
            ClearChannelBorders();
            ClearHoverState();
            _isInitialized = false;

            if (e.NewValue is Mode4x4ViewModel)
            {
                // 批次初始化，避免快速切換
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!_isInitialized)
                    {
                        InitializeChannelGrid();
                        UpdateViewModelImageSize();
                        _isInitialized = true;
                    }
                }), DispatcherPriority.Loaded);
            }
        }

        /// <summary>
        /// Rebuilds all 256 borders from scratch, so calling it twice never stacks duplicate cells.
        /// </summary>
        private void InitializeChannelGrid()
        {
            // 等待圖像實際大小就緒
            if (DepthImage.ActualWidth <= 0 || DepthImage.ActualHeight <= 0)
            {
                // The image has no measured size yet; OnDepthImageSizeChanged builds the grid
                // once both dimensions are nonzero.
                return;
            }

            // 清除現有通道邊框
            ClearChannelBorders();

            // For a 320 by 240 image each cell is 320 / 16 = 20 wide and 240 / 16 = 15 high.
            double cellWidth = DepthImage.ActualWidth / GRID_WIDTH;
            double cellHeight = DepthImage.ActualHeight / GRID_HEIGHT;

            for (int row = 0; row < GRID_HEIGHT; row++)
            {
                for (int col = 0; col < GRID_WIDTH; col++)
                {
                    Border border = CreateChannelBorder(col, row, cellWidth, cellHeight);
                    ChannelGridCanvas.Children.Add(border);
                    _channelBorders.Add(border);
                }
            }
        }

        /// <summary>
        /// The Tag stores (col, row) so the mouse handlers can recover the cell without searching
        /// the list.
        /// </summary>
        private Border CreateChannelBorder(int col, int row, double width, double height)
        {
            Border border = new Border
            {
                Style = (Style)FindResource("ChannelBorderStyle"),
                Width = width,
                Height = height,
                Tag = new Point(col, row)
            };

            border.MouseEnter += ChannelBorder_MouseEnter;
            border.MouseLeave += ChannelBorder_MouseLeave;
            border.MouseMove += ChannelBorder_MouseMove;

            // Cell (5, 3) at 20 by 15 sits at left 100, top 45.
            Canvas.SetLeft(border, col * width);
            Canvas.SetTop(border, row * height);

            return border;
        }

        /// <summary>
        /// Handlers are detached before the children are removed so discarded borders keep no
        /// references to this control.
        /// </summary>
        private void ClearChannelBorders()
        {
            foreach (var border in _channelBorders)
            {
                border.MouseEnter -= ChannelBorder_MouseEnter;
                border.MouseLeave -= ChannelBorder_MouseLeave;
                border.MouseMove -= ChannelBorder_MouseMove;
            }
            ChannelGridCanvas.Children.Clear();
            _channelBorders.Clear();

            // 重置當前懸停和更新狀態
            _currentHoveredChannel = -1;
            _lastUpdatedChannel = -1;
        }

        /// <summary>
        /// The timer action is posted at Normal priority and the field is checked again when it
        /// runs, since it may have been cleaned up in between.
        /// </summary>
        private void SafeTimerAction(Action<DispatcherTimer> action)
        {
            if (_infoPanelTimer != null && Dispatcher != null)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_infoPanelTimer != null) // 再次檢查，防止並發問題
                    {
                        try
                        {
                            action(_infoPanelTimer);
                        }
                        catch (Exception)
                        {
                            // 忽略計時器操作中的異常
                        }
                    }
                }), DispatcherPriority.Normal);
            }
        }

        /// <summary>
        /// Rejects senders without a Point tag or with a cell outside the 16 by 16 range before
        /// computing the index.
        /// </summary>
        private void ChannelBorder_MouseEnter(object sender, MouseEventArgs e)
        {
            if (!(sender is Border channelBorder) || !(channelBorder.Tag is Point channelPos))
                return;

            int col = (int)channelPos.X;
            int row = (int)channelPos.Y;

            if (col < 0 || col >= GRID_WIDTH || row < 0 || row >= GRID_HEIGHT)
                return;

            // Column 5 on row 3 gives 3 * 16 + 5 = 53.
            int channelIndex = row * GRID_WIDTH + col;

            if (channelIndex < 0 || channelIndex >= TOTAL_CHANNELS)
                return;

            // 記錄當前懸停的通道
            _currentHoveredChannel = channelIndex;

            // 安全地重啟計時器
            SafeTimerAction(timer =>
            {
                if (timer.IsEnabled)
                {
                    timer.Stop();
                }
                timer.Start();
            });

            // 僅在通道發生變化或足夠時間已過時更新
            if (ShouldUpdateChannel(channelIndex))
            {
                // 使用防抖動延遲更新
                DebounceUpdate(() =>
                {
                    NotifyViewModelChannelHover(col, row, channelIndex);
                });
            }
        }

        /// <summary>
        /// While the debounce timer runs, entering the next cell replaces this queued clear, so
        /// moving between adjacent cells does not blank the selection.
        /// </summary>
        private void ChannelBorder_MouseLeave(object sender, MouseEventArgs e)
        {
            // 安全地停止工具提示計時器
            SafeTimerAction(timer =>
            {
                if (timer.IsEnabled)
                {
                    timer.Stop();
                }
            });

            // 使用防抖動延遲清除選擇
            DebounceUpdate(ClearHoverState);
        }

        /// <summary>
        /// MouseEnter has already set _currentHoveredChannel for this cell, so this acts only when
        /// the hovered channel differs from the stored one, for example after a clear.
        /// </summary>
        private void ChannelBorder_MouseMove(object sender, MouseEventArgs e)
        {
            if (!(sender is Border channelBorder) || !(channelBorder.Tag is Point channelPos))
                return;

            int col = (int)channelPos.X;
            int row = (int)channelPos.Y;
            int channelIndex = row * GRID_WIDTH + col;

            // 僅在通道變化時更新
            if (channelIndex != _currentHoveredChannel)
            {
                _currentHoveredChannel = channelIndex;
                if (ShouldUpdateChannel(channelIndex))
                {
                    DebounceUpdate(() =>
                    {
                        NotifyViewModelChannelHover(col, row, channelIndex);
                    });
                }
            }
        }

        /// <summary>
        /// x and y are the column and row, channelIndex their row-major index.
        /// </summary>
        private void NotifyViewModelChannelHover(int x, int y, int channelIndex)
        {
            // 通知 ViewModel 當前 Channel 改變
            if (DataContext is Mode4x4ViewModel viewModel)
            {
                viewModel.SetCurrentChannel(x, y, channelIndex);
            }
        }

        private void InfoPanelTimer_Tick(object sender, EventArgs e)
        {
            // 安全地停止計時器
            SafeTimerAction(timer =>
            {
                if (timer.IsEnabled)
                {
                    timer.Stop();
                }
            });
        }

        /// <summary>
        /// Fallback hover path used only while no cell borders exist, so the two paths never both
        /// report.
        /// </summary>
        private void DepthImage_MouseMove(object sender, MouseEventArgs e)
        {
            // 如果已經有動態通道邊框，則忽略此事件
            if (_channelBorders.Count > 0)
                return;

            // 檢查位移閾值
            Point currentPosition = e.GetPosition(DepthImage);
            if (Math.Abs(currentPosition.X - _lastMousePosition.X) < POSITION_THRESHOLD &&
                Math.Abs(currentPosition.Y - _lastMousePosition.Y) < POSITION_THRESHOLD)
                return;

            _lastMousePosition = currentPosition;

            double imageWidth = DepthImage.ActualWidth;
            double imageHeight = DepthImage.ActualHeight;

            if (imageWidth <= 0 || imageHeight <= 0 || !(DataContext is Mode4x4ViewModel viewModel))
                return;

            // Normalizing first lets any image size map onto the grid; X = 170 on a 320 wide image
            // gives 0.53125.
            double normalizedX = Math.Max(0, Math.Min(1, currentPosition.X / imageWidth));
            double normalizedY = Math.Max(0, Math.Min(1, currentPosition.Y / imageHeight));

            // 0.53125 * 16 = 8.5 truncates to column 8; a position exactly at the right edge gives
            // 16, which the next clamp lowers to 15.
            int pixelX = (int)(normalizedX * GRID_WIDTH);
            int pixelY = (int)(normalizedY * GRID_HEIGHT);

            // 確保在有效範圍內
            pixelX = Math.Max(0, Math.Min(GRID_WIDTH - 1, pixelX));
            pixelY = Math.Max(0, Math.Min(GRID_HEIGHT - 1, pixelY));

            int channelIndex = pixelY * GRID_WIDTH + pixelX;

            if (channelIndex < 0 || channelIndex >= TOTAL_CHANNELS)
                return;

            // 記錄當前懸停的通道
            _currentHoveredChannel = channelIndex;

            // 安全地重啟計時器
            SafeTimerAction(timer =>
            {
                if (timer.IsEnabled)
                {
                    timer.Stop();
                }
                timer.Start();
            });

            // 僅在通道發生變化或足夠時間已過時更新
            if (ShouldUpdateChannel(channelIndex))
            {
                // 使用防抖動延遲更新
                DebounceUpdate(() =>
                {
                    NotifyViewModelChannelHover(pixelX, pixelY, channelIndex);
                });
            }
        }

        private void DepthImage_MouseLeave(object sender, MouseEventArgs e)
        {
            // 安全地停止工具提示計時器
            SafeTimerAction(timer =>
            {
                if (timer.IsEnabled)
                {
                    timer.Stop();
                }
            });

            // 使用防抖動延遲清除選擇
            DebounceUpdate(ClearHoverState);
        }

        private void OnUserControlMouseLeave(object sender, MouseEventArgs e)
        {
            // 使用防抖動延遲清除選擇，滑鼠離開控制項區域時
            DebounceUpdate(ClearHoverState);
        }

        /// <summary>
        /// Local state is reset before the ViewModel is cleared so the next hover counts as a new
        /// channel and passes ShouldUpdateChannel at once.
        /// </summary>
        private void ClearHoverState()
        {
            // 先重置當前懸停和更新狀態
            _currentHoveredChannel = -1;
            _lastUpdatedChannel = -1;

            // 然後清除ViewModel的選擇
            if (DataContext is Mode4x4ViewModel viewModel)
            {
                viewModel.ClearSelection();
            }
        }

        /// <summary>
        /// Resizing the control keeps the ViewModel's image size and the cell layout in step with
        /// the rendered image.
        /// </summary>
        private void OnUserControlSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateViewModelImageSize();
            UpdateChannelGrid();
        }

        /// <summary>
        /// This is where a grid deferred because the image was unsized gets built, once the view is
        /// loaded and no borders exist yet.
        /// </summary>
        private void OnDepthImageSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_isViewLoaded && _channelBorders.Count == 0 && DataContext is Mode4x4ViewModel)
            {
                InitializeChannelGrid();
            }
            UpdateViewModelImageSize();
            UpdateChannelGrid();
        }

        /// <summary>
        /// Zero sizes are never passed on, so the ViewModel keeps its last valid size while the
        /// image is collapsed or unmeasured.
        /// </summary>
        private void UpdateViewModelImageSize()
        {
            if (DataContext is Mode4x4ViewModel viewModel)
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
        /// Resizes and repositions the existing borders in place rather than rebuilding, so hover
        /// handlers stay attached.
        /// </summary>
        private void UpdateChannelGrid()
        {
            if (_channelBorders.Count == 0 || DepthImage.ActualWidth <= 0 || DepthImage.ActualHeight <= 0)
                return;

            double cellWidth = DepthImage.ActualWidth / GRID_WIDTH;
            double cellHeight = DepthImage.ActualHeight / GRID_HEIGHT;

            for (int i = 0; i < _channelBorders.Count; i++)
            {
                Border border = _channelBorders[i];
                border.Width = cellWidth;
                border.Height = cellHeight;

                // Index 37 maps to column 37 % 16 = 5 and row 37 / 16 = 2.
                int col = i % GRID_WIDTH;
                int row = i / GRID_WIDTH;

                Canvas.SetLeft(border, col * cellWidth);
                Canvas.SetTop(border, row * cellHeight);
            }
        }
    }
}
