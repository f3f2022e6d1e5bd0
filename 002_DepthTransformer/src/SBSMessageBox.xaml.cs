/*
 * Shows a click-through, topmost strip across the top of the screen that repeats the parallax
 * intensity and zero-plane values on a left and a right set of controls. Callers use the shared
 * Instance and call UpdateProgress; each update shows the window under the given owner and
 * restarts a three-second timer. When the timer expires, the CloseAnimation storyboard plays.
 * Closing the window clears the shared reference so that a later update builds a new one.
 */
using DepthTransformer.WindowHelper;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using SWF = System.Windows.Forms;

namespace DepthTransformer
{
    /// <summary>
    /// SBSMessageBox.xaml 的交互逻辑
    /// </summary>
    public partial class SBSMessageBox : Window
    {
        /// <summary>
        /// Shared window, recreated on the next Instance access after Window_Closed sets this to
        /// null, because a closed window cannot be reopened.
        /// </summary>
        private static SBSMessageBox _SBSMessageBoxDialog;
        public static SBSMessageBox Instance
        {
            get
            {
                if (_SBSMessageBoxDialog == null)
                {
                    _SBSMessageBoxDialog = new SBSMessageBox();
                }
                return _SBSMessageBoxDialog;
            }
        }
        /// <summary>
        /// Each show replaces this source after cancelling it, so only the newest update can start
        /// the fade.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        public SBSMessageBox()
        {
            InitializeComponent();
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            // 锁定窗口的位置
            UpdatePosition();

            // 获取窗体句柄
            IntPtr WinHandl = new WindowInteropHelper(this).Handle;
            // 获取当前窗口的扩展样式
            int exStyle = User32.GetWindowLong(WinHandl, -20);
            // 添加不激活、工具窗口、透明鼠标事件样式
            exStyle |= 0x08000000 | 0x00000080 | 0x00000020;
            // 设置窗口的扩展样式，实现鼠标穿透，既点击无响应
            User32.SetWindowLong(WinHandl, -20, exStyle);

            // 置顶非激活状态
            User32.SetWindowPos(WinHandl, User32.HWND_TOPMOST, 0, 0, 0, 0, 0x0040 | 0x0020 | 0x0010 | 0x0002 | 0x0001);
        }

        // 
        // Summary:
        //     更新进度条数值
        public void UpdateProgress(Window window, int value, int value2)
        {
            // Must run first, because it cancels any earlier timer and resets opacity before the
            // values change.
            ShowMessage(window);

            // Both sides receive the same value, so the left and right sliders and labels always
            // match.
            Left_parax_intensity.Value = value;
            Right_parax_intensity.Value = value;
            this.Left_parax_value.Text = value.ToString();
            this.Right_parax_value.Text = value.ToString();

            this.Left_zero_plane_intensity.Value = value2;
            Right_zero_plane_intensity.Value = value2;
            this.Left_zero_plane_value.Text = value2.ToString();
            this.Right_zero_plane_value.Text = value2.ToString();

        }

        private void OpacityAnimation_Completed(object sender, EventArgs e)
        {
            // 关闭占位窗口
            Close();
        }

        // 展示窗口操作
        private void ShowMessage(Window window)
        {
            // 取消之前的操作（如文本闪烁）以及重置文本透明度
            CancelPreviousOperation();
            Container.Opacity = 1;

            // 展示窗口
            // 设置ParallaxAdjustWindow父窗口，使得ParallaxAdjustWindow窗口与MyMessageBox窗口互斥
            Owner = window;
            this.Show();

            // 延时三秒后，执行退出动画
            // 使用CancellationToken来处理取消操作
            System.Threading.Tasks.Task.Delay(3000, _cancellationTokenSource.Token).ContinueWith(t =>
            {
                if (!t.IsCanceled)
                {
                    // 在这里执行任务
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        ((Storyboard)this.Resources["CloseAnimation"]).Begin(Container, true);
                    }));
                }
            });

        }
        /// <summary>
        /// Stops a fade in progress, and swaps the cancelled source for a new one because a
        /// cancelled source stays cancelled and would end the next timer at once.
        /// </summary>
        private void CancelPreviousOperation()
        {
            // 取消任务并停止之前的文本闪烁操作
            _cancellationTokenSource.Cancel();
            _cancellationTokenSource = new CancellationTokenSource();
            ((Storyboard)this.Resources["CloseAnimation"]).Stop(Container);
        }

        private void CloseAnimation_Completed(object sender, EventArgs e)
        {
            // 关闭占位窗口
            Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            _SBSMessageBoxDialog = null;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var helper = new WindowInteropHelper(this);
            WindowHelper.User32.SetWindowDisplayAffinity(helper.Handle, 0x00000011);
        }

        /// <summary>
        /// Stretches the window across the full width of the screen that holds the main window and
        /// pins it to that screen's top-left corner. Bounds are in device pixels and M11 converts
        /// them to WPF units: at 150% scaling (factor ≈ 0.667), a 1920-pixel screen at X 0 gives
        /// Left 0 and Width 1280. If the main window or its screen is unavailable, the markup size
        /// and position stay.
        /// </summary>
        private void UpdatePosition()
        {
            // 获取父窗口句柄
            IntPtr parentHandle = IntPtr.Zero;
            var main = Application.Current.MainWindow;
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

            SWF.Screen mainScreen = System.Windows.Forms.Screen.FromHandle(parentHandle);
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

            int nativeWidth = screenBounds.Width;
            int nativeX = screenBounds.X;
            int nativeY = screenBounds.Y;

            this.Left = nativeX * dpiScale;
            this.Top = nativeY * dpiScale;
            this.Width = nativeWidth * dpiScale;
        }


    }
}
