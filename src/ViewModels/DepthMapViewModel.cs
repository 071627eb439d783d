/*
 * Keeps a Gray8 WriteableBitmap with one pixel per channel, refilled from each frame's distance or
 * confidence array, plus the state of a highlight box over the hovered channel. SetImageSize
 * supplies the on-screen image size, from which the cell sizes and the highlight offset follow.
 * SetCurrentChannel and ClearSelection move or hide the highlight. The same class serves both
 * kinds of page, and isSignal chooses which array feeds the pixels.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TofSensor.Model;

namespace TofSensor.ViewModels
{
    /// <summary>
    /// 深度图页面的共同部分：每个通道画成位图中的一个像素（行优先），
    /// 并记录鼠标所在的通道和它在图像上的位置
    /// </summary>
    public class DepthMapViewModel : BaseViewModel
    {
        private readonly int _gridWidth;
        private readonly int _gridHeight;
        private readonly bool _isSignal;
        private readonly ObservableCollection<SensorChannel> _channels;
        /// <summary>
        /// A reused buffer with one byte per pixel, so its length is also the number of channels
        /// read per frame.
        /// </summary>
        private readonly byte[] _pixels;
        private double _imageWidth;
        private double _imageHeight;

        public DepthMapViewModel(ObservableCollection<SensorChannel> channels, bool isSignal, int gridWidth, int gridHeight)
        {
            _channels = channels;
            _isSignal = isSignal;
            _gridWidth = gridWidth;
            _gridHeight = gridHeight;
            _pixels = new byte[gridWidth * gridHeight];
            // 位图一开始就存在，页面在第一帧之前已有大小，通道网格可以建立
            DepthBitmap = new WriteableBitmap(gridWidth, gridHeight, 96, 96, PixelFormats.Gray8, null);
        }

        /// <summary>
        /// 页面显示的深度图（距离页）或信号图（信号页）
        /// </summary>
        public WriteableBitmap DepthBitmap { get; }

        private SensorChannel _selectedChannel;
        public SensorChannel SelectedChannel
        {
            get => _selectedChannel;
            private set
            {
                _selectedChannel = value;
                OnPropertyChanged(nameof(SelectedChannel));
                OnPropertyChanged(nameof(SelectionVisibility));
            }
        }

        public int SelectedX { get; private set; }
        public int SelectedY { get; private set; }

        public Visibility SelectionVisibility => SelectedChannel == null ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Zero until SetImageSize is called, because the image size fields start at 0.
        /// </summary>
        public double CellWidth => _imageWidth / _gridWidth;
        public double CellHeight => _imageHeight / _gridHeight;

        /// <summary>
        /// 高亮框相对图像左上角的位置
        /// </summary>
        public Thickness HighlightMargin => new Thickness(SelectedX * CellWidth, SelectedY * CellHeight, 0, 0);

        /// <summary>
        /// 距离页按本帧最小到最大距离缩放为 0-255，信号页直接取置信度字节
        /// </summary>
        public void UpdateDepthMap(double[] distances, int[] confidences)
        {
            // Shorter arrays throw on indexing; longer ones are read only up to this count.
            int count = _pixels.Length;
            if (_isSignal)
            {
                for (int i = 0; i < count; i++)
                {
                    // Clamped so that a confidence of 300 becomes 255 and -5 becomes 0, instead of
                    // wrapping in the byte cast.
                    _pixels[i] = (byte)Math.Max(0, Math.Min(255, confidences[i]));
                }
            }
            else
            {
                // Example: distances 100, 300 and 500 give min 100 and range 400, and 300 maps to
                // 200/400*255 = 127.5, which truncates to 127.
                double min = distances.Take(count).Min();
                double range = distances.Take(count).Max() - min;
                for (int i = 0; i < count; i++)
                {
                    // When every distance is equal the range is 0, and the whole image is drawn
                    // black instead of dividing by zero.
                    _pixels[i] = range > 0 ? (byte)((distances[i] - min) / range * 255) : (byte)0;
                }
            }
            // The stride equals the grid width because Gray8 uses one byte per pixel; WritePixels
            // must run on the thread that created the bitmap.
            DepthBitmap.WritePixels(new Int32Rect(0, 0, _gridWidth, _gridHeight), _pixels, _gridWidth, 0);
        }

        public void SetImageSize(double width, double height)
        {
            _imageWidth = width;
            _imageHeight = height;
            OnPropertyChanged(nameof(CellWidth));
            OnPropertyChanged(nameof(CellHeight));
            OnPropertyChanged(nameof(HighlightMargin));
        }

        public void SetCurrentChannel(int x, int y, int channelIndex)
        {
            SelectedX = x;
            SelectedY = y;
            OnPropertyChanged(nameof(SelectedX));
            OnPropertyChanged(nameof(SelectedY));
            OnPropertyChanged(nameof(HighlightMargin));
            // Set last, so SelectionVisibility turns visible only after the position is published.
            // channelIndex is used as given, and an index outside the collection throws after X
            // and Y have already changed.
            SelectedChannel = _channels[channelIndex];
        }

        public void ClearSelection()
        {
            SelectedChannel = null;
        }

        public void ResetState()
        {
            ClearSelection();
            // Zeroed pixels render black, which wipes the last frame.
            Array.Clear(_pixels, 0, _pixels.Length);
            DepthBitmap.WritePixels(new Int32Rect(0, 0, _gridWidth, _gridHeight), _pixels, _gridWidth, 0);
        }
    }
}
