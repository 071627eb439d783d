/*
 * Each channel holds a channel number, a distance and a confidence value, and raises
 * PropertyChanged whenever one of them is assigned, so views bound to a channel refresh as new
 * values are written.
 */
using System.ComponentModel;

namespace TofSensor.Model
{
    /// <summary>
    /// 传感器的一个通道：每帧更新距离和置信度，绑定的界面随之刷新
    /// </summary>
    public class SensorChannel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private int _channelNumber;
        public int ChannelNumber
        {
            get => _channelNumber;
            set
            {
                _channelNumber = value;
                OnPropertyChanged(nameof(ChannelNumber));
            }
        }

        private double _distance;
        public double Distance
        {
            get => _distance;
            set
            {
                // Raised on every assignment, even when the value has not changed, so each frame
                // update refreshes bound views.
                _distance = value;
                OnPropertyChanged(nameof(Distance));
            }
        }

        private int _confidence;
        public int Confidence
        {
            get => _confidence;
            set
            {
                _confidence = value;
                OnPropertyChanged(nameof(Confidence));
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
