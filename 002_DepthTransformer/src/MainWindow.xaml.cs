using DepthTransformer.CaptureSampleCore;
using DepthTransformer.EventBus.LocalEnumeration;
using DepthTransformer.WebSocketModule;
using DepthTransformer.WindowHelper;
using Fleck;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using static DepthTransformer.WindowHelper.MessageHelp;

namespace DepthTransformer
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑：启动程序的各个部分并把它们连起来
    /// </summary>
    public partial class MainWindow : Window
    {
        public LowLevelHotkey _hotkey = new LowLevelHotkey();

        private WebSocketFleck _webSocketFleck;
        private WebSocketClient _webSocketClient;
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        private FaceTrackingNotification _faceTrackingNotification;
        private AsyncDebouncer _foregroundDebouncer;
        // Kept in a field so the collector leaves the hook's delegate alive.
        private User32.WinEventDelegate _winEventDelegate;
        private IntPtr _winEventHook;
        private BasicCapture _basicCapture;

        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var settings = Properties.Settings.Default;
            // The id the partner app's Query answers, made on first start.
            if (string.IsNullOrEmpty(settings.UUID))
            {
                settings.UUID = Guid.NewGuid().ToString();
                settings.Save();
            }
            GlobalStatusManager.Instance._uuid = settings.UUID;

            RegisterHotkey(ShortcutType.Stereo);
            RegisterHotkey(ShortcutType.StereoParaxAdd);
            RegisterHotkey(ShortcutType.StereoParaxSubtract);
            _hotkey.Start();

            // A slider moved in Settings and the parallax hotkeys both reach the 3D output here.
            settings.PropertyChanged += Settings_PropertyChanged;

            _webSocketFleck = new WebSocketFleck(settings.WebSocketServerPort, GetExe3DInfos, GlobalOpen, Query3DHotkey, Set3DHotkey);
            _webSocketFleck.Start();

            _faceTrackingNotification = new FaceTrackingNotification { Owner = this };
            _webSocketClient = new WebSocketClient(what => Dispatcher.BeginInvoke(new Action(() => FaceTrackingChanged(what))));
            _ = _webSocketClient.Run(settings.EyeTrackingServer, _cancellationTokenSource.Token);

            _foregroundDebouncer = new AsyncDebouncer(TimeSpan.FromMilliseconds(500), ForegroundChanged);
            _winEventDelegate = (hook, eventType, hwnd, idObject, idChild, thread, time) => _foregroundDebouncer.RunAsync(hwnd, idObject, idChild);
            _winEventHook = User32.SetWinEventHook(User32.EVENT_SYSTEM_FOREGROUND, User32.EVENT_SYSTEM_FOREGROUND, IntPtr.Zero, _winEventDelegate, 0, 0, User32.WINEVENT_OUTOFCONTEXT);
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            var settingsWindow = Settings.Instance;
            settingsWindow.ShortcutSettingsChanged = RegisterHotkey;
            // Settings leaves saving the inference device to its listener.
            settingsWindow.InferDeviceChanged = () => Properties.Settings.Default.Save();
            settingsWindow.Show();
            settingsWindow.Activate();
        }

        private (int modifier, int key) GetHotkey(ShortcutType type)
        {
            var settings = Properties.Settings.Default;
            switch (type)
            {
                case ShortcutType.Stereo:
                    return (settings.StereoModifier, settings.StereoShortcutKey);
                case ShortcutType.StereoParaxAdd:
                    return (settings.StereoShortcutParaxAddModifier, settings.StereoShortcutParaxAdd);
                default:
                    return (settings.StereoShortcutParaxSubtractModifier, settings.StereoShortcutParaxSubtract);
            }
        }

        private void SaveHotkey(ShortcutType type, int modifier, int key)
        {
            var settings = Properties.Settings.Default;
            switch (type)
            {
                case ShortcutType.Stereo:
                    settings.StereoModifier = modifier;
                    settings.StereoShortcutKey = key;
                    break;
                case ShortcutType.StereoParaxAdd:
                    settings.StereoShortcutParaxAddModifier = modifier;
                    settings.StereoShortcutParaxAdd = key;
                    break;
                default:
                    settings.StereoShortcutParaxSubtractModifier = modifier;
                    settings.StereoShortcutParaxSubtract = key;
                    break;
            }
            settings.Save();
        }

        // 按设置重新注册该类型的快捷键
        private void RegisterHotkey(ShortcutType type)
        {
            Action action;
            switch (type)
            {
                case ShortcutType.Stereo:
                    action = ToggleStereo;
                    break;
                case ShortcutType.StereoParaxAdd:
                    action = () => StepParax(0.05f);
                    break;
                default:
                    action = () => StepParax(-0.05f);
                    break;
            }
            var (modifier, key) = GetHotkey(type);
            // The keyboard hook must return at once, so the action runs after it.
            _hotkey.Register(type, key, modifier, () => Dispatcher.BeginInvoke(action));
        }

        private void ToggleStereo()
        {
            bool on = !GlobalStatusManager.Instance._bInterWaveRet;
            Set3D(on);
            _webSocketFleck.SendToAll(TencentProtocolHandler.broadcast_GlobalOpen_msg(on ? 1 : 0));
        }

        // 开启或关闭 3D
        private async void Set3D(bool on)
        {
            var status = GlobalStatusManager.Instance;
            if (on == status._bInterWaveRet)
            {
                return;
            }
            status._bInterWaveRet = on;
            if (on)
            {
                status._iInterWaveStatus = status._iInterWaveType == InterWaveType.InterWave_SBS ? InterWaveStatus.STATUS_INTERWAVE_SBS : InterWaveStatus.STATUS_INTERWAVE_AI;
                new InterwaveNotification((int)status._iInterWaveStatus).Show();

                var loading = new Loading { Owner = this };
                loading.Show();
                // Lets Loading draw before the 3D output starts.
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
                try
                {
                    _basicCapture = new BasicCapture();
                }
                catch (Exception ex)
                {
                    NLogService.WriteLog("BasicCapture start failed," + ex.Message);
                }
                loading.Close();
                _faceTrackingNotification.Show();
            }
            else
            {
                _basicCapture?.Dispose();
                _basicCapture = null;
                _faceTrackingNotification.Hide();
            }
        }

        private void StepParax(float step)
        {
            var settings = Properties.Settings.Default;
            // The range Settings' slider keeps: 0.05 to 1, in steps of 0.05.
            settings.stereo_parax = Math.Max(0.05f, Math.Min(1f, (float)Math.Round((settings.stereo_parax + step) * 20) / 20));
            settings.Save();

            int parax = (int)Math.Round(settings.stereo_parax * 100);
            int zeroPlane = (int)Math.Round(settings.zero_panel * 100);
            if (GlobalStatusManager.Instance._iInterWaveType == InterWaveType.InterWave_SBS)
            {
                SBSMessageBox.Instance.UpdateProgress(this, parax, zeroPlane);
            }
            else
            {
                PrallaxWindow.Instance.UpdateProgress(this, parax, zeroPlane);
            }

            var settingsWindow = Application.Current.Windows.OfType<Settings>().FirstOrDefault();
            settingsWindow?.ResetSpatialDepthBar();
            settingsWindow?.ResetPopOutOfTheScreenBar();
        }

        private void Settings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "stereo_parax" || e.PropertyName == "zero_panel")
            {
                _basicCapture?.SetParax(Properties.Settings.Default.stereo_parax, Properties.Settings.Default.zero_panel);
            }
        }

        // 眼追服务的状态
        private void FaceTrackingChanged(int what)
        {
            GlobalStatusManager.Instance._bEyeCrackrRet = what == MessageId.SDSOLER_TRACKING;
            _faceTrackingNotification.UpdateNotifucation(what);
        }

        // 前台窗口变化：询问伙伴应用该程序是否为 SBS
        private Task ForegroundChanged(IntPtr hwnd, long idObject, long idChild)
        {
            try
            {
                User32.GetWindowThreadProcessId(hwnd, out uint processId);
                using (var process = Process.GetProcessById((int)processId))
                {
                    string path = process.MainModule.FileName;
                    _webSocketFleck.SendToAll(TencentProtocolHandler.request_client_support_sbsType_msg(Path.GetFileName(path), path));
                }
            }
            catch (Exception ex)
            {
                NLogService.WriteLog("ForegroundChanged:" + ex.Message);
            }
            return Task.CompletedTask;
        }

        private void GetExe3DInfos(bool bRet, int sbsType)
        {
            GlobalStatusManager.Instance._iInterWaveType = bRet && sbsType == 1 ? InterWaveType.InterWave_SBS : InterWaveType.InterWave_AI;
        }

        // 1 开启，其他值关闭；广播由服务器发出
        private void GlobalOpen(int status)
        {
            Dispatcher.BeginInvoke(new Action(() => Set3D(status == 1)));
        }

        private void Query3DHotkey(IWebSocketConnection sock, int keyId)
        {
            var (modifier, key) = Enum.IsDefined(typeof(ShortcutType), keyId) ? GetHotkey((ShortcutType)keyId) : (0, 0);
            sock.Send(TencentProtocolHandler.response_Query3DHotkey_msg(keyId, modifier, key));
        }

        private void Set3DHotkey(IWebSocketConnection sock, int keyId, int modifier, int key, string desc)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!Enum.IsDefined(typeof(ShortcutType), keyId))
                {
                    sock.Send(TencentProtocolHandler.response_Set3DHotkey_msg(400, "unknown KeyId"));
                    return;
                }
                if (_hotkey.IsHotkeyRegistered(key, modifier))
                {
                    sock.Send(TencentProtocolHandler.response_Set3DHotkey_msg(409, "hotkey already taken"));
                    return;
                }
                SaveHotkey((ShortcutType)keyId, modifier, key);
                RegisterHotkey((ShortcutType)keyId);
                sock.Send(TencentProtocolHandler.response_Set3DHotkey_msg(200, "ok"));

                Application.Current.Windows.OfType<Settings>().FirstOrDefault()?.RestShortcut();
                var messageBox = new MyMessageBox();
                messageBox.SetContent(desc);
                messageBox.Show();
            }));
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            User32.UnhookWinEvent(_winEventHook);
            _foregroundDebouncer?.Dispose();
            _hotkey.Dispose();
            _cancellationTokenSource.Cancel();
            _webSocketClient?.Dispose();
            _webSocketFleck?.Dispose();
            _basicCapture?.Dispose();
        }
    }
}
