/*
 * Gives view models one PropertyChanged event and a helper that raises it by property name; the
 * helper never checks whether the value changed.
 */
using System.ComponentModel;

namespace TofSensor.ViewModels
{
    /// <summary>
    /// 视图模型基类，提供属性变更通知
    /// </summary>
    public class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
