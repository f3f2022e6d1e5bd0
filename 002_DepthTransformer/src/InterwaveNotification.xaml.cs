/*
 * Shows a brief, click-through, topmost toast that announces the 3D side-by-side or AI mode. The
 * constructor picks the icon and localized text from the status value and starts a 1.5-second
 * fade, and the window closes itself when the fade finishes. When the native window is created, it
 * is centred on the screen that holds the main window and styled to ignore clicks and focus. Once
 * loaded, it is hidden from screen capture.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using SWF = System.Windows.Forms;

namespace DepthTransformer
{
    /// <summary>
    /// InterwaveNotification.xaml 的交互逻辑
    /// </summary>
    public partial class InterwaveNotification : Window
    {
        public InterwaveNotification(int InterWaveStatus)
        {
            InitializeComponent();
            // The fade starts in the constructor, so the 1.5 seconds count from construction, not
            // from when the window is first shown.
            var animation = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(1.5));
            animation.Completed += OpacityAnimation_Completed;
            NOTIFICATION_TIPS_BOX.BeginAnimation(Grid.OpacityProperty,animation);

            if (InterWaveStatus == (int)EventBus.LocalEnumeration.InterWaveStatus.STATUS_INTERWAVE_SBS)
            {
                NOTIFICATION_IMAGE.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Themes/images/icon_3d_sbs.png"));
                this.NOTIFICATION_TEXT.Text = this.FindResource("tips_3d_mode").ToString(); //3D SBS Mode 
            }
            else if (InterWaveStatus == (int)EventBus.LocalEnumeration.InterWaveStatus.STATUS_INTERWAVE_AI)
            {
                NOTIFICATION_IMAGE.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Themes/images/icon_2D-3D.png"));
                this.NOTIFICATION_TEXT.Text = this.FindResource("tips_ai_mode").ToString(); //AI Mode  
            }
        }

        private void OpacityAnimation_Completed(object sender, EventArgs e)
        {
            // 关闭占位窗口
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var helper = new WindowInteropHelper(this);
            WindowHelper.User32.SetWindowDisplayAffinity(helper.Handle, 0x00000011); // WDA_EXCLUDEFROMCAPTURE
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            // 锁定窗口的位置
            UpdatePosition();

            // 获取窗体句柄
            IntPtr WinHandl = new WindowInteropHelper(this).Handle;
            // 获取当前窗口的扩展样式
            int exStyle = WindowHelper.User32.GetWindowLong(WinHandl, -20);
            // 添加不激活、工具窗口、透明鼠标事件样式
            exStyle |= 0x08000000 | 0x00000080 | 0x00000020;
            // 设置窗口的扩展样式，实现鼠标穿透，既点击无响应
            WindowHelper.User32.SetWindowLong(WinHandl, -20, exStyle);

            // 置顶非激活状态
            WindowHelper.User32.SetWindowPos(WinHandl, WindowHelper.User32.HWND_TOPMOST, 0, 0, 0, 0, 0x0040 | 0x0020 | 0x0010 | 0x0002 | 0x0001);
        }

        /// <summary>
        /// Works in device pixels and converts back to WPF units; TransformFromDevice.M11 is the
        /// device-to-unit factor, about 0.667 at 150% scaling. With a 1920-pixel screen at X 0 and
        /// Width 400: 400 / 0.667 = 600 pixels, nativeX = (1920 - 600) / 2 = 660, and Left = 660 *
        /// 0.667 = 440, while Top = 70 * 0.667 ≈ 46.7. If the main window or its screen is
        /// unavailable, the markup position is kept.
        /// </summary>
        private void UpdatePosition()
        {
            // 获取父窗口句柄
            IntPtr parentHandle = IntPtr.Zero;
            var main = System.Windows.Application.Current.MainWindow;
            if (main != null)
            {
                var helper = new WindowInteropHelper(main);
                if (helper.Handle != IntPtr.Zero)
                {
                    parentHandle = helper.Handle;
                }
            }
            if (parentHandle == IntPtr.Zero)
            {
                return;
            }

            SWF.Screen mainScreen = SWF.Screen.FromHandle(parentHandle);
            if (mainScreen == null)
            {
                return;
            }

            System.Drawing.Rectangle screenBounds = mainScreen.Bounds;
            double dpiScale = 1.0;
            IntPtr handle = new WindowInteropHelper(this).Handle;
            if (handle != IntPtr.Zero)
            {
                HwndSource source = HwndSource.FromHwnd(handle);
                if (source?.CompositionTarget != null)
                {
                    dpiScale = source.CompositionTarget.TransformFromDevice.M11;
                }
            }

            double scaledWindowWidth = this.Width / dpiScale;
            double nativeX = screenBounds.X + (screenBounds.Width - scaledWindowWidth) / 2;
            // 50 + 20 places the toast 70 pixels down, lower than the 20-pixel offset the other
            // popups here use.
            int nativeY = screenBounds.Y + 50 + 20;

            this.Left = nativeX * dpiScale;
            this.Top = nativeY * dpiScale;
        }
    }
}
