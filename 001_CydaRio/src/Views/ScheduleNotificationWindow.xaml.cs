/*
 * Shows a schedule notification popup with a title, multi-line body and formatted time, and plays
 * the system information sound when it is created. Once loaded it places itself at the
 * bottom-right of the work area. Clicking the window body runs an optional callback and closes the
 * window, while the close control only closes it.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;

namespace CydaRio.Views
{
    public partial class ScheduleNotificationWindow : Window
    {
        /// <summary>
        /// Null when no callback was passed, so a body click then just closes the window.
        /// </summary>
        private readonly Action? _onClickAction;
        
        // MessageBeep Win32 API for playing Windows system sounds
        [DllImport("user32.dll")]
        private static extern bool MessageBeep(uint uType);

        /// <summary>
        /// 予定通知ウィンドウを開きます。
        /// </summary>
        /// <param name="scheduleText">予定の本文</param>
        /// <param name="time">予定時刻</param>
        /// <param name="title">予定の種類に応じたタイトル（デフォルトは通常の予定通知）</param>
        /// <param name="onClickAction">通知をクリックした際のアクション</param>
        public ScheduleNotificationWindow(string scheduleText, DateTime time, string title = "📅 予定の通知", Action? onClickAction = null)
        {
            InitializeComponent();
            _onClickAction = onClickAction;

            HeaderTitleText.Text = title;
            SetScheduleText(scheduleText);
            ScheduleTimeText.Text = time.ToString("yyyy/MM/dd HH:mm");

            Loaded += ScheduleNotificationWindow_Loaded;

            // Windows標準の通知音を再生
            MessageBeep(0x00000040); // MB_ICONINFORMATION
        }

        private void SetScheduleText(string text)
        {
            ScheduleContentText.Inlines.Clear();
            
            // 単一または複数の改行コードのバリエーションを統一して分割
            string[] lines = text.Replace("\r\n", "\n").Replace("\\r\\n", "\n").Replace("\\n", "\n").Split('\n');
            
            for (int i = 0; i < lines.Length; i++)
            {
                // Breaks go between lines only, so A, empty, B gives Run A, LineBreak, LineBreak,
                // Run B.
                if (i > 0)
                {
                    ScheduleContentText.Inlines.Add(new LineBreak());
                }
                
                // 空行の場合も確実に改行を描画するため、Runを追加しない
                if (!string.IsNullOrEmpty(lines[i]))
                {
                    ScheduleContentText.Inlines.Add(new Run(lines[i]));
                }
            }
        }

        private void ScheduleNotificationWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // 画面右下に表示
            var workArea = SystemParameters.WorkArea;
            // Keeps a 10-unit margin; with a work-area right edge of 1920 and a width of 300, Left
            // is 1610.
            Left = workArea.Right - Width - 10;
            Top = workArea.Bottom - Height - 10;
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 閉じるボタンが押されていない場合のみ処理
            if (!(e.OriginalSource is System.Windows.Controls.Button) && 
                !((e.OriginalSource is System.Windows.Controls.TextBlock tb) && tb.Text == "✕"))
            {
                _onClickAction?.Invoke();
                Close();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
