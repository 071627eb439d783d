/*
 * Drives the main window of a serial time-of-flight sensor viewer: it opens the port, sends 6-byte
 * command frames, rebuilds incoming bytes into frames, decodes distance and confidence per pixel
 * and hands them to the current page view model. Received bytes go from OnRawDataReceived to
 * ProcessReceivedData, then through a pool thread and a dispatcher callback into ProcessFrame.
 * ProcessFrame either parses a distance frame into the shared _latestDistances/_latestConfidences
 * buffers or matches a command reply against _commandQueue. The resolution (SelectedMode), result
 * format (SelectedFormatMode) and tab (SelectedTabIndex) setters call one another and share the
 * _isHandlingTabChange flag to keep those three in step without looping. Page switches pause frame
 * handling through _dataProcessingPaused, and an optional CSV recorder feeds a bounded queue that
 * a background task drains.
 */
using System; // 实现IDisposable
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using TofSensor.Model;
using TofSensor.Services;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;
using System.Text;

namespace TofSensor.ViewModels
{
    partial class MainViewModel : BaseViewModel, IDisposable
    {
        #region 配置管理字段
        /// <summary>
        /// Filled by LoadConfiguration and written back by SaveConfiguration; it stays null if
        /// loading throws, and then SaveConfiguration fails inside its own catch and writes
        /// nothing.
        /// </summary>
        private AppConfig _currentConfig;
        private const string DefaultConfigPath = "config.json";
        #endregion

        #region 显示模式枚举扩展
        public enum DisplayLenged
        {
            Normal,   // 普通模式
            Signal    // 信号频率模式
        }
        /// <summary>
        /// Stored in distanceMode by HandleTabSelection; ChangeDistanceMode acts only on
        /// PointCloud.
        /// </summary>
        public enum DistMode
        {
            Distance,       
            Signal,    
            PointCloud  // 3D点云模式
        }

        /// <summary>
        /// Each 2D value names the page type ChangeDisplayMode builds and the number of channels it
        /// gets: the Mode3x3 pair takes the first 64, Mode4x4 256, Mode32x32 1024 and Mode48x32
        /// 1536. The _Signal variants build the same page with its boolean argument set to true.
        /// </summary>
        public enum DisplayMode
        {
            Mode3x3,      // 3x3=9点
            Mode3x3_Signal,
            Mode4x4_Signal,
            Mode4x4,      // 4x4=16点
            Mode32x32,    // 32x32=1024点
            Mode32x32_Signal,
            Mode48x32,    // 48x32=1536点
            Mode48x32_Signal,
            HelixPointCloud  // HelixPointCloud二维图显示 
        }
        #endregion

        #region 3D点云相关字段
        /// <summary>
        /// 3D点云视图模型（单例）
        /// </summary>
        private HelixPointCloudViewModel _helixPointCloudViewModel;
        
        /// <summary>
        /// 上一次2D显示模式（用于3D模式切回2D时恢复）
        /// </summary>
        private DisplayMode _last2DMode = DisplayMode.Mode32x32;
        #endregion
        #region 显示模式选项卡
        /// <summary>
        /// Re-entry guard shared by UpdateFormatBasedOnTabAndMode, HandleTabSelection,
        /// AutoSwitchTabBasedOnModeAndFormat and the SelectedMode setter. While it is true,
        /// assigning SelectedTabIndex only stores the index and raises notification, and assigning
        /// SelectedFormatMode skips the tab sync. Each holder clears it in a finally block, so an
        /// exception cannot leave it set.
        /// </summary>
        private bool _isHandlingTabChange;
        private int _selectedTabIndex;
        /// <summary>
        /// Order matters: HandleTabSelection rebuilds the page for the new tab first, and only then
        /// does UpdateFormatBasedOnTabAndMode push the matching format to the sensor. Assigning the
        /// current index again does nothing, so re-selecting a tab neither rebuilds the page nor
        /// resends the format.
        /// </summary>
        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            set 
            {
                if (_selectedTabIndex != value)
                {
                    _selectedTabIndex = value;
                    OnPropertyChanged(nameof(SelectedTabIndex));
                    
                    // 根据选中的标签页切换显示模式
                    HandleTabSelection(value);
                    
                    // 自动切换数据格式
                    UpdateFormatBasedOnTabAndMode(value);
                }
            }
        }
        /// <summary>
        /// Maps tabs 0 and 2 to "normal" and tab 1 to "useSignal"; any other index falls through
        /// the switch and changes nothing. It assigns only when the value differs because the
        /// SelectedFormatMode setter sends the format frames on every assignment.
        /// </summary>
        private void UpdateFormatBasedOnTabAndMode(int tabIndex)
        {
            // Inside the guard, the SelectedFormatMode setter skips the tab sync but still sends
            // the format command. On tab 2 HandleTabSelection has already sent format 1, and the
            // stored format follows it, so a later Signal tab sends format 9 again.
            if (_isHandlingTabChange) return;
            _isHandlingTabChange = true;
            try
            {
                switch (tabIndex)
                {
                    case 0: // Distance
                        if (SelectedFormatMode != "normal")
                        {
                            SelectedFormatMode = "normal";
                        }
                        break;
                        
                    case 1: // Signal
                        if (SelectedFormatMode != "useSignal")
                        {
                            SelectedFormatMode = "useSignal";
                        }
                        break;

                    case 2: // 3D点云
                        if (SelectedFormatMode != "normal")
                        {
                            SelectedFormatMode = "normal";
                        }
                        break;
                }
            }
            finally
            {
                _isHandlingTabChange = false;
            }
        }
        /// <summary>
        /// Pauses frame handling for the whole switch unless a caller has already paused it, and
        /// only the call that paused resumes; ChangeDisplayMode uses the same wasPaused check, so
        /// nested calls don't resume early. Each tab and resolution pair selects one 2D page, e.g.
        /// a distMode of "16X16_HIGH_ACCURACY" on tab 1 builds Mode4x4_Signal.
        /// </summary>
        private void HandleTabSelection(int tabIndex)
        {
            if (_isHandlingTabChange) return;
            bool wasPaused = _dataProcessingPaused;
            if (!wasPaused) PauseDataProcessing();
            try
            {
                switch (tabIndex)
                {
                    case 0: // Distance标签页
                        // The Is*Mode helpers read distMode, which only the SelectedMode
                        // setter assigns. Before a resolution is chosen they are all false and
                        // the page stays as it is.
                        if (Is8x8Mode())
                        {
                            ChangeDisplayMode(DisplayMode.Mode3x3);
                        }
                        else if (Is16x16Mode())
                        {
                            ChangeDisplayMode(DisplayMode.Mode4x4);
                        }
                        else if (Is32x32Mode())
                        {
                            ChangeDisplayMode(DisplayMode.Mode32x32);
                        }
                        else if (Is48x32Mode())
                        {
                            ChangeDisplayMode(DisplayMode.Mode48x32);
                        }
                        // distanceMode is assigned even when no resolution branch matched and the
                        // page was left unchanged.
                        distanceMode = DistMode.Distance;
                        break;

                    case 1: // Signal标签页
                        if (Is8x8Mode())
                        {
                            ChangeDisplayMode(DisplayMode.Mode3x3_Signal);
                        }
                        else if (Is16x16Mode())
                        {
                            ChangeDisplayMode(DisplayMode.Mode4x4_Signal);
                        }
                        else if (Is32x32Mode())
                        {
                            ChangeDisplayMode(DisplayMode.Mode32x32_Signal);
                        }
                        else if (Is48x32Mode())
                        {
                            ChangeDisplayMode(DisplayMode.Mode48x32_Signal);
                        }
                        else
                        {
                            // The Signal view needs a known resolution, so the tab falls back to
                            // 0. This re-enters the setter, which runs HandleTabSelection(0) and
                            // the tab-0 format update before control returns here. Returning skips
                            // the distanceMode assignment, and the finally block still resumes
                            // processing.
                            SelectedTabIndex = 0; // 回退到Distance
                            return;
                        }
                        distanceMode = DistMode.Signal;
                        break;

                    case 2: // 3D点云标签页
                        // Sent before the page switch; SendsetformatCommand blocks this thread for
                        // about 20 ms across its two 10 ms sleeps.
                        SendsetformatCommand(1);
                        displayMode = DisplayMode.HelixPointCloud;
                        ChangeDisplayMode(DisplayMode.HelixPointCloud);
                        break;
                }
            }
            finally
            {
                if (!wasPaused) ResumeDataProcessing();
            }
        }
        #endregion

        #region 控制命令部分

        #region Tofsensor结构
        public ObservableCollection<SensorChannel> Allchannels { get; private set; }
        
        #region 串口设置
        /// <summary>
        /// Pass-throughs to the serial manager's collections; the view model keeps no list of its
        /// own.
        /// </summary>
        public ObservableCollection<string> PortNames => _serialManager.AvailablePorts;
        public ObservableCollection<int> BaudRates => _serialManager.BaudRates;
        private ObservableCollection<string> _availablePorts;
        /// <summary>
        /// The getter always reads the manager's list. The setter's visible effect is the two
        /// notifications, which make bindings re-read this property and rebuild PortsCollection.
        /// </summary>
        public ObservableCollection<string> AvailablePorts
        {
            get { return _serialManager.AvailablePorts; }
            set
            {
                if (_availablePorts == value) return;
                _availablePorts = value;
                OnPropertyChanged(nameof(AvailablePorts));
                OnPropertyChanged(nameof(PortsCollection));
            }
        }

        #region 配置参数属性
        /// <summary>
        /// Iteration, Threshold, Period, MaxDistance, MinDistance and Persistence are plain stores
        /// that raise no change notification. LoadConfiguration and SaveConfiguration handle four
        /// of them: Period, Iteration, MinDistance and MaxDistance.
        /// </summary>
        private int _iteration = 550;
        public int Iteration
        {
            get => _iteration;
            set => _iteration = value;
        }

        private int _threshold = 10;
        public int Threshold
        {
            get => _threshold;
            set => _threshold = value;
        }

        private int _period = 50;
        public int Period
        {
            get => _period;
            set => _period = value;
        }

        private int _maxDistance = 5000;
        public int MaxDistance
        {
            get => _maxDistance;
            set => _maxDistance = value;
        }

        private int _minDistance;
        public int MinDistance
        {
            get => _minDistance;
            set => _minDistance = value;
        }

        private int _persistence = 1;
        public int Persistence
        {
            get => _persistence;
            set => _persistence = value;
        }
        #endregion
        /// <summary>
        /// These helpers search the raw resolution string in distMode for a substring, so suffixed
        /// names match as well: "8X8_LONG_RANG" counts as 8x8 and "32X32_HIGH_ACCURACY" as 32x32.
        /// For the strings in _availableModes, at most one helper is true.
        /// </summary>
        private bool Is8x8Mode() =>
            distMode != null && (distMode.Contains("8x8") || distMode.Contains("8X8"));
        private bool Is16x16Mode() =>
            distMode != null && (distMode.Contains("16X16") || distMode.Contains("16x16"));
        private bool Is32x32Mode() =>
            distMode != null && (distMode.Contains("32X32")||distMode.Contains("32x32"));
        private bool Is48x32Mode() =>
            distMode != null && (distMode.Contains("48X32")||distMode.Contains("48x32"));

        #region 切换格式
        /// <summary>
        /// The two format strings the SelectedFormatMode setter recognises: "normal" becomes format
        /// code 1 and "useSignal" code 9.
        /// </summary>
        public ObservableCollection<string> _formatModes = new ObservableCollection<string> { "normal", "useSignal" };
        public ObservableCollection<string> FormatModes => _formatModes;
        /// <summary>
        /// Copies of the last SelectedFormatMode value and its numeric code. Format keeps its
        /// previous code when an unrecognised string is assigned.
        /// </summary>
        public string resultFormat;
        public int Format;
        private string _selectedFormatMode;
        

        /// <summary>
        /// The setter has no equality check, so every assignment, even of the same value, sends the
        /// reset, format and start frames to the sensor. A null or unknown string is stored, but
        /// Format keeps its old code and that code is sent again.
        /// </summary>
        public string SelectedFormatMode
        {
            get => _selectedFormatMode;
            set
            {
                resultFormat = value;
                _selectedFormatMode = value;
                if (resultFormat == "normal")
                {
                    Format = 1;
                }
                else if (resultFormat == "useSignal")
                {
                    Format = 9;
                }
                OnPropertyChanged(nameof(SelectedFormatMode));
               
                if (!_isHandlingTabChange)
                {
                    // Skipped when the change comes from a tab or resolution switch; those callers
                    // set the guard and manage the tab themselves.
                    AutoSwitchTabBasedOnModeAndFormat();
                }

                SendsetformatCommand(Format);
            }
        }

        /// <summary>
        /// 根据当前模式和格式自动切换到对应的标签页
        /// </summary>
        private void AutoSwitchTabBasedOnModeAndFormat()
        {
            // 如果正在处理标签页切换，则跳过
            if (_isHandlingTabChange) return;
            
            // The guard stops the SelectedTabIndex assignments below from running
            // HandleTabSelection and the tab-based format update, so each page is rebuilt here by
            // an explicit ChangeDisplayMode. In every resolution branch the page is rebuilt
            // whether or not the tab index changed, e.g. 32X32 with "useSignal" moves to tab 1 and
            // builds Mode32x32_Signal.
            _isHandlingTabChange = true;
            try
            {
                // 根据其他配置参数和选中格式计算分辨率模式
                if (Is8x8Mode())
                {
                    if (resultFormat == "useSignal")
                    {
                        if (SelectedTabIndex != 1)
                        {
                            SelectedTabIndex = 1;
                            ChangeDisplayMode(DisplayMode.Mode3x3_Signal);
                        }
                        else if (SelectedTabIndex == 1)
                        {
                            ChangeDisplayMode(DisplayMode.Mode3x3_Signal);
                        }
                    }
                    else if (resultFormat == "normal")
                    {
                        if (SelectedTabIndex != 0)
                        {
                            SelectedTabIndex = 0;
                            ChangeDisplayMode(DisplayMode.Mode3x3);
                        }
                        else if (SelectedTabIndex == 0)
                        {
                            ChangeDisplayMode(DisplayMode.Mode3x3);
                        }

                    }
                    
                }
                else if (Is16x16Mode())
                {
                    if (resultFormat == "useSignal")
                    {
                        if (SelectedTabIndex != 1)
                        {
                            SelectedTabIndex = 1;
                            ChangeDisplayMode(DisplayMode.Mode4x4_Signal);
                        }
                        else if (SelectedTabIndex == 1)
                        {
                            ChangeDisplayMode(DisplayMode.Mode4x4_Signal);
                        }
                    }
                    else if (resultFormat == "normal")
                    {
                        if (SelectedTabIndex != 0)
                        {
                            SelectedTabIndex = 0;
                            ChangeDisplayMode(DisplayMode.Mode4x4);
                        }
                        else if (SelectedTabIndex == 0)
                        {
                            ChangeDisplayMode(DisplayMode.Mode4x4);
                        }
                    }
                }      
                else if (Is32x32Mode())
                {
                    if (resultFormat == "useSignal")
                    {
                        if (SelectedTabIndex != 1)
                        {
                            SelectedTabIndex = 1;
                            ChangeDisplayMode(DisplayMode.Mode32x32_Signal);
                        }
                        else if (SelectedTabIndex == 1)
                        {
                            ChangeDisplayMode(DisplayMode.Mode32x32_Signal);
                        }
                    }
                    else if (resultFormat == "normal")
                    {
                       if (SelectedTabIndex != 0)
                        {
                            SelectedTabIndex = 0;
                            ChangeDisplayMode(DisplayMode.Mode32x32);
                        }
                        else if (SelectedTabIndex == 0)
                        {
                            ChangeDisplayMode(DisplayMode.Mode32x32);
                        }
                    }
                }
                else if (Is48x32Mode())
                {
                    if (resultFormat == "useSignal")
                    {
                        if (SelectedTabIndex != 1)
                        {
                            SelectedTabIndex = 1;
                            ChangeDisplayMode(DisplayMode.Mode48x32_Signal);
                        }
                        else if (SelectedTabIndex == 1)
                        {
                            ChangeDisplayMode(DisplayMode.Mode48x32_Signal);
                        }
                    }
                    else if (resultFormat == "normal")
                    {
                       if (SelectedTabIndex != 0)
                        {
                            SelectedTabIndex = 0;
                            ChangeDisplayMode(DisplayMode.Mode48x32);
                        }
                        else if (SelectedTabIndex == 0)
                        {
                            ChangeDisplayMode(DisplayMode.Mode48x32);
                        }
                    }

                }
                else
                {
                    // 默认使用Distance模式
                    if (SelectedFormatMode != "normal")
                    {
                        // With no resolution chosen, the format is forced back to "normal". The
                        // guard is already set, so this re-entered setter sends format 1 but does
                        // not call this method again.
                        SelectedFormatMode = "normal";
                    }
                    if (SelectedTabIndex != 0)
                    {
                        // The index is stored without a page rebuild, since HandleTabSelection
                        // returns early under the guard.
                        SelectedTabIndex = 0;
                    }
                }
            }
            finally
            {
                _isHandlingTabChange = false;
            }
        }
        #endregion

        #region 切换分辨率
        /// <summary>
        /// Resolution strings offered to the user; the SelectedMode setter matches these exact
        /// spellings. In list order they map to spadid values 64 ("8X8") through 72
        /// ("48X32_HIGH_ACCURACY").
        /// </summary>
        public ObservableCollection<string> _availableModes = new ObservableCollection<string> 
        { 
            "8X8", "8X8_LONG_RANG", "8X8_HIGH_ACCURACY", 
            "16X16", "16X16_HIGH_ACCURACY", 
            "32X32", "32X32_HIGH_ACCURACY",
            "48X32", "48X32_HIGH_ACCURACY"
        };
        public ObservableCollection<string> AvailableModes => _availableModes;
        
        private string _selectedPort;
        /// <summary>
        /// The getter reads the manager, so the shown selection is whatever the manager holds.
        /// Picking the refresh entry reloads the port list and raises notification without passing
        /// that entry to the manager; any other value goes straight to the manager. _selectedPort
        /// is only ever assigned null, so the first check returns early only for a null value.
        /// </summary>
        public string SelectedPort
        {
            get { return _serialManager.SelectedPort; }
            set 
            {
                if (value == _selectedPort) return;
                if (value != null && value.Contains("刷新串口列表"))
                {
                    _serialManager.RefreshAvailablePorts();
                    _selectedPort = null;
                    OnPropertyChanged(nameof(SelectedPort));
                    return;
                }
            
                OnPropertyChanged(nameof(SelectedPort));
                _serialManager.SelectedPort = value;
            }
        }
        /// <summary>
        /// Raw resolution string last assigned to SelectedMode (e.g. "32X32_HIGH_ACCURACY"); the
        /// Is*Mode helpers, the tab logic and SaveConfiguration all read it.
        /// </summary>
        public string distMode;
        /// <summary>
        /// Numeric resolution code sent in bytes 3–4 of the mode frame. It starts at 0 and keeps
        /// its old value when an unrecognised string is assigned.
        /// </summary>
        public int spadid;
        private string _selectedMode;
        /// <summary>
        /// Each assignment runs a fixed sequence. It stores the raw string in distMode and maps it
        /// to a DisplayMode name (e.g. "16X16_HIGH_ACCURACY" → "Mode4x4"), then stores and
        /// announces that name and runs SwitchModeCommand to build the page. It then picks spadid,
        /// aligns tab and page with the current format under the guard, and sends the mode frames.
        /// The getter therefore returns the DisplayMode name, not the string that was chosen.
        /// </summary>
        public string SelectedMode
        {
            get { return _selectedMode; }
            set
            {
                distMode = value; 
                if (distMode == "8X8" || distMode == "8X8_LONG_RANG" || distMode == "8X8_HIGH_ACCURACY")
                {
                    value = "Mode3x3";
                }
                else if (distMode == "16X16" || distMode == "16X16_HIGH_ACCURACY")
                {
                    value = "Mode4x4";
                }
                else if (distMode == "32X32" || distMode == "32X32_HIGH_ACCURACY")
                {
                    value = "Mode32x32";
                }
                else if (distMode == "48X32" || distMode == "48X32_HIGH_ACCURACY")
                {
                    value = "Mode48x32";
                }
                else
                {
                    // An unknown or null string leaves _selectedMode, the page and spadid
                    // unchanged, but it still sends the mode frames with the previous spadid,
                    // which is 0 if none was ever set.
                    SendsetmodeCommand(spadid);
                    return;
                }
                _selectedMode = value;
                OnPropertyChanged(nameof(SelectedMode));
                // SwitchModeCommand is wired to SafeExecuteSwitchMode, so this builds the distance
                // page for the new resolution. The format-dependent block below may then replace
                // it with the signal page.
                SwitchModeCommand.Execute(value);

                if (distMode == "8X8") { spadid = 64; }
                else if (distMode == "8X8_LONG_RANG") { spadid = 65; }
                else if (distMode == "8X8_HIGH_ACCURACY") { spadid = 66; }
                else if (distMode == "16X16") { spadid = 67; }
                else if (distMode == "16X16_HIGH_ACCURACY") { spadid = 68; }
                else if (distMode == "32X32") { spadid = 69; }
                else if (distMode == "32X32_HIGH_ACCURACY") { spadid = 70; }
                else if (distMode == "48X32") { spadid = 71; }
                else if (distMode == "48X32_HIGH_ACCURACY") { spadid = 72; }
                // Under the guard, the SelectedTabIndex assignments only change the index, and the
                // explicit ChangeDisplayMode calls rebuild the pages. While SelectedFormatMode is
                // still null, as before any format is chosen, neither branch runs and the page
                // from SwitchModeCommand stays.
                _isHandlingTabChange = true;
                try
                {
                    if (SelectedFormatMode == "useSignal")
                    {
                        SelectedTabIndex = 1;
                        if (distMode.Contains("8X8")||distMode.Contains("8x8"))
                        {
                            ChangeDisplayMode(DisplayMode.Mode3x3_Signal);
                        }
                        else if (distMode.Contains("16X16")||distMode.Contains("16x16"))
                        {
                            ChangeDisplayMode(DisplayMode.Mode4x4_Signal);
                        }
                        else if (distMode.Contains("32X32")||distMode.Contains("32x32"))
                        {
                            ChangeDisplayMode(DisplayMode.Mode32x32_Signal);
                        }
                        else if (distMode.Contains("48X32")||distMode.Contains("48x32"))
                        {
                            ChangeDisplayMode(DisplayMode.Mode48x32_Signal);
                        }
                    }
                    else if (SelectedFormatMode == "normal")
                    {
                        SelectedTabIndex = 0;
                          if (distMode.Contains("8X8")||distMode.Contains("8X8"))
                        {
                            ChangeDisplayMode(DisplayMode.Mode3x3);
                        }
                        else if (distMode.Contains("16X16"))
                        {
                            ChangeDisplayMode(DisplayMode.Mode4x4);
                        }
                        else if (distMode.Contains("32X32"))
                        {
                            ChangeDisplayMode(DisplayMode.Mode32x32);
                        }
                        else if (distMode.Contains("48X32"))
                        {
                            ChangeDisplayMode(DisplayMode.Mode48x32);
                        }
                    }
                }
                finally
                {
                    _isHandlingTabChange = false;
                }

                // The mode frames go out last, once the page for the new resolution exists.
                SendsetmodeCommand( spadid);
            }
        }

        /// <summary>
        /// Pass-through to the manager; no change notification is raised here.
        /// </summary>
        public int SelectedBaudRate { get => _serialManager.SelectedBaudRate; set => _serialManager.SelectedBaudRate = value; }
        /// <summary>
        /// The getter reflects the manager's actual port state, and the setter raises no
        /// notification itself; SerialManager_PropertyChanged relays the manager's change. Opening
        /// sets the state to Idle before InitializeCommands, because SendInitializeCommand sends
        /// only in the Idle state and only when _commandQueue is not empty.
        /// </summary>
        public bool IsConnected
        {
            get => _serialManager.IsConnected;
            set
            {
                if (value)
                {
                    _serialManager.Open();
                    _currentState = CommunicationState.Idle;
                    ProductState = "Idle"; // 串口打开但未开始工作
                    if (_currentState == CommunicationState.Idle)
                    {
                        InitializeCommands();
                    }
                    SendInitializeCommand();
                }
                else
                {
                    // Sent before Close so the bytes go out while the port is still open.
                    SendFinishWorkCommand();
                    _serialManager.Close();
                }
            }
        }
        // 串口序列号
        public string _serialNumber = "#00-00-00-00";
        /// <summary>
        /// Replaced by HandleCommandResponse when a reply whose second byte is 0x2F arrives; the
        /// setter notifies only when the text actually changes.
        /// </summary>
        public string SerialNumber
        {
            get => _serialNumber;
            set
            {
                if (_serialNumber == value) return;
                _serialNumber = value;
                OnPropertyChanged(nameof(SerialNumber));
            }
        }
        // 串口版本
        public string _productVersion = "V1.00";
        public string ProductVersion
        {
            get => _productVersion;
            set
            {
                if (_productVersion == value) return;
                _productVersion = value;
                OnPropertyChanged(nameof(ProductVersion));
            }
        }
        // 传感器是否处于UART工作状态
        public string _productState = "Disconnect";
        /// <summary>
        /// Within this class, the values assigned are "Disconnect", by SendFinishWorkCommand, and
        /// "Idle", by the IsConnected setter.
        /// </summary>
        public string ProductState
        {
            get => _productState;
            set
            {
                if (_productState == value) return;
                _productState = value;
                OnPropertyChanged(nameof(ProductState));
            }
        }
        /// <summary>
        /// Builds a new composite on every read: the manager's live port list followed by one
        /// refresh entry, which the SelectedPort setter recognises by its text. Because each read
        /// returns a fresh object, a PortsCollection notification hands the binding a rebuilt list.
        /// </summary>
        public CompositeCollection PortsCollection
        {
            get
            {
                return new CompositeCollection
                {
                    new CollectionContainer { Collection = AvailablePorts }, 
                    new ComboBoxItem { Content = "刷新串口列表", Tag = "REFRESH_ITEM" }
                };
            }
        }
        #endregion

        #region 当前图例、页面
        private BaseViewModel _currentLenged;

        public BaseViewModel CurrentLenged
        {
            get { return _currentLenged; }
            set
            {
                if (_currentLenged != value)
                {
                    _currentLenged = value;
                    OnPropertyChanged(nameof(CurrentLenged));
                }
            }
        }
        private BaseViewModel _currentPage;

        /// <summary>
        /// The active page view model. ChangeDisplayMode replaces it, and ChangeDistanceMode may
        /// set it to the point-cloud singleton. The Update*ViewModel methods push frames only when
        /// its runtime type matches their page type.
        /// </summary>
        public BaseViewModel CurrentPage
        {
            get => _currentPage;
            set
            {
                if (_currentPage != value)
                {
                    _currentPage = value;
                    OnPropertyChanged(nameof(CurrentPage));
                }
            }
        }
        
        private BaseViewModel _infoPage;
        /// <summary>
        /// Unlike CurrentPage, assigning this raises no change notification.
        /// </summary>
        public BaseViewModel InfoPage
        {
            get { return _infoPage; }
            set 
            {
                if (_infoPage != value)
                {
                    _infoPage = value;
                }
            }
        }
        #endregion

        #region 显示参数
        /// <summary>
        /// 传感器回波帧率（实测值）
        /// </summary>
        public double SensorFrameRate
        {
            get => _sensorFrameRate;
            set => SetField(ref _sensorFrameRate, value);
        }
        
        /// <summary>
        /// UI渲染帧率（实测值）
        /// </summary>
        public double UIRefreshRate
        {
            get => _uiRefreshRate;
            set => SetField(ref _uiRefreshRate, value);
        }
        
        /// <summary>
        /// UI显示帧数（处理帧数）
        /// </summary>
        public int DisplayFrameCount
        {
            get => _displayFrameCount;
            set => SetField(ref _displayFrameCount, value);
        }
        /// <summary>
        /// Keeps the arrival times of the last 30 data frames and takes the rate from the span
        /// between the oldest and the newest: 30 stamps spread over 2.9 s give 29 / 2.9 = 10 fps.
        /// With fewer than two stamps, or a zero span, _currentFrameRate keeps its previous value.
        /// </summary>
        private void CalculateFrameRate()
        {
            lock (_frameRateLock) // 使用锁保证线程安全
            {
                var now = DateTime.Now;
                _frameTimestamps.Enqueue(now);
                
                // 移除过时的时间戳（保留最近FRAME_RATE_SAMPLE_COUNT个样本）
                while (_frameTimestamps.Count > FRAME_RATE_SAMPLE_COUNT)
                {
                    _frameTimestamps.Dequeue();
                }
                
                // 计算最近样本的平均帧率
                if (_frameTimestamps.Count >= 2)
                {
                    var totalTime = _frameTimestamps.Last() - _frameTimestamps.First();
                    if (totalTime.TotalSeconds > 0)
                    {
                        // 计算(帧数量-1)/总耗时 = 实际帧率
                        _currentFrameRate = (_frameTimestamps.Count - 1) / totalTime.TotalSeconds;
                    }
                }
            }
        }
        /// <summary>
        /// 帧率显示到界面上
        /// </summary>
        private void UpdateFrameRateDisplay()
        {
            // Called from the timer's pool thread every second and marshalled to the UI thread
            // because the setters raise change notifications for the view. UIRefreshRate comes
            // only from the gap since the last throttled UI update: a 200 ms gap shows 5.0, and
            // before any update (MinValue) it shows 1000 / 1000 = 1.0.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // 传感器帧率
                SensorFrameRate = Math.Round(_currentFrameRate,1);
                // UI刷新率
                UIRefreshRate = Math.Round(1000.0 / (_lastUiUpdateTime == DateTime.MinValue ? 1000 : (DateTime.Now - _lastUiUpdateTime).TotalMilliseconds), 1);
            });
        }
        #endregion
        #endregion

        #region 命令绑定
        public ICommand SwitchModeCommand { get; set; }
        public ICommand SelectFilePathCommand { get; set; }
        public ICommand ToggleConnectionCommand { get; set; }
        public ICommand SaveConfigCommand { get; set; }
        #endregion

        // 配置服务依赖
        private readonly IConfigService _configService = new JsonConfigService();
        #endregion

        #region 数据处理——性能优化
  
        private readonly StringBuilder _dataBuffer = new StringBuilder();

        private readonly object _fileLock = new object();
        /// <summary>
        /// Time of the last UI update that passed the throttle. DateTime.MinValue means there has
        /// been none yet, which lets the next frame through at once and makes UIRefreshRate read
        /// 1.0.
        /// </summary>
        private DateTime _lastUiUpdateTime = DateTime.MinValue;
        private readonly object _uiUpdateLock = new object();
        /// <summary>
        /// Shared per-pixel buffers sized for the largest grid, 48 × 32 = 1536. Each parser
        /// overwrites only its own leading range, so entries past the current frame's pixel count
        /// keep earlier values; the CSV line and the point-cloud update read these same arrays.
        /// </summary>
        private double[] _latestDistances = new double[1536];
        private int[] _latestConfidences = new int[1536];
        #endregion

        #region 保存参数字段
        /// <summary>
        /// Holds at most 10 pending CSV lines; SaveDataToQueue waits up to 10 ms for space and
        /// otherwise drops the line. After CompleteAdding the queue cannot be reused, so
        /// StartSavingData builds a new queue and token source.
        /// </summary>
        private BlockingCollection<string> _dataSavingQueue = new BlockingCollection<string>(10);
        private CancellationTokenSource _savingCts = new CancellationTokenSource();

        private string _saveFilePath = "";
        /// <summary>
        /// Turning this on starts recording only when a path is already set. Any other change,
        /// including turning it on with no path, calls StopSavingData, which does nothing while no
        /// file is open. If the flag is on when a path is picked later, SelectFilePathCmd starts
        /// recording.
        /// </summary>
        public bool IsSaveEnabled
        {
            get => _isSaveEnabled;
            set
            {
                if (_isSaveEnabled != value)
                {
                    _isSaveEnabled = value;
                    OnPropertyChanged(nameof(IsSaveEnabled));
                    
                    if (value && !string.IsNullOrEmpty(SaveFilePath))
                    {
                        StartSavingData();
                    }
                    else
                    {
                        StopSavingData();
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// 保存路径属性
        /// </summary>
        public string SaveFilePath
        {
            get => _saveFilePath;
            set
            {
                _saveFilePath = value;
                OnPropertyChanged(nameof(SaveFilePath));
            }
        }
        /// <summary>
        /// 保存数量
        /// </summary>
        public int SavedDataCount
        {
            // Incremented on the UI thread by the saving task and reset to 0 when a new file
            // starts; the saving task also reads it to decide when to flush.
            get => _savedDataCount;
            set
            {
                _savedDataCount = value;
                OnPropertyChanged(nameof(SavedDataCount));
            }
        }

        // 串口接收缓冲
        private readonly List<byte> _receiveBuffer = new List<byte>(256); 
        private readonly object _lock = new object();

        #region 各功能函数

        #region 参数保存基础功能
        /// <summary>
        /// 选择要保存的文件
        /// </summary>
        /// <param name="parameter"></param>
        public void SelectFilePathCmd(object parameter)
        {
            // The time uses underscores instead of colons because Windows file names cannot
            // contain colons.
            string currentTime = DateTime.Now.ToString("yyyy-MM-dd HH_mm_ss_fff");
            var dialog = new System.Windows.Forms.SaveFileDialog
            {
                Filter = "CSV文件|*.csv",
                DefaultExt = ".csv",
                FileName = $"TOF_ChannelData_{currentTime}.csv"
            };
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // 先关闭正在写的旧文件和它的保存任务
                StopSavingData();
                SaveFilePath = dialog.FileName;
                AddLog($"已选择保存路径: {Path.GetFileName(SaveFilePath)}");
                
                // 如果已开启保存，立即开始保存
                if (IsSaveEnabled)
                {
                    // StopSavingData above left IsSaveEnabled as it was, so the new file starts
                    // here without toggling the flag.
                    StartSavingData();
                }
            }
        }
        /// <summary>
        /// 开始保存功能
        /// </summary>
        private void StartSavingData()
        {
            // Setting IsSaveEnabled to false here re-enters its setter, which calls
            // StopSavingData; with no writer open, that does nothing.
            if (string.IsNullOrEmpty(SaveFilePath))
            {
                AddLog("错误: 请先选择保存路径");
                IsSaveEnabled = false;
                return;
            }

            // The file is opened in overwrite mode, so choosing an existing file replaces its
            // contents. The header has a timestamp column followed by CH1 to CH1536, matching the
            // 1536 values SaveDataToQueue writes on each line.
            try
            {
                // 创建/打开文件流
                _csvWriter = new StreamWriter(SaveFilePath, false, Encoding.UTF8);
                
                // 写入CSV头部
                string header = $"timestamp,{string.Join(",", Enumerable.Range(1, 1536).Select(i => $"CH{i}"))}";
                // Flushed at once so the header reaches disk even if no frame arrives before the
                // file is closed.
                _csvWriter.WriteLine(header);
                _csvWriter.Flush();
                
                SavedDataCount = 0;
                
                // 上次停止后重建队列和取消令牌
                if (_dataSavingQueue.IsAddingCompleted)
                {
                    // A queue completed by StopSavingData rejects new items, so a fresh queue and
                    // token source are built; on the first start the pair created with the object
                    // is used.
                    _dataSavingQueue = new BlockingCollection<string>(10);
                    _savingCts = new CancellationTokenSource();
                }

                // 启动后台保存任务
                _savingTask = Task.Run(() => DataSavingWorkerAsync(_savingCts.Token));
                
                AddLog($"开始保存数据到: {Path.GetFileName(SaveFilePath)}");
            }
            catch (Exception ex)
            {
                AddLog($"创建文件失败: {ex.Message}");
                IsSaveEnabled = false;
            }
        }

        // 后台保存任务
        private async Task DataSavingWorkerAsync(CancellationToken cancellationToken)
        {
            // Blocks on the queue until a line arrives, cancellation is requested, or adding has
            // been completed and the queue is empty. Cancellation ends the loop through the
            // OperationCanceledException caught below.
            try
            {
                foreach (string data in _dataSavingQueue.GetConsumingEnumerable(cancellationToken))
                {
                    if (_csvWriter != null && !cancellationToken.IsCancellationRequested)
                    {
                        await _csvWriter.WriteLineAsync(data);
                        
                        // 每10条数据刷新一次到磁盘
                        if (SavedDataCount % 10 == 0)
                        {
                            // SavedDataCount is incremented later on the UI thread, so the value
                            // read here can lag behind the lines already written, and flushes
                            // happen about every ten lines rather than exactly on every tenth.
                            await _csvWriter.FlushAsync();
                        }
                        
                        // 更新计数（不等待界面线程：StopSavingData 在界面线程上等待本任务）
                        Application.Current.Dispatcher.BeginInvoke(() =>
                        {
                            SavedDataCount++;
                        });
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // 正常取消
            }
            catch (Exception ex)
            {
                // Invoke waits for the UI thread; setting IsSaveEnabled to false there runs
                // StopSavingData, which closes the writer.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    AddLog($"数据保存异常: {ex.Message}");
                    IsSaveEnabled = false;
                });
            }
        }
        /// <summary>
        /// 停止保存功能
        /// </summary>
        private void StopSavingData()
        {
            // Does nothing while no file is open. Adding is completed before cancelling so no
            // producer can queue more lines once shutdown starts. The wait of up to 2 s blocks the
            // calling thread, and the file is flushed and closed even if the wait times out.
            if (_csvWriter != null)
            {
                try
                {
                    // 停止队列添加
                    _dataSavingQueue.CompleteAdding();
                    
                    // 请求取消保存任务
                    _savingCts.Cancel();
                    
                    // 等待保存任务完成（最多等待2秒）
                    if (_savingTask != null && !_savingTask.Wait(2000))
                    {
                        AddLog("保存任务停止超时，强制关闭");
                    }
                    
                    // 最后刷新并关闭文件
                    _csvWriter.Flush();
                    _csvWriter.Close();
                    _csvWriter.Dispose();
                    _csvWriter = null;
                    
                    AddLog($"已保存 {SavedDataCount} 条数据到: {Path.GetFileName(SaveFilePath)}");
                }
                catch (Exception ex)
                {
                    AddLog($"关闭文件失败: {ex.Message}");
                }
            }
        }
        
        /// <summary>
        /// Set when a recording file is opened and cleared when StopSavingData closes it;
        /// StopSavingData does nothing while it is null.
        /// </summary>
        private StreamWriter _csvWriter;
        private Task _savingTask;
        private int _savedDataCount;
        private bool _isSaveEnabled;

        #endregion

        #region JSON参数保存方法
        /// <summary>
        /// 加载配置
        /// </summary>
        /// <param name="parameter"></param>
        public void LoadConfiguration(object parameter)
        {
            
            // SelectedMode is assigned first, so the page switch and the mode frames happen before
            // the numeric settings load. Any failure, in reading the file or in applying the mode,
            // is swallowed, and the remaining settings keep their current values.
            try
            {
                _currentConfig = _configService.LoadConfig(DefaultConfigPath);
                SelectedMode = _currentConfig.SelectedMode;
                Period = _currentConfig.Period;
                Iteration = _currentConfig.Iteration;
                MinDistance = _currentConfig.MinDistance;
                MaxDistance = _currentConfig.MaxDistance;
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// 保存配置
        /// </summary>
        public void SaveConfiguration()
        {
            // If _currentConfig is null because loading failed, the first assignment throws and
            // the catch leaves the file unwritten.
            try
            {
                // distMode is saved instead of SelectedMode because the getter returns the mapped
                // name ("Mode4x4"), which the SelectedMode setter does not recognise on the next
                // load; the raw string ("16X16") round-trips.
                _currentConfig.SelectedMode = distMode;
                _currentConfig.Period = Period;
                _currentConfig.Iteration = Iteration;
                _currentConfig.MinDistance = MinDistance;
                _currentConfig.MaxDistance = MaxDistance;
                
                _configService.SaveConfig(_currentConfig, DefaultConfigPath);
            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region 显示和数据处理
        /// <summary>
        /// 切换显示模式
        /// </summary>
        /// <param name="parameter"></param>
        public void SafeExecuteSwitchMode(object parameter)
        {
            // Expects the exact DisplayMode name as a string, e.g. "Mode32x32". Enum.IsDefined
            // compares case-sensitively, so "mode32x32" is ignored, and a parameter that is not a
            // string throws at the cast.
            if (parameter == null) return;
            string modeString = (string)parameter;
            if (!Enum.IsDefined(typeof(DisplayMode), modeString)) return;
            var mode = (DisplayMode)Enum.Parse(typeof(DisplayMode), modeString);
            displayMode = mode;          
            ChangeDisplayMode(mode);
        }
        /// <summary>
        /// Only PointCloud has an effect: it creates the shared point-cloud view model on first use
        /// and shows it. Unlike ChangeDisplayMode, it does not pause processing, clear buffers or
        /// reset the throttle.
        /// </summary>
        private void ChangeDistanceMode(DistMode mode)
        {
            if (mode == DistMode.PointCloud)
            {
                if (_helixPointCloudViewModel == null)
                {
                    _helixPointCloudViewModel = new HelixPointCloudViewModel();
                }
                CurrentPage = _helixPointCloudViewModel;
            }
        }

        /// <summary>
        /// displayMode decides which parser handles each data frame, and ChangeDisplayMode is its
        /// usual writer. distanceMode records the tab kind last chosen by HandleTabSelection.
        /// </summary>
        public DistMode distanceMode;
        public DisplayMode displayMode;
        public DisplayMode olddisplayMode;

        /// <summary>
        /// Pauses frame handling while the page is swapped so no frame is pushed into a half-built
        /// page, and resumes only if this call did the pausing. The old page is disposed if it
        /// implements IDisposable; otherwise a public ResetState method is looked up by reflection
        /// and invoked.
        /// </summary>
        private void ChangeDisplayMode(DisplayMode mode)
        {
            bool wasPaused = _dataProcessingPaused;
            if (!wasPaused) PauseDataProcessing();
            try
            {
                displayMode = mode;

                // 保存2D模式以便3D模式切回
                if (mode == DisplayMode.Mode3x3 || mode == DisplayMode.Mode4x4 || 
                    mode == DisplayMode.Mode32x32 || mode == DisplayMode.Mode48x32 ||
                   mode == DisplayMode.Mode3x3_Signal || mode == DisplayMode.Mode4x4_Signal || 
                    mode == DisplayMode.Mode32x32_Signal || mode == DisplayMode.Mode48x32_Signal)
                {
                    // Remembers the latest 2D mode; switching to HelixPointCloud leaves it
                    // unchanged.
                    _last2DMode = mode;
                }
                
                // 清理当前页面
                if (CurrentPage is IDisposable disposable)
                {
                    disposable.Dispose();
                }
                else if (CurrentPage?.GetType().GetMethod("ResetState") is MethodInfo resetMethod)
                {
                    resetMethod.Invoke(CurrentPage, null);
                }

                // 创建新页面
                switch (mode)
                {
                    case DisplayMode.Mode3x3:
                        // Each 2D page gets a new collection holding the first N of the shared
                        // SensorChannel objects, so values written through Allchannels land on the
                        // same objects the page holds. N is 64 for 8x8, 256 for 16x16, 1024 for
                        // 32x32 and 1536 for 48x32.
                        CurrentPage = new Mode3x3ViewModel(new ObservableCollection<SensorChannel>(Allchannels.Take(64)), false);
                        break;
                    case DisplayMode.Mode3x3_Signal:
                        CurrentPage = new Mode3x3ViewModel(new ObservableCollection<SensorChannel>(Allchannels.Take(64)), true);
                        break;
                    case DisplayMode.Mode4x4:
                        CurrentPage = new Mode4x4ViewModel(new ObservableCollection<SensorChannel>(Allchannels.Take(256)), false);
                        break;
                    case DisplayMode.Mode4x4_Signal:
                        CurrentPage = new Mode4x4ViewModel(new ObservableCollection<SensorChannel>(Allchannels.Take(256)), true);
                        break;
                    case DisplayMode.Mode32x32:
                        CurrentPage = new Mode32x32ViewModel(new ObservableCollection<SensorChannel>(Allchannels.Take(1024)), false);
                        break;
                    case DisplayMode.Mode32x32_Signal:
                        CurrentPage = new Mode32x32ViewModel(new ObservableCollection<SensorChannel>(Allchannels.Take(1024)), true);
                        break;
                    case DisplayMode.Mode48x32:
                        CurrentPage = new Mode48x32ViewModel(new ObservableCollection<SensorChannel>(Allchannels.Take(1536)), false);
                        break;
                    case DisplayMode.Mode48x32_Signal:
                        CurrentPage = new Mode48x32ViewModel(new ObservableCollection<SensorChannel>(Allchannels.Take(1536)), true);
                        break;
                    case DisplayMode.HelixPointCloud:
                        // The point-cloud page is reused across switches; on later entries only
                        // its buffers are cleared.
                        if (_helixPointCloudViewModel == null)
                        {
                            _helixPointCloudViewModel = new HelixPointCloudViewModel();
                        }
                        else
                        {
                            _helixPointCloudViewModel.ClearBuffers();
                        }
                        CurrentPage = _helixPointCloudViewModel;
                        break;
                }
                
                // 重置UI更新状态
                _lastUiUpdateTime = DateTime.MinValue;
                // With _lastUiUpdateTime reset above, clearing these counters lets the first frame
                // for the new page pass the throttle at once instead of waiting out the old
                // interval.
                _skippedFrames = 0;
                _hasNewData = false;
                _uiUpdatePending = false;
            }
            finally
            {
                if (!wasPaused) ResumeDataProcessing();
            }
        }
        // 图例
        public readonly ObservableCollection<string> _logMessages = new ObservableCollection<string>();
        public ObservableCollection<string> LogMessages => _logMessages;

        // Items 属性（MyTabControl 需要）
        public Object Items { get; set; }

        /// <summary>
        /// The newest message goes on top. The oldest is removed only when the count is already
        /// above 100, so the list can hold up to 101 entries.
        /// </summary>
        private void AddLog(string message)
        {
            if (LogMessages.Count > 100) LogMessages.RemoveAt(LogMessages.Count - 1);
            LogMessages.Insert(0, message);
        }

        /// <summary>
        /// Stores and notifies on every call, even when the value is unchanged; CallerMemberName
        /// supplies the calling property's name.
        /// </summary>
        private void SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            OnPropertyChanged(propertyName);
        }
        #endregion
        #endregion
        #region 资源清理方法
        /// <summary>
        /// 实现IDisposable接口正确释放资源
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        private bool _disposed = false;

        /// <summary>
        /// Runs the cleanup at most once. A finalizer call (disposing false) only sets the flag and
        /// leaves managed objects alone.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                DisposeManagedResources();
            }
            _disposed = true;
        }
        /// <summary>
        /// Stops the timer first so no more rate updates are queued, then closes any recording and
        /// detaches from the serial manager before disposing it, then clears collections and
        /// buffers. A single catch covers every step, so an exception in one step skips all the
        /// later ones.
        /// </summary>
        private void DisposeManagedResources()
        {
            try
            {
                // 清除计时器
                if (_frameRateTimer != null)
                {
                    _frameRateTimer.Stop();
                    _frameRateTimer.Dispose();
                }

                // 清除保存功能
                StopSavingData();

                // 清除串口管理器
                if (_serialManager != null)
                {
                    _serialManager.RawDataReceived -= OnRawDataReceived;
                    _serialManager.PropertyChanged -= SerialManager_PropertyChanged;
                    _serialManager.Dispose();
                }

                // 清理数据集合
                Allchannels?.Clear();
                
                // 清理图例
                LogMessages?.Clear();
                
                // 清理缓冲
                _receiveBuffer?.Clear();
                _commandQueue?.Clear();
                
                // 清理帧率队列
                _frameTimestamps?.Clear();
                
                // 清理数据数组
                if (_latestDistances != null)
                {
                    Array.Clear(_latestDistances, 0, _latestDistances.Length);
                }
                
                if (_latestConfidences != null)
                {
                    Array.Clear(_latestConfidences, 0, _latestConfidences.Length);
                }

                // 清理保存相关资源
                _dataSavingQueue?.Dispose();
                _savingCts?.Dispose();
            }
            catch (Exception)
            {
                // 记录异常但不中断dispose过程
            }
        }

        ~MainViewModel()
        {
            Dispose(false);
        }
        #endregion

        // 帧率相关字段
        private DateTime _lastFrameTime = DateTime.MinValue;
        private int _frameCount;
        private double _currentFrameRate;
        /// <summary>
        /// Created in the constructor; its Elapsed handler reaches the UI through the dispatcher.
        /// </summary>
        private readonly System.Timers.Timer _frameRateTimer;
        /// <summary>
        /// Size of the timestamp window in CalculateFrameRate. UpdateUIWithThrottling also uses it
        /// as the point-cloud update rate: 30 per second, about 33 ms apart.
        /// </summary>
        private const int FRAME_RATE_SAMPLE_COUNT = 30;
        private double _sensorFrameRate; // 传感器回波帧率
        private double _uiRefreshRate;   // UI刷新率
        private int _displayFrameCount;
        private readonly object _frameRateLock = new object(); // 锁对象，保证线程安全
        private readonly Stopwatch _frameStopwatch = Stopwatch.StartNew();
        private readonly Queue<DateTime> _frameTimestamps = new Queue<DateTime>(); // 存储帧时间戳

        private readonly object _dataProcessingLock = new object();
        /// <summary>
        /// Volatile and also written under _dataProcessingLock. It is read on the serial event
        /// thread, pool threads and the UI thread to drop frames while a page switch is in
        /// progress.
        /// </summary>
        private volatile bool _dataProcessingPaused = false;

        
        #region 串口通讯参数部分
        /// <summary>
        /// Created in the constructor; its RawDataReceived event feeds OnRawDataReceived.
        /// </summary>
        private readonly SerialPortManager _serialManager;
        /// <summary>
        /// Commands waiting for replies, head first. HandleCommandResponse dequeues the head when a
        /// reply with the same second byte arrives, then sends the next.
        /// </summary>
        private Queue<TofSensorCommands> _commandQueue;
        private CommunicationState _currentState = CommunicationState.Disconnected;
        /// <summary>
        /// First byte of every frame in both directions; ProcessReceivedData resynchronises on it.
        /// </summary>
        private const byte FrameHeader = 0x28;
        private const int DistanceDataLength = 188;
        #endregion

        #region 异步数据帧处理参数
        private int _skippedFrames = 0;
        /// <summary>
        /// After five frames have been skipped by the throttle, the next one is processed whatever
        /// the timing.
        /// </summary>
        private const int MAX_SKIPPED_FRAMES = 5;
        #endregion
        #region 切换显示UI性能限制
        /// <summary>
        /// UI更新限流参数（动态调整）
        /// </summary>
        private const int TARGET_UI_FPS = 15;
        
        /// <summary>
        /// UI更新标志 - 避免频繁Dispatcher调用
        /// </summary>
        private volatile bool _uiUpdatePending = false;

        /// <summary>
        /// 是否有新数据等待更新
        /// </summary>
        private bool _hasNewData = false;
        #endregion
        #region 状态机逻辑 

        /// <summary>
        /// 状态机
        /// </summary>
        private enum CommunicationState
        {
            Disconnected,   // 断开
            Initializing,   // 初始化中 - 正在执行首次配置
            Working,        // 工作中 - 正常接收数据
            Idle            // 空闲 - 已配置但未启动工作
        }
        /// <summary>
        /// 串口接受总数据
        /// </summary>
        /// <param name="data"></param>
        private void OnRawDataReceived(byte[] data)
        {
            // Runs on whatever thread the manager raises the event on. Bytes arriving while
            // processing is paused are discarded rather than buffered, so a frame cut by a page
            // switch is lost and parsing picks up at the next header. The lock keeps appends and
            // parsing from overlapping if events arrive on different threads.
            if (IsDataProcessingPaused()) return;
            
            lock (_receiveBuffer)
            {
                _receiveBuffer.AddRange(data);
                ProcessReceivedData();
            }
        }
        /// <summary>
        /// 切换显示模式暂停数据接受
        /// </summary>
        private void PauseDataProcessing()
        {
            // There is no nesting counter: callers use the wasPaused pattern, and any Resume
            // clears the pause.
            lock(_dataProcessingLock)
            {
                _dataProcessingPaused = true;
            }
        }
        /// <summary>
        /// 切换显示数据恢复
        /// </summary>
        private void ResumeDataProcessing()
        {
            lock(_dataProcessingLock)
            {
                _dataProcessingPaused = false;
            }
        }
        /// <summary>
        /// 检查状态
        /// </summary>
        /// <returns></returns>
        private bool IsDataProcessingPaused()
        {
            lock(_dataProcessingLock)
            {
                return _dataProcessingPaused;
            }
        }
        /// <summary>
        /// 处理接受数据，都是0x28开头
        /// </summary>
        private void ProcessReceivedData()
        {
            // Loops until the buffer holds no complete frame. Bytes before a header are dropped
            // only together with a complete frame; while that frame is incomplete they stay and
            // the loop waits for more data.
            if (IsDataProcessingPaused()) return;
            while (true)
            {
                // 1. 寻找帧头位置（0x28）
                int headerIndex = _receiveBuffer.FindIndex(b => b == FrameHeader);
                if (headerIndex < 0) break;

                // 2. 必须有足够长度判断指令类型（至少3字节）
                if (_receiveBuffer.Count < headerIndex + 3) break;

                // 3. 根据指令类型确定期望帧长
                byte cmdType = _receiveBuffer[headerIndex + 1];
                byte dataType = _receiveBuffer[headerIndex + 2];
                int expectedFrameLength;

                // Data frames (second byte 0x21) are 9 header bytes, 3 bytes per pixel and 1
                // trailing byte: 8x8 gives 64 × 3 + 10 = 202, 16x16 gives 778, 32x32 gives 3082
                // and 48x32 gives 4618. Data types 0x00 and 0x01 both mean 8x8, and any other type
                // from 0x04 up is sized as 10 × 256 + 10 = 2570.
                if (cmdType == 0x21)
                {
                    if( dataType < 0x02)
                    {
                        expectedFrameLength = 64 * 3 + 9 + 1; // 8x8分辨率 9个字节帧头信息  + 1个校验位
                    }else if(dataType == 0x02)
                    {
                        expectedFrameLength = 16 * 16 * 3 + 9 + 1; // 16x16分辨率
                    }
                    else if(dataType == 0x03)
                    {
                        expectedFrameLength = 32 * 32 * 3 + 9 + 1; // 32x32分辨率
                    }
                    else if(dataType == 0x05)
                    {
                        expectedFrameLength = 48 * 32 * 3 + 9 + 1; // 48x32分辨率
                    }
                    else
                    {
                        expectedFrameLength = 10 * 256 + 9 + 1; // 10Block分辨率
                    }
                }
                else if (cmdType == 0x2F)
                {
                    // Serial-number replies are 8 bytes and all other command replies 6, so a
                    // reply's length is known from its second byte alone.
                    expectedFrameLength = 8; // 串口序列号应答
                }
                else
                {
                    expectedFrameLength = 6; // 普通命令应答（固定6字节）
                }

                // 4. 检查是否收到完整帧
                if (_receiveBuffer.Count - headerIndex < expectedFrameLength) break;

                // 5. 提取完整数据帧
                byte[] frameData = _receiveBuffer
                    .Skip(headerIndex)
                    .Take(expectedFrameLength)
                    .ToArray();

                // 6. 从缓冲区移除已处理数据和帧头之前的无效字节
                _receiveBuffer.RemoveRange(0, headerIndex + expectedFrameLength);
                // The pause is checked again after the frame is cut out, so a frame that completes
                // during a page switch is discarded rather than queued.
                if (IsDataProcessingPaused()) return;
                // 7. 处理完整帧
                    Task.Run(() =>
                    {
                        // Each frame moves to a pool thread and then to the UI thread at
                        // Background priority, so parsing and page updates run on the UI thread
                        // below input and rendering work. The pause is tested again at each step.
                        if (!IsDataProcessingPaused())
                        {
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                ProcessFrame(frameData);
                            }), DispatcherPriority.Background);
                        }
                    });
            }
        }
        /// <summary>
        /// 更新数据
        /// </summary>
        /// <param name="frame"></param>
        private void ProcessFrame(byte[] frame)
        {
            // Runs on the UI thread. Data frames update the rate window before parsing, and every
            // other frame is treated as a command reply. ParseDistanceDataAsync contains no await,
            // so it runs to completion inside this call, but any exception it throws is stored in
            // its returned task and never reaches this catch.
            try
            {
                if (frame.Length < 2) return;

                // 区分数据帧与指令反馈帧
                if (frame[1] == 0x21)
                {
                    CalculateFrameRate();
                    ParseDistanceDataAsync(frame);
                }
                else
                {
                    HandleCommandResponse(frame);
                }
            }
            catch (Exception ex)
            {
                AddLog($"数据处理异常: {ex.Message}");
            }
        }

        /// <summary>
        /// Acts only when the current page is the 8x8 page. It copies the first 256 buffer entries
        /// into the shared channels (the 8x8 parser fills only the first 64), passes the whole
        /// arrays to the page and counts one displayed frame.
        /// </summary>
        private void Update3x3ViewModel(double[] distances, int[] confidences)
        {
            if (CurrentPage is Mode3x3ViewModel viewModel)
            {
                // 只更新需要更新的通道
                for (int i = 0; i < 256; i++)
                {
                    if (i < Allchannels.Count)
                    {
                        Allchannels[i].Distance = distances[i];
                        Allchannels[i].Confidence = confidences[i];
                    }
                }
                
                viewModel.UpdateDepthMap(distances, confidences);
                DisplayFrameCount++;
            }
        }

        /// <summary>
        /// Same pattern for the 16x16 page: 256 values are copied into the shared channels and the
        /// arrays go to the page. The Count check keeps the loop inside Allchannels if it ever
        /// holds fewer channels.
        /// </summary>
        private void Update4x4ViewModel(double[] distances, int[] confidences)
        {
            if (CurrentPage is Mode4x4ViewModel viewModel)
            {
                // 只更新需要的通道
                for (int i = 0; i < 256; i++)
                {
                    if (i < Allchannels.Count)
                    {
                        Allchannels[i].Distance = distances[i];
                        Allchannels[i].Confidence = confidences[i];
                    }
                }
                
                viewModel.UpdateDepthMap(distances, confidences);
                DisplayFrameCount++;
            }
        }

        /// <summary>
        /// Copies all 1536 values, one per channel, then updates the 48x32 page.
        /// </summary>
        private void Update48x32ViewModel(double[] distances, int[] confidences)
        {
            if (CurrentPage is Mode48x32ViewModel viewModel)
            {
                // 只更新需要的通道
                for (int i = 0; i < 1536; i++)
                {
                    if (i < Allchannels.Count)
                    {
                        Allchannels[i].Distance = distances[i];
                        Allchannels[i].Confidence = confidences[i];
                    }
                }
                
                viewModel.UpdateDepthMap(distances, confidences);
                DisplayFrameCount++;
            }
        }

        /// <summary>
        /// Copies the 1024 values the 32x32 parser fills, then updates the 32x32 page.
        /// </summary>
        private void Update32x32ViewModel(double[] distances, int[] confidences)
        {
            if (CurrentPage is Mode32x32ViewModel viewModel)
            {
                // 只更新需要的通道
                for (int i = 0; i < 1024; i++)
                {
                    if (i < Allchannels.Count)
                    {
                        Allchannels[i].Distance = distances[i];
                        Allchannels[i].Confidence = confidences[i];
                    }
                }
                
                viewModel.UpdateDepthMap(distances, confidences);
                DisplayFrameCount++;
            }
        }
        #endregion
        #region 异步数据帧解析优化
        /// <summary>
        /// Checks the pause, validates the frame against its own length field and takes the pixel
        /// count from the data-type byte. It then parses for 3D or 2D, queues a CSV line if
        /// recording, and finally runs the UI throttle.
        /// </summary>
        private async Task ParseDistanceDataAsync(byte[] frame)
        {
            // 立即检查是否暂停
            if (IsDataProcessingPaused()) return;

            // 数据校验
            int dataLengthIndex = 7;
            // Bytes 7–8 hold the total frame length in the machine's byte order, which is
            // little-endian on Windows PCs; a 202-byte 8x8 frame must carry 202 there. Any
            // mismatch drops the frame without a log entry.
            int dataLength = BitConverter.ToUInt16(frame, dataLengthIndex);
            if (frame.Length != dataLength) return;

            // 根据响应模式确定像素数量
            int ResultMode = frame[2];
            int pointCount = 0;
            // pointCount steers only the point-cloud path; the 2D path takes its pixel count from
            // displayMode. Types 0x03 and 0x04 both mean 1024 points, and every unlisted type
            // means 1536.
            switch (ResultMode)
            {
                case 0x00: 
                case 0x01: 
                    pointCount = 64; 
                    break;
                case 0x2: 
                    pointCount = 256; 
                    break;
                case 0x3: 
                case 0x4: 
                    pointCount = 32 * 32; 
                    break;
                case 0x5: 
                default: 
                    pointCount = 1536; 
                    break;
            }

            // 根据当前模式选择解析方式
            if (displayMode == DisplayMode.HelixPointCloud && _helixPointCloudViewModel != null)
            {
                // The point-cloud branch needs the singleton to exist. Before it is created,
                // frames fall through to the 2D path even in HelixPointCloud mode, where no 2D
                // parser matches.
                ParseForPointCloudMode(frame, pointCount);
            }
            else
            {
                ParseFor2DMode(frame, pointCount);
            }

            // 处理保存到Queue
            if (IsSaveEnabled && !_dataSavingQueue.IsAddingCompleted)
            {
                // While recording, a CSV line is queued for every data frame, independent of the
                // UI throttle.
                SaveDataToQueue();
            }
            UpdateUIWithThrottling();
        }

        /// <summary>
        /// Decodes pointCount pixels of 3 bytes each, starting at byte 9: pixel i has its distance
        /// in bytes 9+3i and 10+3i and its confidence in 11+3i, so pixel 2 uses bytes 15–17. It
        /// then hands the shared buffers to the point-cloud view model along with the mapped mode
        /// name from SelectedMode. A frame too short for pointCount throws in the loop and is
        /// ignored after the earlier pixels have been written.
        /// </summary>
        private void ParseForPointCloudMode(byte[] frame, int pointCount)
        {
            try
            {
                // 临时数组存储数据
                for (int i = 0; i < pointCount; i++)
                {
                    int offset = 9 + i * 3;
                    _latestDistances[i] = BitConverter.ToUInt16(frame, offset);
                    _latestConfidences[i] = frame[offset + 2];
                }

                // 直接更新3D视图（不依赖Allchannels）
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // 更新3D视图- 传递正确的尺寸参数
                    _helixPointCloudViewModel?.UpdatePointCloudAsync(
                        _latestDistances, 
                        _latestConfidences, 
                        SelectedMode,
                        pointCount // 传递每帧实际点数
                    );
                }, DispatcherPriority.Background);
            }
            catch (Exception)
            {
                // 忽略解析错误
            }
        }

        /// <summary>
        /// The parser is chosen by displayMode, not by the frame's data-type byte, so a frame whose
        /// size doesn't match the page is read with the page's pixel count. A frame that is too
        /// short throws partway through, and the catch drops it; HelixPointCloud matches no branch
        /// here.
        /// </summary>
        private void ParseFor2DMode(byte[] frame, int pointCount)
        {
            try
            {
                // 根据当前模式选择解析方式
                if (displayMode == DisplayMode.Mode3x3 || displayMode == DisplayMode.Mode3x3_Signal)
                {
                    ParseFor8x8Mode(frame);
                }
                else if (displayMode == DisplayMode.Mode4x4 || displayMode == DisplayMode.Mode4x4_Signal)
                {
                    ParseFor16x16Mode(frame);
                }
                else if (displayMode == DisplayMode.Mode32x32 || displayMode == DisplayMode.Mode32x32_Signal)
                {
                    ParseFor32x32Mode(frame);
                }
                else if (displayMode == DisplayMode.Mode48x32 || displayMode == DisplayMode.Mode48x32_Signal )
                {
                    ParseFor48x32Mode(frame);
                }
            }
            catch (Exception)
            {
                // 忽略解析错误
            }
        }

        /// <summary>
        /// The buffers are always refreshed, but the page is fed only in Mode3x3, or in
        /// Mode3x3_Signal while the format is "useSignal"; a signal page with the "normal" format
        /// keeps its last image.
        /// </summary>
        private void ParseFor8x8Mode(byte[] frame)
        {
            for (int i = 0; i < 64; i++)
            {
                int offset = 9 + i * 3;
                _latestDistances[i] = BitConverter.ToUInt16(frame, offset);
                _latestConfidences[i] = frame[offset + 2];
            }
            if (displayMode == DisplayMode.Mode3x3_Signal && SelectedFormatMode == "useSignal")
            {
                Update3x3ViewModel(_latestDistances, _latestConfidences);
            }

            else if (displayMode == DisplayMode.Mode3x3)
            {
                Update3x3ViewModel(_latestDistances, _latestConfidences);
            }
        }

        /// <summary>
        /// Same decoding and gating as the 8x8 parser, for 256 pixels. The last confidence is byte
        /// 9 + 255 × 3 + 2 = 776, just before the final byte of a 778-byte frame.
        /// </summary>
        private void ParseFor16x16Mode(byte[] frame)
        {
            for (int i = 0; i < 256; i++)
            {
                int offset = 9 + i * 3;
                _latestDistances[i] = BitConverter.ToUInt16(frame, offset);
                _latestConfidences[i] = frame[offset + 2];
            }
            if (displayMode == DisplayMode.Mode4x4_Signal && SelectedFormatMode == "useSignal")
            {
                Update4x4ViewModel(_latestDistances, _latestConfidences);
            }

            else if (displayMode == DisplayMode.Mode4x4)
            {
                Update4x4ViewModel(_latestDistances, _latestConfidences);
            }
        }

        /// <summary>
        /// 1024 pixels, reaching byte 9 + 1023 × 3 + 2 = 3080 of a 3082-byte frame; gated like the
        /// other 2D parsers.
        /// </summary>
        private void ParseFor32x32Mode(byte[] frame)
        {
            for (int i = 0; i < 1024; i++)
            {
                int offset = 9 + i * 3;
                _latestDistances[i] = BitConverter.ToUInt16(frame, offset);
                _latestConfidences[i] = frame[offset + 2];
            }
            
            if (displayMode == DisplayMode.Mode32x32_Signal && SelectedFormatMode == "useSignal")
            {
                Update32x32ViewModel(_latestDistances, _latestConfidences);
            }

            else if (displayMode == DisplayMode.Mode32x32)
            {
                Update32x32ViewModel(_latestDistances, _latestConfidences);
            }
        }

        /// <summary>
        /// 1536 pixels fill the whole buffer; the last confidence is byte 9 + 1535 × 3 + 2 = 4616
        /// of a 4618-byte frame.
        /// </summary>
        private void ParseFor48x32Mode(byte[] frame)
        {
            for (int i = 0; i < 1536; i++)
            {
                int offset = 9 + i * 3;
                _latestDistances[i] = BitConverter.ToUInt16(frame, offset);
                _latestConfidences[i] = frame[offset + 2];
            }
             if (displayMode == DisplayMode.Mode48x32_Signal && SelectedFormatMode == "useSignal")
            {
                Update48x32ViewModel(_latestDistances, _latestConfidences);
            }

            else if (displayMode == DisplayMode.Mode48x32)
            {
                Update48x32ViewModel(_latestDistances, _latestConfidences);
            }
        }
        
        #endregion
        /// <summary>
        /// 保存数据到文件
        /// </summary>
        private void SaveDataToQueue()
        {
            // Each line is a timestamp followed by all 1536 distances formatted with F0, matching
            // the header's column count at any resolution; columns past the current frame hold
            // older buffer values, and confidences are not saved. TryAdd waits up to 10 ms for
            // room and drops the line if the queue stays full. A cancelled token makes it throw,
            // which is logged.
            try
            {
                // 创建CSV行
                var sb = new StringBuilder(
                    DateTime.Now.ToString("yyyy-MM-dd_HH:mm:ss.ffff"));

                for (int i = 0; i < 1536; i++)
                {
                    sb.Append(',');
                    sb.Append(_latestDistances[i].ToString("F0"));
                }                

                // 添加到保存队列
                _dataSavingQueue.TryAdd(sb.ToString(), 10, _savingCts.Token);
            }
            catch (Exception ex)
            {
                AddLog($"数据排队失败: {ex.Message}");
            }
        }
        /// <summary>
        /// 刷新帧率
        /// </summary>
        private void UpdateUIWithThrottling()
        {
            // A frame that arrives before the interval has passed counts as skipped and sets
            // _hasNewData; once MAX_SKIPPED_FRAMES is exceeded, the next frame passes anyway.
            // Example at 15 fps with frames every 10 ms after an update at 0 ms: those at 10–50 ms
            // are skipped, and the one at 60 ms is forced through before the 66.7 ms interval
            // ends.
            DateTime now = DateTime.Now;

            // 动态计算帧率间隔
            double baseInterval = (displayMode == DisplayMode.HelixPointCloud) 
                ? FRAME_RATE_SAMPLE_COUNT
                : TARGET_UI_FPS;

            // baseInterval is an updates-per-second figure, 15 for 2D pages and 30 for the point
            // cloud, so the minimum gap is 1000 / 15 ≈ 66.7 ms or 1000 / 30 ≈ 33.3 ms.
            if ((now - _lastUiUpdateTime).TotalMilliseconds < (1000.0 / baseInterval))
            {
                _skippedFrames++;
                if (_skippedFrames <= MAX_SKIPPED_FRAMES)
                {
                    _hasNewData = true;
                    return;
                }
                // 超过最大跳帧数时强制更新
            }

            _lastUiUpdateTime = now;
            _skippedFrames = 0;

            // UpdateUIFromBuffer acts only when _hasNewData is set, which happens only on skipped
            // frames. A frame that passes straight through leaves the channels as the 2D page
            // update already set them.
            UpdateUIFromBuffer();
        }

        /// <summary>
        /// 从数据缓冲更新到绑定到界面
        /// </summary>
        private void UpdateUIFromBuffer()
        {
            // Copies the buffered values into as many channels as GetAllchannelsCount gives for
            // the current mode, under _uiUpdateLock, then clears _hasNewData and counts a
            // displayed frame.
            if (!_hasNewData) return;

            lock (_uiUpdateLock)
            {
                try
                {
                    // 只更新当前页面
                    int channelCount = GetAllchannelsCount();
                    for (int i = 0; i < channelCount; i++)
                    {
                        Allchannels[i].Distance = _latestDistances[i];
                        Allchannels[i].Confidence = _latestConfidences[i];
                    }

                    _hasNewData = false;
                    DisplayFrameCount++; 

                }
                catch (Exception)
                {
                    // 忽略UI更新异常
                }
            }
        }

        /// <summary>清理2D模式状态（3D模式已无释放需求）</summary>
        private void Cleanup2DMode()
        {
            // Zeroes every shared channel and both buffers, resets the current page if it is one
            // of the four 2D page types, and resets the throttle state. An exception stops the
            // reset partway without being reported.
            try
            {
                // 重置距离值
                foreach (var channel in Allchannels)
                {
                    channel.Distance = 0;
                    channel.Confidence = 0;
                }

                // 重置2D ViewModel状态
                if (CurrentPage is Mode3x3ViewModel vm3x3)
                {
                    vm3x3.ResetState();
                }
                else if (CurrentPage is Mode4x4ViewModel vm4x4)
                {
                    vm4x4.ResetState();
                }
                else if (CurrentPage is Mode32x32ViewModel vm32)
                {
                    vm32.ResetState();
                }
                else if (CurrentPage is Mode48x32ViewModel vm48)
                {
                    vm48.ResetState();
                }

                // 清理数据数组
                Array.Clear(_latestDistances, 0, _latestDistances.Length);
                Array.Clear(_latestConfidences, 0, _latestConfidences.Length);

                // 重置UI更新状态
                _lastUiUpdateTime = DateTime.MinValue;
                _skippedFrames = 0;
                _hasNewData = false;
            }
            catch (Exception)
            {
                // 忽略清理异常
            }
        }


        #region 过滤点云重叠的数据
        /// <summary>点云Z轴修正因子计算（简化版，避免循环依赖）</summary>
        private double ZCorrectionFactorSimple(int pixel_x, int pixel_y, int fp_mode)
        {
            // Returns a factor of at least 1 that grows as the shifted pixel position moves away
            // from the grid centre; horizontal offsets are divided by FoVx, three quarters of the
            // column count, and vertical ones by FoVy, the row count. For 8x8 pixel (0,0): alpha_x
            // = (0 − 3.5 − 0.5) / 6 ≈ −0.667, alpha_y = −4 / 8 = −0.5, factor = √(1 + 0.444 +
            // 0.25) ≈ 1.30. fp_mode 0–1 mean 8x8, 2 means 16x16, 3–4 mean 32x32 and anything else
            // 48x32.
            int pixel_num_x, pixel_num_y;
            
            // 根据模式确定分辨率
            if (fp_mode == 0 || fp_mode == 1) // 8x8
            {
                pixel_num_x = 8;
                pixel_num_y = 8;
            }
            else if (fp_mode == 2) // 16x16
            {
                pixel_num_x = 16;
                pixel_num_y = 16;
            }
            else if (fp_mode == 3 || fp_mode == 4) // 32x32 或 long range
            {
                pixel_num_x = 32;
                pixel_num_y = 32;
            }
            else // 48x32
            {
                pixel_num_x = 48;
                pixel_num_y = 32;
            }
            
            double FoVx = pixel_num_x * 3.0 / 4.0;
            double FoVy = pixel_num_y * 1.0;  
            
            double alpha_x = (pixel_x - (pixel_num_x - 1) / 2.0 - 0.5) / FoVx ;
            double alpha_y = (pixel_y - (pixel_num_y - 1) / 2.0 - 0.5) / FoVy ;
  
            return Math.Sqrt(1 + alpha_x * alpha_x + alpha_y * alpha_y);
        }
        /// <summary>点云坐标映射</summary>
        private (int pixelX, int pixelY) GetPixelCoordinates(int pixelIndex, DisplayMode mode)
        {
            
            // Splits a row-major index, with the column count as the row width: in Mode48x32,
            // index 100 gives (100 % 48, 100 / 48) = (4, 2). Signal modes and HelixPointCloud fall
            // to the 8-wide default.
            int resolution = 0;
            switch(mode)
            {
                case DisplayMode.Mode3x3:
                    resolution = 8;
                    break;
                case DisplayMode.Mode4x4:
                    resolution = 16;
                    break;
                case DisplayMode.Mode32x32:
                    resolution = 32;
                    break;
                case DisplayMode.Mode48x32:
                    resolution = 48;
                    break;
                default:
                    resolution = 8; // 默认8x8
                    break;
            }
            int pixelX = pixelIndex % resolution;
            int pixelY = pixelIndex / resolution;
            
            return (pixelX, pixelY);
        }
        
        /// <summary>三维点云的fp_mode通过DisplayMode转换</summary>
        private int GetFPMode(DisplayMode mode)
        {
            // The codes fall in ZCorrectionFactorSimple's fp_mode ranges. Signal modes and
            // HelixPointCloud map to 0, the 8x8 code.
            switch (mode)
            {
                case DisplayMode.Mode3x3: return 0;    // 8x8
                case DisplayMode.Mode4x4: return 2;   // 16x16  
                case DisplayMode.Mode32x32: return 3; // 32x32
                case DisplayMode.Mode48x32: return 5; // 48x32
                default: return 0;
            }
        }

        private void ApplyPointCloudCorrection(double[] distances, int[] confidences, DisplayMode mode)
        {
            // Rewrites distances in place: each raw value is scaled by 0.25 and then by its
            // pixel's factor, e.g. a raw 4000 at 8x8 pixel (0,0) becomes 1000 × 1.30 ≈ 1302.
            if (distances == null || distances.Length == 0) return;
            
            int fpMode = GetFPMode(mode);
            int pointCount = distances.Length;
            
            for (int i = 0; i < pointCount; i++)
            {
                // 获取像素坐标
                var (pixelX, pixelY) = GetPixelCoordinates(i, mode);
                
                // 计算Z轴修正因子
                double correctionFactor = ZCorrectionFactorSimple(pixelX, pixelY, fpMode);
                
                // 乘以0.25系数和修正因子
                double distanceMM = distances[i] * 0.25;
                distances[i] = distanceMM * correctionFactor;
            }
        }

        #endregion
        #region 获取主界面通道数据

        private int GetAllchannelsCount()
        {
            // Only the four distance modes return their full pixel count. Signal modes and
            // HelixPointCloud return 64, so UpdateUIFromBuffer copies only the first 64 values in
            // those modes.
            switch (displayMode )
            {
                case DisplayMode.Mode3x3:
                    return 64;
                case DisplayMode.Mode4x4:
                    return 256;
                case DisplayMode.Mode32x32:
                    return 1024;
                case DisplayMode.Mode48x32:
                    return 1536;
                default:
                    return 64;
            }
        }
        #endregion
        /// <summary>
        /// 待发送队列
        /// </summary>
        /// <param name="frame"></param>
        private void HandleCommandResponse(byte[] frame)
        {
            // A reply is matched only against the head command, by its second byte; a reply that
            // doesn't match is ignored and the head stays queued. A 0x2F reply's bytes 3–6 become
            // the serial number as hyphenated hex, e.g. 01 02 0A FF → "#01-02-0A-FF". The
            // completion message is logged when the last command is sent, before its own reply
            // arrives.
            if (_commandQueue.Count == 0) return;

            TofSensorCommands currentCmd = _commandQueue.Peek();
            
            // 检查功能码匹配
            if (frame[1] == currentCmd.Frame[1])
            {
                if(frame[1] == 0x2F)
                {
                    byte[] serialBytes = new byte[4];
                    for ( int i=0;i<4;i++)
                    {
                        serialBytes[i] = frame[3+i];
                    }
                    SerialNumber = "#"+ BitConverter.ToString(serialBytes);
                }

                TofSensorCommands receivedCmd = _commandQueue.Dequeue();
                AddLog($"{receivedCmd.Description} 成功");
                // 检查是否需要发送下一个指令
                if (_commandQueue.Count > 0)
                {
                    SendConfigCommand(_commandQueue.Peek());
                    //最后一个反馈
                    if(_commandQueue.Count == 1)
                    {
                        AddLog("传感器初始化完成");
                    }
                }
            }
        }
        /// <summary>
        /// 串口打开时发送指令
        /// </summary>
        private void SendInitializeCommand()
        {
            // Sends only the head of _commandQueue; the rest go out one at a time from
            // HandleCommandResponse as each reply arrives.
            if (_commandQueue.Count == 0) return;

            if (_currentState == CommunicationState.Idle)
            {
                SendConfigCommand(_commandQueue.Peek());
            }
        }

        private void SendsetmodeCommand(int spadid)
        {
            // Sends three 6-byte frames, the resetCmd bytes, the spadid frame, then the startWork
            // bytes, with 10 ms sleeps between them on the calling thread. spadid goes low byte
            // first into bytes 3–4: 69 gives 45 00, and the checksum is 0x28 + 0x92 + 0x02 + 0x45
            // + 0x00 = 0x101, kept as 0x01. The fixed last bytes of the other two frames equal the
            // same sum: 0x28 + 0x9D + 0x02 = 0xC7 and 0x28 + 0x9E + 0x02 = 0xC8.
            byte[] resetCmd = new byte[] { FrameHeader, 0x9D, 0x02, 0x00, 0x00, 0xC7 };
            _serialManager.SendData(resetCmd, resetCmd.Length);
            System.Threading.Thread.Sleep(10);
            byte[] switchSpadid = new byte[] { FrameHeader, 0x92, 0x02, 0x00, 0x00, 0x00 };
            switchSpadid[3] = (byte)(spadid & 0xff);
            switchSpadid[4] = (byte)((spadid >> 8) & 0xff);
            switchSpadid[5] = checkSum(switchSpadid);
            _serialManager.SendData(switchSpadid, switchSpadid.Length);
            System.Threading.Thread.Sleep(10);
            byte[] startWork = new byte[] { FrameHeader, 0x9E, 0x02, 0x00, 0x00, 0xC8 };
            _serialManager.SendData(startWork, startWork.Length);
        }
        /// <summary>
        /// 手动指令 切换结果数据格式
        /// </summary>
        /// <param name="format"></param>
        private void SendsetformatCommand(int format)
        {
            // Same three-frame sequence as SendsetmodeCommand, with the format code in bytes 3–4:
            // code 1 gives checksum 0x28 + 0x94 + 0x02 + 0x01 = 0xBF, and code 9 gives 0xC7.
            byte[] resetCmd = new byte[] { FrameHeader, 0x9D, 0x02, 0x00, 0x00, 0xC7 };
            _serialManager.SendData(resetCmd, resetCmd.Length);
            System.Threading.Thread.Sleep(10);
            byte[] resultFormat = new byte[] { FrameHeader, 0x94, 0x02, 0x00, 0x00, 0x00 };
            resultFormat[3] = (byte)(format & 0xff);
            resultFormat[4] = (byte)((format >> 8) & 0xff);
            resultFormat[5] = checkSum(resultFormat);
            _serialManager.SendData(resultFormat, resultFormat.Length);
            System.Threading.Thread.Sleep(10);
            byte[] startWork = new byte[] { FrameHeader, 0x9E, 0x02, 0x00, 0x00, 0xC8 };
            _serialManager.SendData(startWork, startWork.Length);
        }
        /// <summary>
        /// 关闭串口运行进入idle模式
        /// </summary>
        private void SendFinishWorkCommand()
        {
            // Sends only the resetCmd bytes and marks the link Disconnected; the caller closes the
            // port afterwards.
            byte[] resetCmd = new byte[] { FrameHeader, 0x9D, 0x02, 0x00, 0x00, 0xC7 };
            _serialManager.SendData(resetCmd, resetCmd.Length);
            _currentState = CommunicationState.Disconnected;
            ProductState = "Disconnect";
        }

        /// <summary>
        /// 手动指令 开始工作
        /// </summary>
        private void SendStartWorkCommand()
        {
        }
          /// <summary>
          /// Adds bytes 0–4 into a byte, so the total wraps modulo 256 unless the build enables
          /// checked arithmetic. Byte 5 is where the result goes, so it is not included.
          /// </summary>
          private byte checkSum(byte[] data)
        {
            byte checkSum=0;
            for(int i=0;i<5;i++)
            {
                checkSum+=data[i];
            }
            return checkSum;
        }
        /// <summary>
        /// 通过自定义通讯协议发送指令
        /// </summary>
        /// <param name="cmd"></param>
        private void SendConfigCommand(TofSensorCommands cmd)
        {
           // Uses the manager's SendCommand with the prebuilt frame, whereas the set*Command
           // methods call SendData with an explicit length.
           _serialManager.SendCommand(cmd.Frame);
        }

        /// <summary>
        /// 检测串口状态
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SerialManager_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Relays the manager's IsConnected change under this view model's own property name,
            // since the IsConnected setter never raises notification itself.
            if (e.PropertyName == nameof(IsConnected))
            {
                OnPropertyChanged("IsConnected");
            }
        }
        #endregion

        #region 构造函数
       
        /// <summary>
        /// Order matters: the serial manager and the 1536 channels must exist before
        /// ChangeDisplayMode builds the first page from Allchannels. LoadConfiguration runs last
        /// because assigning SelectedMode rebuilds the page and sends mode frames through the
        /// manager.
        /// </summary>
        public MainViewModel()
        {
            SwitchModeCommand = new  RelayCommand(SafeExecuteSwitchMode);    // 切换分辨率命令
            SelectFilePathCommand = new RelayCommand(SelectFilePathCmd);     // 选择路径按钮命令

            // Reads the manager's actual state and writes the opposite, so one command either
            // opens a closed port or closes an open one.
            ToggleConnectionCommand = new RelayCommand(_ => IsConnected = !IsConnected);
            SaveConfigCommand = new RelayCommand(_ => SaveConfiguration());
            // 初始化计时器（每秒更新一次）
            _frameRateTimer = new System.Timers.Timer(1000);
            // Elapsed fires on a thread-pool thread; UpdateFrameRateDisplay moves the work onto
            // the UI thread.
            _frameRateTimer.Elapsed += (s, e) => UpdateFrameRateDisplay();
            _frameRateTimer.Start();
            
            // 初始化数据数组
            _latestDistances = new double[1536];
            _latestConfidences = new int[1536];

            try
            {
                // 初始化串口管理
                _serialManager = new SerialPortManager();
                _serialManager.RawDataReceived += OnRawDataReceived;
                _serialManager.PropertyChanged += SerialManager_PropertyChanged;

                //初始化数据结构
                Allchannels = new ObservableCollection<SensorChannel>();
                // Channels are numbered from 1, so Allchannels[i] holds channel i + 1; 1536
                // channels cover the largest 48 × 32 grid.
                for (int i = 1; i <= 1536; i++)
                {
                    Allchannels.Add(new SensorChannel { ChannelNumber = i });
                }                
                // 初始化数据数组
                _latestDistances = new double[1536];
                _latestConfidences = new int[1536];
            }
            catch (Exception)
            {
                throw;
            }
        
            // 加载初始2D视图
            ChangeDisplayMode(DisplayMode.Mode3x3);
            // 加载保存的配置（同时设置 distMode）
            LoadConfiguration(null);
        }
        #endregion
    }
}
