/*
 * Shows a short text message centred near the top of the screen that holds the main window, then
 * fades it out over a chosen time and closes itself. The main window becomes its owner at
 * construction, and SetContent fills in the text. When the native window is created, it is
 * positioned and hidden from screen capture.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using Forms = System.Windows.Forms;

namespace DepthTransformer
{
    /// <summary>
    /// MyMessageBox.xaml 的交互逻辑
    /// </summary>
    public partial class MyMessageBox : Window
    {
        /// <summary>
        /// seconds sets the fade length; the fade begins here, so any time spent before Show counts
        /// toward it.
        /// </summary>
        public MyMessageBox(double seconds = 1.5)
        {
            InitializeComponent();
            Owner = System.Windows.Application.Current.MainWindow;

            var animation = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(seconds));
            animation.Completed += OpacityAnimation_Completed;
            TIPS_BOX.BeginAnimation(UIElement.OpacityProperty, animation);
        }

        private void OpacityAnimation_Completed(object sender, EventArgs e) 
        {
            // 关闭占位窗口
            Close();
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            // 锁定MyMessageBox窗口的位置
            UpdatePosition();

            var helper = new WindowInteropHelper(this);
            WindowHelper.User32.SetWindowDisplayAffinity(helper.Handle, 0x00000011); // WDA_EXCLUDEFROMCAPTURE
        }

        public void SetContent(string content)
        {
            this.TIPS_TEXT.Text = content;
        }

        /// <summary>
        /// Converts the window width to device pixels by dividing by the M11 factor, centres it
        /// inside the screen bounds, then scales back. For example, a 1920-pixel screen with Width
        /// 300 at factor 0.5 gives 600 pixels, X 660 and Left 330. If the main window has no handle
        /// yet, the method returns and keeps the markup position.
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

            Forms.Screen mainScreen = Forms.Screen.FromHandle(parentHandle);
            if (mainScreen == null)
            {
                return;
            }

            Rectangle screenBounds = mainScreen.Bounds;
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
            int nativeY = screenBounds.Y + 20;

            this.Left = nativeX * dpiScale;
            this.Top = nativeY * dpiScale;
        }
 
    }
}
