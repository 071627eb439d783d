/*
 * Code-behind for the main window. It creates the MainViewModel and makes it the DataContext,
 * pushes mode choices from ModeComboBox into SelectedMode, and disposes the view model when the
 * window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TofSensor.ViewModels;

namespace TofSensor.View
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _viewModel = new MainViewModel();

        public MainWindow()
        {
            InitializeComponent();
            DataContext = _viewModel;
            // SelectedMode 读回的是页面名（"Mode3x3"），不在列表中，所以只把选择写入，不绑定读回；
            // 先选中已加载的模式
            ModeComboBox.SelectedItem = _viewModel.distMode;
        }

        /// <summary>
        /// 选择的传感器模式交给 SelectedMode
        /// </summary>
        private void ModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                // The items are strings, so the cast holds; an event that adds no item changes
                // nothing.
                _viewModel.SelectedMode = (string)e.AddedItems[0];
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            _viewModel.Dispose();
        }
    }
}
