/*
 * Shows a small topmost overlay that reports face-tracking state with a coloured mark and an
 * optional localized message. When its native window is created, it moves 5 units below its
 * owner's top edge and is styled so that it ignores clicks and does not take focus. Once loaded,
 * it is hidden from screen capture and set to state -1. Callers then push states through
 * UpdateNotifucation, which redraws only when the state differs from the last one shown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using SWF = System.Windows.Forms;

namespace DepthTransformer
{
    /// <summary>
    /// FaceTrackingNotification.xaml 的交互逻辑
    /// </summary>
    public partial class FaceTrackingNotification : Window
    {
        /// <summary>
        /// Starts at -99, so the first call with any other state, such as the -1 sent from
        /// Window_Loaded, passes the change check and redraws.
        /// </summary>
        private int faceTrackingState = -99;    //last state
        public FaceTrackingNotification()
        {
            InitializeComponent();
        }

        // 
        // Summary:
        //     移动窗口到目标处
        // 参数:
        //   sender:
        //     Set this window
        //     
        //   e:
        //     参数
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            // Owner must be assigned before the window is shown, because it is read here while the
            // native window is created; only the vertical position is taken from it.
            Top = Owner.Top + 5;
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

        private struct STYLESTRUCT
        {
            public Int32 StyleOld { get; set; }
            public Int32 StyleNew { get; set; }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var helper = new WindowInteropHelper(this);
            WindowHelper.User32.SetWindowDisplayAffinity(helper.Handle, 0x00000011); // WDA_EXCLUDEFROMCAPTURE
            UpdateNotifucation(-1);
        }

        public void UpdateNotifucation(int current_state)
        {
            // Repeated reports of the same state are ignored, so the resource lookups and brush
            // changes run only on a transition; a run such as A, A, B redraws twice.
            if (this.faceTrackingState != current_state)
            {
                switch (current_state)
                {
                    case MessageId.SDSOLER_INVALID:
                        {
                            this.Prompt_Mark.Background = Brushes.Orange; //Doing
                            this.Prompt.Text = string.Empty;
                            break;
                        }
                    case MessageId.SDSOLER_START:
                        {
                            this.Prompt_Mark.Background = Brushes.Orange;
                            this.Prompt.Text = this.FindResource("tips_launch_eye_tracking").ToString(); //FindResource
                            break;
                        }
                    case MessageId.SDSOLER_TRACKING:
                        {
                            this.Prompt_Mark.Background = Brushes.Green; //complete
                            this.Prompt.Text = string.Empty;
                            break;
                        }
                    case MessageId.SDSOLER_CLOSE_DISTANCE:
                        {
                            this.Prompt_Mark.Background = Brushes.Orange; //Doing
                            this.Prompt.Text = this.FindResource("msg_too_close_warning").ToString();
                            break;
                        }
                    case MessageId.SDSOLER_FAR_DISTANCE:
                        {
                            this.Prompt_Mark.Background = Brushes.Orange; //Doing.
                            this.Prompt.Text = this.FindResource("msg_too_far_warning").ToString();
                            break;
                        }
                    // Any state not listed clears the mark to transparent and empties the text,
                    // which hides the prompt.
                    default:
                        {
                            this.Prompt_Mark.Background = Brushes.Transparent;
                            this.Prompt.Text = string.Empty;
                            break;
                        }
                }
                // Stored only after a redraw, so the next call compares against what is actually
                // on screen.
                this.faceTrackingState = current_state;
            }
        }
    }
}
