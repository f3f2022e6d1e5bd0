/*
 * Runs the single settings window: it loads stored preferences into its controls, writes each
 * change back to the application settings, and tells listeners about shortcut and inference-device
 * changes through two delegate fields. Loading happens in Window_SourceInitialized, which sets
 * each control from the stored value before attaching that control's change handler. Capturing a
 * hotkey goes from a key press through ProcessShortcutKey, which checks the combination with
 * Windows and with the main window's hook before saving it. Losing focus then redisplays the saved
 * shortcut and raises the shortcut event. The auto-start toggle creates, runs or deletes a Windows
 * Task Scheduler logon task, one request at a time.
 */
using DepthTransformer.Properties;
using DepthTransformer.WindowHelper;
using Microsoft.Win32.TaskScheduler;
using System;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using static DepthTransformer.WindowHelper.MessageHelp;
using TaskService = Microsoft.Win32.TaskScheduler.TaskService;
using Task = System.Threading.Tasks.Task;

namespace DepthTransformer
{
    /// <summary>
    /// Interaction logic for SettingsDialog.xaml
    /// </summary>
    public partial class Settings : Window
    {
        /// <summary>
        /// Holds the open settings window. Window_Closed sets it back to null, so the next Instance
        /// access builds a fresh window, because a closed WPF window cannot be shown again.
        /// </summary>
        private static Settings _SettingsDialog = null;
        /// <summary>
        /// Creates the window on first access and returns the same one until it is closed. There is
        /// no locking, so use it from the UI thread.
        /// </summary>
        public static Settings Instance
        {
            get
            {
                if (_SettingsDialog == null)
                {
                    _SettingsDialog = new Settings();
                }
                return _SettingsDialog;
            }
        }

        /// <summary>
        /// Invoked with the shortcut kind after a reset and every time the hotkey box loses focus,
        /// whether or not the stored shortcut changed.
        /// </summary>
        public ShortcutSettingsChanged ShortcutSettingsChanged;
        /// <summary>
        /// Invoked without arguments, and only when the selected device string differs from the
        /// stored one. The new value is already set in settings when it fires.
        /// </summary>
        public InferDeviceChanged InferDeviceChanged;


        public Settings()
        {
            this.InitializeComponent();
            // PreviewMouseDown tunnels, so the window sees each press before the clicked control
            // does and can take focus away from the hotkey box first.
            this.PreviewMouseDown += MainWindow_PreviewMouseDown;
        }

        public void ResetSpatialDepthBar()
        {
            // Snaps stereo_parax to the 0.05 grid, clamps it to 0.05..1 and turns it into a
            // percent. For example, 0.5 gives 0.5/0.05 = 10, then 0.5, then 10/20 = 0.5, then 50.
            // A stored 0 is lifted to 0.05 and shows 5, and 1.7 clamps to 100. Once the handler is
            // attached, setting Value writes the snapped value back if it differs.
            var currentValue = (int)(Math.Round(Math.Max(Math.Min((float)Math.Round(Properties.Settings.Default.stereo_parax / 0.05f, MidpointRounding.AwayFromZero) * 0.05f, 1f), 0.05f) * 20f) / 20f * 100);
            slider_spatial_depth.Value = currentValue;
        }

        public void ResetPopOutOfTheScreenBar()
        {
            // Uses the same snapping as the spatial depth bar but with a floor of 0. A stored 0
            // shows 0, and 0.52 becomes 10.4 steps, rounds to 10 and shows 50.
            var currentValue = (int)(Math.Round(Math.Max(Math.Min((float)Math.Round(Properties.Settings.Default.zero_panel / 0.05f, MidpointRounding.AwayFromZero) * 0.05f, 1f), 0f) * 20f) / 20f * 100);
            slider_pop_out_of_the_screen.Value = currentValue;
        }

        // 简化后的快捷键初始化方法
        private void InitializeShortcuts()
        {

            // 初始化文本框
            int mod = Properties.Settings.Default.StereoModifier;
            int key = Properties.Settings.Default.StereoShortcutKey;
            // Only the key goes into the box; the modifier is shown by the dropdown. A code that
            // KeyInterop cannot map comes back as Key.None and displays as "None".
            string keyStr = GetKeyDisplayString(key);

            Shortcut.Text = keyStr ?? "";
            SetHelperText(Shortcut_help, Visibility.Hidden);

            // 初始化下拉菜单
            int selectIndex = GetModifierIndex(mod);
            // The index is set before the handler is attached, so this does not pull focus into
            // the hotkey box. An unknown stored modifier gives -1, which leaves the dropdown
            // empty, and ProcessShortcutKey then ignores keys until a modifier is picked.
            Shortcut_Modifier.SelectedIndex = selectIndex;
            // 事件处理
            Shortcut_Modifier.SelectionChanged += Shortcut_Modifier_SelectionChanged;
        }

        /// <summary>
        /// Detaches the dropdown handler before InitializeShortcuts attaches it again. Repeated
        /// resets therefore leave exactly one subscription, and reselecting the saved modifier does
        /// not move focus.
        /// </summary>
        public void RestShortcut()
        {
            Shortcut_Modifier.SelectionChanged -= Shortcut_Modifier_SelectionChanged;
            InitializeShortcuts();
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            var version = Assembly.GetEntryAssembly().GetName().Version;
            VersionInfo.Text = $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision:D3}";

            AutoStart.IsChecked = Properties.Settings.Default.AutoStart;

            var langIndex = Properties.Settings.Default.Language;
            NLogService.WriteLog($"langIndex:{langIndex}");
            // A stored index past the end of the language list falls back to the first entry.
            Language.SelectedIndex = langIndex >= Language.Items.Count ? 0 : langIndex;
            // Each handler here is attached only after its control holds the stored value. Filling
            // the controls therefore saves nothing, does not reset the language and does not move
            // focus.
            Language.SelectionChanged += Language_SelectionChanged;

            InitializeShortcuts();

            // Uses the same snapping as ResetSpatialDepthBar. The label shows the snapped value,
            // so a stored 0 reads "5%".
            var spatialDepth = (int)(Math.Round(Math.Max(Math.Min((float)Math.Round(Properties.Settings.Default.stereo_parax / 0.05f, MidpointRounding.AwayFromZero) * 0.05f, 1f), 0.05f) * 20f) / 20f * 100);
            slider_spatial_depth.Value = spatialDepth;
            spatial_depth_percent.Text = $"{spatialDepth}%";
            slider_spatial_depth.ValueChanged += Slider_spatial_depth_ValueChanged;

            var popOutDepth = (int)(Math.Round(Math.Max(Math.Min((float)Math.Round(Properties.Settings.Default.zero_panel / 0.05f, MidpointRounding.AwayFromZero) * 0.05f, 1f), 0f) * 20f) / 20f * 100);
            slider_pop_out_of_the_screen.Value = popOutDepth;
            pop_out_of_the_screen_percent.Text = $"{popOutDepth}%";
            slider_pop_out_of_the_screen.ValueChanged += Slider_pop_out_of_the_screen_ValueChanged;

            // The match is done in lower case, so "NPU" and "npu" pick the same entry. Any other
            // value, "auto" included, selects index 0.
            string device = Properties.Settings.Default.InferenceDevice.ToLower();

            if (device == "npu")
            {
                infer_device.SelectedIndex = 1;
            }
            else if (device == "gpu")
            {
                infer_device.SelectedIndex = 2;
            }
            else
            {
                infer_device.SelectedIndex = 0;
            }

            infer_device.SelectionChanged += infer_device_SelectionChanged;
        }

        private void MainWindow_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var focusedElement = FocusManager.GetFocusedElement(this);

            // When the press lands outside the focused control, focus moves to the window itself.
            // For the hotkey box this raises LostFocus, which restores the saved shortcut text.
            if (focusedElement != null && !focusedElement.IsMouseOver)
            {
                // 清除当前焦点
                FocusManager.SetFocusedElement(this, this);
            }
            base.OnPreviewMouseDown(e);
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            // Switching away drops keyboard focus, so the hotkey box stops capturing keys and
            // shows the saved shortcut again through its LostFocus handler.
            FocusManager.SetFocusedElement(this, null);
            Keyboard.ClearFocus();
            NLogService.WriteLine("窗口失去焦点!");
        }

        private void HotkeyBox_2d3dPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The callback runs only after ProcessShortcutKey has validated the pair, and it saves
            // the Win32 modifier flag and virtual-key code at once. It does not raise
            // ShortcutSettingsChanged itself; that follows when ProcessShortcutKey clears focus
            // right after saving.
            ProcessShortcutKey(sender as TextBox, Shortcut_Modifier, Shortcut_help, (int modifierKeys, int key) =>
            {
                Properties.Settings.Default.StereoModifier = (int)modifierKeys;
                Properties.Settings.Default.StereoShortcutKey = (int)key;

                Properties.Settings.Default.Save();
            }, e);
        }

        private void ResetStereoShortcutButton_Click(object sender, RoutedEventArgs e)
        {
            // The default is Ctrl (modifier flag 2) with F2, which is stored as F2's virtual-key
            // code.
            Properties.Settings.Default.StereoModifier = 2; // Ctrl
            Properties.Settings.Default.StereoShortcutKey = KeyInterop.VirtualKeyFromKey(Key.F2);
            Properties.Settings.Default.Save();

            // Refreshes the box and the dropdown from the values just saved, before listeners are
            // told.
            RestShortcut();

            ShortcutSettingsChanged?.Invoke(ShortcutType.Stereo);
        }

        private void Language_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var currentIndex = (sender as ComboBox).SelectedIndex;
            NLogService.WriteLog($"Language_SelectionChanged:{currentIndex}");
            // An unchanged index returns early, so choosing the current language again does not
            // trigger a reset.
            if (currentIndex == Properties.Settings.Default.Language)
            {
                return;
            }

            Properties.Settings.Default.Language = currentIndex;
            Properties.Settings.Default.Save();

            // The index is saved before ResetLanguage runs, so the stored choice stays even if
            // applying it throws.
            SettingsTools.ResetLanguage(currentIndex);
        }

        /// <summary>
        /// Lets only one create or delete of the scheduled task run at a time; quick repeated
        /// clicks wait behind it.
        /// </summary>
        private readonly SemaphoreSlim _autoStartSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Belongs to the latest click. A newer click cancels it, so an older request still waiting
        /// for the semaphore gives up.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        
        private async void AutoStart_Click(object sender, RoutedEventArgs e)
        {
            var currentSender = sender as ToggleButton;

            var autoStart = currentSender.IsChecked;

            // The preference is saved before the scheduled-task work starts, so the stored value
            // follows the toggle even if that work is cancelled; a failed delete turns it back on.
            Properties.Settings.Default.AutoStart = autoStart.GetValueOrDefault();
            Properties.Settings.Default.Save();

            // Cancelling stops an earlier click that is still waiting on the semaphore or whose
            // Task.Run has not started. Work already inside Task.Run is not interrupted, because
            // the token is only checked before it starts.
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource = new CancellationTokenSource();
            
            // Records whether WaitAsync succeeded, so the finally block releases only a slot this
            // call actually took. A cancelled wait never took one.
            var acquired = false;
            try
            {
                await _autoStartSemaphore.WaitAsync(_cancellationTokenSource.Token);
                acquired = true;
                    
                if (autoStart.GetValueOrDefault())
                {
                    await Task.Run(() => 
                {
                    // The launcher path is built next to the executing assembly and becomes the
                    // task's action.
                    var currentPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    var targetApp = "Launcher.exe";
                    CreateAndRunTask(Path.Combine(currentPath, targetApp));

                    // This check only logs. CreateAndRunTask handles its own errors, so a failed
                    // start still leaves the checkbox checked and the setting true.
                    if (IsTaskRunning())
                    {
                        NLogService.WriteLog("计划任务已经运行");
                    }
                }, _cancellationTokenSource.Token);
                }
                else
                {
                    // A failed delete leaves the logon task in place, so the toggle turns back on.
                    if (!await Task.Run(() => DeleteTask(), _cancellationTokenSource.Token))
                    {
                        // After the await this runs back on the UI thread, which makes changing
                        // the checkbox here allowed.
                        currentSender.IsChecked = true;
                        Properties.Settings.Default.AutoStart = true;
                        Properties.Settings.Default.Save();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Reached when a newer click cancelled this one; the newer click decides the final
                // state.
                NLogService.WriteLog("操作被新请求取消");
            }
            catch (Exception ex)
            {
                // Other errors end up here and are only logged, including those from
                // IsTaskRunning, which has no catch of its own.
                NLogService.WriteLog("自动启动操作失败: " + ex.Message);
            }
            finally
            {
                if (acquired)
                {
                    _autoStartSemaphore.Release();
                }
            }
        }

        /// <summary>
        /// Clearing the box on entry shows that it is waiting for a key. LostFocus puts the saved
        /// shortcut back if no key is accepted.
        /// </summary>
        private void Shortcut_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox).Text = "";
        }

        private void Shortcut_LostFocus(object sender, RoutedEventArgs e)
        {
            // Rebuilds the display from stored settings, so a rejected or abandoned key press
            // leaves no trace, and hides the conflict warning.
            TextBox textBox = sender as TextBox;
            int mod = Properties.Settings.Default.StereoModifier;
            int key = Properties.Settings.Default.StereoShortcutKey;
            string modStr = GetModifierString(mod);
            string keyStr = GetKeyDisplayString(key);

            textBox.Text = keyStr ?? "";
            SetHelperText(Shortcut_help, Visibility.Hidden);

            // Restoring the index must not move focus back into the hotkey box.
            Shortcut_Modifier.SelectionChanged -= Shortcut_Modifier_SelectionChanged;
            Shortcut_Modifier.SelectedIndex = GetModifierIndex(Properties.Settings.Default.StereoModifier);
            Shortcut_Modifier.SelectionChanged += Shortcut_Modifier_SelectionChanged;
            // Fires on every focus loss, not only after a successful save.
            ShortcutSettingsChanged?.Invoke(ShortcutType.Stereo);
        }

        /// <summary>
        /// Picking a modifier moves focus into the hotkey box, so the next key press is captured
        /// with it. The modifier alone is not saved until a valid key follows.
        /// </summary>
        private void Shortcut_Modifier_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // 切换焦点
            Shortcut.Focus();
        }

        private void Slider_spatial_depth_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The cast truncates, so a slider value of 37.9 is stored as 0.37.
            var currentValue = (int)e.NewValue;
            var currentSlider = sender as Slider;
            // Values below 5 are pushed back to 5, so spatial depth never drops under 0.05.
            // Assigning Value re-enters this handler with 5; the inner call saves 0.05, and the
            // outer call then finds 0.05 already stored.
            if (currentSlider.Value < 5)
            {
                currentSlider.Value = 5;
                currentValue = 5;
            }
            spatial_depth_percent.Text = $"{currentValue}%";

            var spatial = currentValue / 100f;

            // Saving only on change avoids a write when the slider is set to the value already
            // stored, as the reset methods do.
            if (Properties.Settings.Default.stereo_parax != spatial)
            {
                Properties.Settings.Default.stereo_parax = (currentValue / 100f);
                Properties.Settings.Default.Save();
            }
        }

        private void Slider_pop_out_of_the_screen_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // There is no lower clamp here, so 0 is allowed; a value of 25 is stored as 0.25.
            var currentValue = (int)e.NewValue;
            pop_out_of_the_screen_percent.Text = $"{currentValue}%";

            var popout=currentValue / 100f;

            if (Properties.Settings.Default.zero_panel != popout)
            {
                Properties.Settings.Default.zero_panel = (currentValue / 100f);
                Properties.Settings.Default.Save();
            }
        }


        /// <summary>
        /// If a task with the fixed name exists, it is run as is and the method returns, so its
        /// program path, user and settings are not updated from appPath. Otherwise a logon task is
        /// built for the current user, registered and started at once, so the launcher runs now as
        /// well as at later logons. Errors are logged and swallowed, and callers get no result.
        /// </summary>
        public static void CreateAndRunTask(string appPath)
        {
            try
            {
                using (var ts = new TaskService())
                {
                    var taskName = "DaldedorLauncherTask";
                    var taskDescription = "Linco启动服务";

                    var existingTask = ts.GetTask(taskName);
                    if (existingTask != null)
                    {
                        existingTask.Run();
                        return;
                    } 
                    string currentUser = GetCurrentUser();
                    NLogService.WriteLog($"当前用户: {currentUser}");
                    TaskDefinition td = ts.NewTask();
                    td.RegistrationInfo.Description = taskDescription;
                    // The highest run level starts the launcher with the account's full rights
                    // where it has them.
                    td.Principal.RunLevel = TaskRunLevel.Highest;//最高权限运行

                    td.Triggers.Add(new LogonTrigger()); // 登录时运行

                    td.Actions.Add(new ExecAction(appPath, null, null)); // 添加要执行的程序

                    td.Principal.UserId = currentUser; // 关键：指定已登录用户
                    td.Principal.LogonType = TaskLogonType.InteractiveToken; // 关键：交互式登录类型
                    td.Settings.AllowDemandStart = true;
                    td.Settings.Enabled = true;
                    td.Settings.Hidden = false;
                    td.Settings.StartWhenAvailable = true; // 允许在计划任务失效后立即启动
                    td.Settings.DisallowStartIfOnBatteries = false; // 允许电池供电时启动
                    td.Settings.StopIfGoingOnBatteries = false; // 允许在未插电时继续运行
                    td.Settings.ExecutionTimeLimit = TimeSpan.Zero; //  执行时限：无限制
                    // CreateOrUpdate would replace a task of the same name, but an existing task
                    // has already returned above.
                    ts.RootFolder.RegisterTaskDefinition(
                                   taskName,
                                   td,
                                   TaskCreation.CreateOrUpdate,
                                   null, // 清空密码（交互式登录无需密码）
                                   null,
                                   TaskLogonType.InteractiveToken
                               );
                    (ts.GetTask(taskName)).Run();
                    return;
                }
            }
            catch (Exception ex)
            {
                NLogService.WriteLog("运行任务失败：" + ex.ToString());
            }
        }

        /// <summary>
        /// Returns false on any error. The true argument makes the library throw when no task of
        /// that name exists, so an already removed task also gives false, which turns the
        /// auto-start toggle back on.
        /// </summary>
        public static bool DeleteTask()
        {
            try
            {
                using (var ts = new TaskService())
                {
                    ts.RootFolder.DeleteTask("DaldedorLauncherTask", true);
                    return true;
                }
            }
            catch (Exception ex)
            {
                NLogService.WriteLog("删除任务失败：" + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// A missing task counts as not running. Task Scheduler errors are not caught here and
        /// reach the caller.
        /// </summary>
        public static bool IsTaskRunning()
        {
            using (TaskService taskService = new TaskService())
            {
                Microsoft.Win32.TaskScheduler.Task task = taskService.GetTask("DaldedorLauncherTask");
                return task != null && task.State == TaskState.Running;
            }
        }

        public static string GetCurrentUser()
        {
            try
            {
                // 获取交互式会话用户
                string interactiveUser = GetInteractiveSessionUser();
                if (!string.IsNullOrEmpty(interactiveUser))
                {
                    return interactiveUser;
                }

                // 备用方案：使用当前的WindowsIdentity
                return WindowsIdentity.GetCurrent().Name;
            }
            catch
            {
                // 最后的备用方案
                return Environment.UserName;
            }
        }

        private static string GetInteractiveSessionUser()
        {
            try
            {
                // 使用WMI获取当前交互式会话用户
                System.Management.ManagementScope scope = new System.Management.ManagementScope(@"\\.\root\cimv2");
                System.Management.ObjectQuery query = new System.Management.ObjectQuery(
                    "SELECT * FROM Win32_Process WHERE Name = 'explorer.exe'");

                using (System.Management.ManagementObjectSearcher searcher =
                    new System.Management.ManagementObjectSearcher(scope, query))
                {
                    foreach (System.Management.ManagementObject process in searcher.Get())
                    {
                        string[] argList = new string[2];
                        process.InvokeMethod("GetOwner", argList);
                        if (!string.IsNullOrEmpty(argList[0]))
                        {
                            // 返回完整的域\用户名格式
                            return argList[1] + "\\" + argList[0];
                        }
                    }
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            _SettingsDialog = null;
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var focusedElement = FocusManager.GetFocusedElement(this);
            // Only a focused TextBox gives up focus on a press that reaches the window; other
            // controls keep it.
            if (focusedElement is Control focusedControl)
            {
                if (focusedControl is TextBox)
                {
                    FocusManager.SetFocusedElement(this, this); // 使用 this 作为新的焦点元素
                    Keyboard.ClearFocus();
                }
            }
        }

        private void SetHelperText(TextBlock textBox, Visibility visibility)
        {
            textBox.Visibility = visibility;
        }

        /// <summary>
        /// Turns a key press into a modifier/virtual-key pair, checks it with Windows and with the
        /// main window's hook, and saves it through the callback only if both checks pass. For
        /// example, with Alt selected and F5 pressed, the pair is (1, 116).
        /// </summary>
        private void ProcessShortcutKey(TextBox textBox, ComboBox modifierComboBox, TextBlock helpTextBlock, Action<int, int> saveSettingsCallback, KeyEventArgs e)
        {
            if (textBox == null) return;

            // 忽略重复按键
            if (e.IsRepeat) return;

            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey.
            // Without this, Alt combinations would record "System".
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;

            // 忽略非法按键
            if (key == Key.LeftCtrl || key == Key.RightCtrl ||
                key == Key.LeftAlt || key == Key.RightAlt ||
                key == Key.LeftShift || key == Key.RightShift ||
                key == Key.LWin || key == Key.RWin ||
                key == Key.Tab || key == Key.NumLock)
                return;

            // Lone modifier keys, Tab and NumLock return before this point without setting
            // Handled, so pressing the modifier itself does not replace the shown key. Dropdown
            // index 0 maps to flag 2 (Ctrl), 1 to 1 (Alt), and 2 to 9, which this code treats as
            // Tab; no selection returns without capturing.
            int modifierKeys = 0;
            switch (modifierComboBox.SelectedIndex)
            {
                case 0: modifierKeys = 2; break; // Ctrl
                case 1: modifierKeys = 1; break; // Alt
                case 2: modifierKeys = 9; break; // Tab
                default: return;
            }

            string keyStr = GetKeyDisplayString(key);
            // The key is shown before validation, so a rejected key stays visible beside the
            // warning until the box loses focus.
            textBox.Text = keyStr;

            int shortcutKey = KeyInterop.VirtualKeyFromKey(key);
            // The first check asks Windows whether the pair can be registered as a global hotkey.
            if (!isShortcutCanbeRegister((int)modifierKeys, shortcutKey))
            {
                NLogService.WriteLog($"注册快捷键冲突: Modifier={modifierKeys}, Key={shortcutKey}");
                SetHelperText(helpTextBlock, Visibility.Visible);
                e.Handled = true;
                return;
            }

            // The second check asks the main window's hook whether it already uses the pair.
            if (!isLowLevelHotkeyCanbeRegister((int)modifierKeys, (int)shortcutKey))
            {
                NLogService.WriteLog($"LowLevelHotkey已被占用: Modifier={modifierKeys}, Key={shortcutKey}");
                SetHelperText(helpTextBlock, Visibility.Visible);
                e.Handled = true;
                return;
            }

            SetHelperText(helpTextBlock, Visibility.Hidden);
            saveSettingsCallback?.Invoke(modifierKeys, shortcutKey);
            // Handled keeps the key from reaching the text box as typed input. Clearing focus then
            // raises LostFocus, which refreshes the display and notifies listeners.
            e.Handled = true;
            FocusManager.SetFocusedElement(this, null);
            Keyboard.ClearFocus();
        }


        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

        }

        private bool isShortcutRepeat(int modifier,int key)
        {
            var stereo_modifier = Properties.Settings.Default.StereoModifier;
            var stereo_key = Properties.Settings.Default.StereoShortcutKey;

            var stereo_repeat= (stereo_modifier==modifier&& stereo_key == key);
            if(stereo_repeat)
            {
                return true;
            }

            var stereo_parax_add_modifier = Properties.Settings.Default.StereoShortcutParaxAddModifier;
            var stereo_parax_add_key = Properties.Settings.Default.StereoShortcutParaxAdd;
            var parax_add_repeat = (stereo_parax_add_modifier == modifier && stereo_parax_add_key == key);

            if(parax_add_repeat)
            {
                return true;
            }

            var stereo_parax_subtract_modifier = Properties.Settings.Default.StereoShortcutParaxSubtractModifier;
            var stereo_parax_subtract_key = Properties.Settings.Default.StereoShortcutParaxSubtract;
            var parax_subtract_repeat = (stereo_parax_subtract_modifier == modifier && stereo_parax_subtract_key == key);

            if (parax_subtract_repeat)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Modifier 9 with any positive key is accepted without a probe. Otherwise the pair is
        /// registered under a fixed probe id with no window handle and released at once. A false
        /// from RegisterHotKey, or any exception, counts as unavailable.
        /// </summary>
        private bool isShortcutCanbeRegister(int modifier, int key)
        {
            try
            {
                // 特殊处理 TAB 键（虚拟键码 9）
                if (modifier == 0x0009 && key > 0)
                {
                    return true;
                }
            
                // 尝试注册快捷键（使用临时ID）
                bool success = User32.RegisterHotKey(
                    IntPtr.Zero,
                    9999, // 临时ID
                    (uint)modifier,
                    (uint)key
                );

                if (success)
                {
                    // 立即取消注册
                    User32.UnregisterHotKey(IntPtr.Zero, 9999);
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        private bool isLowLevelHotkeyCanbeRegister(int modifier, int key)
        {
            // Reads the hook from the application's main window. If that window has no hook, the
            // pair counts as free; note that the key is passed first.
            var hotkey = (Application.Current.MainWindow as MainWindow)._hotkey;
            
            var result = hotkey?.IsHotkeyRegistered(key, modifier);
            if (result == true)
            {
                return false;
            }

            return true;
        }

        private string GetKeyDisplayString(int virtualKey)
        {
            // Converts a stored virtual-key code to a WPF Key, so saved settings and live key
            // presses share one naming table.
            var key = KeyInterop.KeyFromVirtualKey(virtualKey);
            return GetKeyDisplayString(key);
        }

        private string GetKeyDisplayString(Key key)
        {
            // OEM keys map to a symbol, in some cases the shifted one, as Oem2 shows "?". Keys not
            // listed fall to the enum name, so F5 gives "F5", A gives "A" and NumPad5 gives
            // "NumPad5".
            switch (key)
            {
                // 符号按键
                case Key.OemComma: return ",";
                case Key.OemPeriod: return ".";
                case Key.Oem2: return "?";
                case Key.Oem1: return ";";
                case Key.Oem7: return "'";
                case Key.Oem4: return "[";
                case Key.Oem6: return "]";
                case Key.Oem5: return "|";
                case Key.OemMinus: return "-";
                case Key.OemPlus: return "+";
                case Key.Oem3: return "~";

                // 数字键
                case Key.D0: return "0";
                case Key.D1: return "1";
                case Key.D2: return "2";
                case Key.D3: return "3";
                case Key.D4: return "4";
                case Key.D5: return "5";
                case Key.D6: return "6";
                case Key.D7: return "7";
                case Key.D8: return "8";
                case Key.D9: return "9";

                // 功能键
                case Key.Space: return "Space";
                case Key.Return: return "Enter";
                case Key.Escape: return "Esc";
                case Key.Back: return "Backspace";
                case Key.Tab: return "Tab";
                case Key.Capital: return "CapsLock";

                // 导航键
                case Key.Prior: return "PageUp";
                case Key.Next: return "PageDown";
                case Key.End: return "End";
                case Key.Home: return "Home";
                case Key.Left: return "←";
                case Key.Up: return "↑";
                case Key.Right: return "→";
                case Key.Down: return "↓";
                case Key.Insert: return "Insert";
                case Key.Delete: return "Delete";

                // 锁定键
                case Key.NumLock: return "NumLock";
                case Key.Scroll: return "ScrollLock";

                // 媒体键
                case Key.BrowserBack: return "BrowserBack";
                case Key.BrowserForward: return "BrowserForward";
                case Key.BrowserRefresh: return "BrowserRefresh";
                case Key.BrowserStop: return "BrowserStop";
                case Key.BrowserSearch: return "BrowserSearch";
                case Key.BrowserFavorites: return "BrowserFavorites";
                case Key.BrowserHome: return "BrowserHome";
                case Key.VolumeMute: return "VolumeMute";
                case Key.VolumeDown: return "VolumeDown";
                case Key.VolumeUp: return "VolumeUp";
                case Key.MediaNextTrack: return "NextTrack";
                case Key.MediaPreviousTrack: return "PrevTrack";
                case Key.MediaStop: return "MediaStop";
                case Key.MediaPlayPause: return "PlayPause";
                case Key.LaunchMail: return "Mail";
                case Key.SelectMedia: return "SelectMedia";
                case Key.LaunchApplication1: return "App1";
                case Key.LaunchApplication2: return "App2";

                // 其他
                case Key.Oem102: return "\\"; // ISO 键盘
                case Key.Add: return "+"; // 小键盘加号
                case Key.Subtract: return "-"; // 小键盘减号

                default:
                    // 处理字母键和功能键
                    if (key >= Key.D0 && key <= Key.D9)
                        return key.ToString();

                    if (key >= Key.A && key <= Key.Z)
                        return key.ToString();

                    if (key >= Key.F1 && key <= Key.F12)
                        return key.ToString();
                    return key.ToString();
            }
        }

        /// <summary>
        /// Maps a Win32 modifier flag to a label, with 9 labelled Tab as elsewhere here. Any other
        /// value, including a combination such as 3, is shown as "Ctrl".
        /// </summary>
        private string GetModifierString(int keyValue)
        {
            // Alt键：值1
            if (keyValue == 1)
                return "Alt";

            // Shift键：值4
            if (keyValue == 4)
                return "Shift";

            // Ctrl键：值2
            if (keyValue == 2)
                return "Ctrl";

            // Win键：值8
            if (keyValue == 8)
                return "Windows";

            if (keyValue == 9)
                return "Tab";

            return "Ctrl";
        }

        /// <summary>
        /// This is the inverse of the index-to-flag mapping in ProcessShortcutKey: 2 gives 0, 1
        /// gives 1 and 9 gives 2. Anything else, such as Shift (4), gives -1 and clears the
        /// dropdown selection.
        /// </summary>
        private int GetModifierIndex(int modifierKeys)
        {
            if (modifierKeys == 2)
            {
                return 0;
            }
            if (modifierKeys == 1)
            {
                return 1;
            }
            if (modifierKeys == 9)
            {
                return 2;
            }
            return -1;
        }

        /// <summary>
        /// Index 1 maps to "npu", 2 to "gpu", and anything else, -1 included, to "auto". The
        /// comparison with the stored string is case-sensitive, unlike the lower-case match used
        /// when the window loads.
        /// </summary>
        private void infer_device_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var newDevice = (sender as ComboBox).SelectedIndex;

            string device;

            if (newDevice == 1)
            {
                device = "npu";
            } else if (newDevice == 2)
            {
                device = "gpu";
            }
            else
            {
                device = "auto";
            }
            if (device!=Properties.Settings.Default.InferenceDevice)
            {
                Properties.Settings.Default.InferenceDevice = device;

                InferDeviceChanged?.Invoke();
            }
        }
    }
}
