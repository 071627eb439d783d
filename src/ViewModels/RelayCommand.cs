/*
 * Wraps an Action<object> as an ICommand that WPF controls can bind to, and runs the delegate with
 * the bound parameter.
 */
using System;
using System.Windows.Input;

namespace TofSensor.ViewModels
{
    /// <summary>
    /// 把命令参数交给委托执行的命令，总是可以执行
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;

        public RelayCommand(Action<object> execute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            // Forwarded to CommandManager.RequerySuggested, so WPF re-queries CanExecute on its
            // own input events; because CanExecute always returns true, nothing changes.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }
}
