/*
 * Shows the missed schedule items in a popup near the bottom-right corner of the work area.
 * Clicking anywhere on the window runs NotificationToggle.ExecuteLaunchPath and then closes the
 * window. The close button marks its click handled, so it only closes the window.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using CydaRio.Core;

namespace CydaRio.Views
{
    public partial class MissedSchedulesWindow : Window
    {
        public MissedSchedulesWindow(List<ScheduleItem> missedItems)
        {
            InitializeComponent();

            // 見逃している項目を表示リストにバインド
            MissedItemsControl.ItemsSource = missedItems;
            // Positioning waits for Loaded so that it uses the window's laid-out Width and Height.
            Loaded += MissedSchedulesWindow_Loaded;
        }

        private void MissedSchedulesWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // 画面右下の隅に配置
            var workingArea = SystemParameters.WorkArea;
            Left = workingArea.Right - Width - 10; // 右端から10px
            Top = workingArea.Bottom - Height - 10; // 下端から10px
        }

        private void Window_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // ウィンドウ全体をクリックすると、起動パスを実行
            NotificationToggle.ExecuteLaunchPath();
            Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true; // 親の MouseLeftButtonUp が起動処理に伝播するのを阻止
            Close();
        }
    }
}
