/*
 * Runs a countdown dialog that, after a user-entered number of minutes, invokes a caller-supplied
 * power action callback for sleep, shutdown or reboot. A one-second DispatcherTimer takes time off
 * the remaining time. StartButton_Click moves the dialog between idle, running and paused, and
 * CancelButton_Click either resets it to idle or closes the window. One static reference per
 * action type is registered when the window loads and cleared when the countdown completes or the
 * window closes. Through those references, the static IsOpen and IsAnyTimerActive queries and the
 * per-instance IsOtherTimerActive check can see across dialogs, and a second power timer is
 * blocked while another is counting down or paused.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Text.RegularExpressions;

namespace CydaRio.Views
{
    /// <summary>
    /// Selects the title texts in SetupUI and the static slot the dialog registers in; IsOpen
    /// returns false for any value outside these three.
    /// </summary>
    public enum PowerActionType
    {
        Sleep,
        Shutdown,
        Reboot
    }

    public partial class PowerControlTimerDialog : Window
    {
        private readonly PowerActionType _actionType;
        /// <summary>
        /// Invoked once, on the tick that brings the remaining time to zero; if it throws, the
        /// message is shown in a message box and the exception goes no further.
        /// </summary>
        private readonly Action _actionCallback;
        private readonly DispatcherTimer _countdownTimer;
        /// <summary>
        /// _isRunning and _isPaused are never both true: idle has both false, running has only
        /// _isRunning, and paused has only _isPaused.
        /// </summary>
        private bool _isRunning = false;
        private bool _isPaused = false;
        /// <summary>
        /// Holds the entered minutes and is read only by UpdateCountdownDisplay while idle;
        /// ResetTimerUI puts it back to 30.
        /// </summary>
        private int _totalMinutes;
        /// <summary>
        /// Set as soon as closing starts, so from then on IsTimerActive and IsOpen report false
        /// even before the static slot is cleared.
        /// </summary>
        private bool _isClosingFlag = false;

        // 3つのタイマーの起動状態を個別に管理するための静的フラグ
        private static PowerControlTimerDialog? _instanceSleep;
        private static PowerControlTimerDialog? _instanceShutdown;
        private static PowerControlTimerDialog? _instanceReboot;

        // 現在のタイマーがアクティブ（カウントダウン中または一時停止中）か判定するパブリックプロパティ
        public bool IsTimerActive => (_isRunning || _isPaused) && !_isClosingFlag;

        // タイマー管理用
        private TimeSpan _remainingTime = TimeSpan.Zero;
        /// <summary>
        /// _remainingTime only matters while running or paused; _totalTime is the progress
        /// reference, so elapsed seconds are _totalTime minus _remainingTime.
        /// </summary>
        private TimeSpan _totalTime = TimeSpan.Zero;

        // ボタンの色定義
        private readonly SolidColorBrush _blueBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3daee9"));
        private readonly SolidColorBrush _grayBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#888888"));
        private readonly SolidColorBrush _whiteBrush = Brushes.White;
        private readonly SolidColorBrush _blackBrush = Brushes.Black;

        public PowerControlTimerDialog(PowerActionType actionType, Action actionCallback)
        {
            InitializeComponent();
            _actionType = actionType;
            _actionCallback = actionCallback;

            // 1秒ごとにカウントダウンするタイマーの初期化
            _countdownTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            // The timer is created on the UI thread, so its ticks arrive on the dispatcher and
            // CountdownTimer_Tick can update controls directly.
            _countdownTimer.Tick += CountdownTimer_Tick;

            // Closing is raised both by the Close calls in this class and when the user closes the
            // window, so the shared cleanup lives in that handler.
            this.Closing += PowerControlTimerDialog_Closing;
        }

        /// <summary>
        /// Registration in the static slot waits until Loaded, so a dialog that was constructed but
        /// never shown is not seen by IsOpen or IsAnyTimerActive.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            SetupUI();
        }

        private void SetupUI()
        {
            // Registering here overwrites any earlier dialog of the same type held in that slot.
            switch (_actionType)
            {
                case PowerActionType.Sleep:
                    this.Title = "スリープタイマー";
                    ActionTitleText.Text = "スリープタイマーを実行します。";
                    _instanceSleep = this;
                    break;
                case PowerActionType.Shutdown:
                    this.Title = "シャットダウンタイマー";
                    ActionTitleText.Text = "シャットダウンタイマーを実行します。";
                    _instanceShutdown = this;
                    break;
                case PowerActionType.Reboot:
                    this.Title = "リブートタイマー";
                    ActionTitleText.Text = "リブートタイマーを実行します。";
                    _instanceReboot = this;
                    break;
            }

            ResetTimerUI();
        }

        /// <summary>
        /// Reports true only when a dialog of the given type is registered, currently loaded and
        /// not closing.
        /// </summary>
        public static bool IsOpen(PowerActionType actionType)
        {
            return actionType switch
            {
                PowerActionType.Sleep => _instanceSleep?.IsLoaded == true && !_instanceSleep._isClosingFlag,
                PowerActionType.Shutdown => _instanceShutdown?.IsLoaded == true && !_instanceShutdown._isClosingFlag,
                PowerActionType.Reboot => _instanceReboot?.IsLoaded == true && !_instanceReboot._isClosingFlag,
                _ => false
            };
        }

        // 現在いずれかの電源タイマー（カウントダウン中や一時停止中）が実行中かを判定する公開メソッド
        public static bool IsAnyTimerActive()
        {
            // An empty slot counts as inactive, and a paused timer counts as active because
            // IsTimerActive includes _isPaused.
            return (_instanceSleep?.IsTimerActive ?? false) ||
                   (_instanceShutdown?.IsTimerActive ?? false) ||
                   (_instanceReboot?.IsTimerActive ?? false);
        }

        // 自分自身のタイマー「以外」が起動中かどうか判定する汎用ヘルパー
        private bool IsOtherTimerActive()
        {
            // The dialog's own type is skipped so it never blocks itself; for example, a paused
            // sleep dialog that resumes checks only the shutdown and reboot slots.
            if (_actionType != PowerActionType.Sleep && _instanceSleep?.IsTimerActive == true) return true;
            if (_actionType != PowerActionType.Shutdown && _instanceShutdown?.IsTimerActive == true) return true;
            if (_actionType != PowerActionType.Reboot && _instanceReboot?.IsTimerActive == true) return true;
            
            return false;
        }

        // テキスト入力を半角数字のみに制限
        private void MinutesInput_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Marks the typed text as handled, which keeps it out of the box, whenever it holds
            // anything but ASCII digits; the range check in StartButton_Click still rejects empty
            // or out-of-range text.
            Regex regex = new Regex("^[0-9]*$");
            e.Handled = !regex.IsMatch(e.Text);
        }

        private void MinutesInput_GotFocus(object sender, RoutedEventArgs e)
        {
            // フォーカスを得たときにテキストを全選択（数値をすぐ上書きできるように）
            MinutesInput?.SelectAll();
        }

        private void StartButton_Click(object sender, RoutedEventArgs e)
        {
            // One button cycles three states: running goes to paused, paused goes back to running,
            // and idle starts a new countdown.
            if (_isRunning)
            {
                // ★ 実行中 → 一時停止
                _countdownTimer.Stop();
                _isRunning = false;
                _isPaused = true;

                // Pausing leaves _remainingTime as it is, so resuming continues from the same
                // second; the button turns blue again to read as resume.
                StartButton.Content = "再開";
                StartButton.Background = _blueBrush;
                StartButton.Foreground = _whiteBrush;
                
                StatusText.Text = "一時停止中…";

                // 一時停止中はキャンセルボタンを「キャンセル」ボタンに再度変更する
                CancelButton.Content = "キャンセル"; 
            }
            else if (_isPaused)
            {
                // ★ 一時停止中 → 再開
                // 重複・多重起動防止チェック
                if (IsOtherTimerActive())
                {
                    // Resuming is refused while another type's timer is running or paused, and
                    // this dialog stays paused.
                    MessageBox.Show("他の電源タイマーが既に実行中です。\n重複して実行することはできません。", 
                        "タイマーエラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                _isRunning = true;
                _isPaused = false;

                StartButton.Content = "一時停止";
                StartButton.Background = _grayBrush;
                StartButton.Foreground = _blackBrush;
                
                StatusText.Text = "タイマー実行中…";
                
                CancelButton.Content = "キャンセル";

                _countdownTimer.Start();
            }
            else
            {
                // ★ 停止中 → 開始
                // 重複・多重起動防止チェック
                if (IsOtherTimerActive())
                {
                    MessageBox.Show("別の電源タイマーが既に実行中または一時停止中です。\n複数のタイマーを同時に実行することはできません。", 
                        "実行不可", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // 入力値のバリデーション (1〜999)
                string inputText = MinutesInput.Text.Trim();
                // TryParse fails on empty text, so blank input and values such as 0 or 1000 all
                // end up here; 999 minutes, the largest allowed, displays as 16:39:00.
                if (!int.TryParse(inputText, out int minutes) || minutes < 1 || minutes > 999)
                {
                    MessageBox.Show("1～999分の範囲で入力してください。", 
                        "入力エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                    
                    MinutesInput?.Focus();
                    return;
                }

                _totalMinutes = minutes;
                _totalTime = TimeSpan.FromMinutes(minutes);
                // A fresh start always begins from the full time and drops any remainder from an
                // earlier run.
                _remainingTime = _totalTime;
                
                _isRunning = true;
                _isPaused = false;

                MinutesInput.IsEnabled = false;
                ProgressBar.Visibility = Visibility.Visible;
                // The bar counts elapsed seconds up to the total, for example a maximum of 1800
                // for 30 minutes.
                ProgressBar.Maximum = _totalTime.TotalSeconds;
                ProgressBar.Value = 0;

                StatusText.Text = "タイマー実行中…";

                StartButton.Content = "一時停止";
                StartButton.Background = _grayBrush;
                StartButton.Foreground = _blackBrush;
                CancelButton.Content = "キャンセル";

                _countdownTimer.Start();
                // Called right after Start so the full time, such as 00:30:00, shows before the
                // first tick one second later.
                UpdateCountdownDisplay();
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling an active countdown returns the dialog to idle with the input reset to 30
            // minutes rather than closing it; only a Cancel while idle closes the window.
            if (_isRunning || _isPaused)
            {
                // 実行中または一時停止中なら、リセットして待機状態に戻る
                StopTimer();
                ResetTimerUI();
            }
            else
            {
                // 待機中なら単にウィンドウを閉じる
                this.Close();
            }
        }

        private void CountdownTimer_Tick(object? sender, EventArgs e)
        {
            // Each tick removes one second, so a 1-minute timer fires on the 60th tick; time spent
            // paused is not counted because the timer is stopped then.
            _remainingTime = _remainingTime.Subtract(TimeSpan.FromSeconds(1));

            if (_remainingTime <= TimeSpan.Zero)
            {
                // Stopping the timer and clearing the flags before the callback means no later
                // tick can invoke the action again, and IsTimerActive is already false while it
                // runs.
                _countdownTimer.Stop();
                _isRunning = false;
                _isPaused = false;

                _remainingTime = TimeSpan.Zero;
                CountdownText.Text = "00:00:00";
                ProgressBar.Value = ProgressBar.Maximum;

                // タイマー終了状態に切り替え
                StatusText.Text = "実行中…";
                MinutesInput.IsEnabled = false;
                // All controls are disabled so the user cannot restart or cancel while the
                // callback runs.
                StartButton.IsEnabled = false;
                CancelButton.IsEnabled = false;

                try
                {
                    _actionCallback?.Invoke();
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"電源操作の実行中にエラーが発生しました:\n{ex.Message}", 
                        "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                }

                // The slot is cleared before Close; the Closing handler clears it again, which
                // changes nothing further.
                ClearInstance();
                this.Close();
            }
            else
            {
                UpdateCountdownDisplay();
                
                // Progress is elapsed time: after 15 ticks of a 1-minute timer, 45 seconds remain,
                // giving a value of 15 out of 60.
                double elapsedSeconds = (_totalTime - _remainingTime).TotalSeconds;
                ProgressBar.Value = Math.Max(0, elapsedSeconds);
            }
        }

        private void PowerControlTimerDialog_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // The flag is set first so external queries stop treating this dialog as open or
            // active from this point on.
            _isClosingFlag = true;
            StopTimer();
            ClearInstance();
        }

        /// <summary>
        /// Stops the countdown and returns the flags to idle without touching the controls; callers
        /// that need the idle view also call ResetTimerUI.
        /// </summary>
        private void StopTimer()
        {
            _countdownTimer.Stop();
            _isRunning = false;
            _isPaused = false;
        }

        private void ResetTimerUI()
        {
            // Idle always restarts from 30 minutes, discarding whatever the user had typed.
            MinutesInput.Text = "30";
            _totalMinutes = 30;
            _totalTime = TimeSpan.FromMinutes(30);

            MinutesInput.IsEnabled = true;
            StartButton.IsEnabled = true;
            
            StartButton.Content = "開始";
            StartButton.Background = _blueBrush;
            StartButton.Foreground = _whiteBrush;

            CancelButton.IsEnabled = true;
            CancelButton.Content = "閉じる";

            ProgressBar.Visibility = Visibility.Collapsed;
            ProgressBar.Value = 0;

            // リセット時のテキスト更新
            StatusText.Text = "開始ボタンをクリックしてタイマーを実行します。";

            // Both flags are false whenever this runs from SetupUI or after StopTimer, so the
            // display shows _totalMinutes, that is 00:30:00.
            UpdateCountdownDisplay();
        }

        /// <summary>
        /// Empties only the slot for this dialog's own type.
        /// </summary>
        private void ClearInstance()
        {
            switch (_actionType)
            {
                case PowerActionType.Sleep:
                    _instanceSleep = null;
                    break;
                case PowerActionType.Shutdown:
                    _instanceShutdown = null;
                    break;
                case PowerActionType.Reboot:
                    _instanceReboot = null;
                    break;
            }
        }

        private void UpdateCountdownDisplay()
        {
            // While idle, the full configured time is shown instead of the remainder.
            var displayTime = (_isRunning || _isPaused) ? _remainingTime : TimeSpan.FromMinutes(_totalMinutes);
            
            // Negative spans clamp to zero before the split into hours, minutes and seconds; 5400
            // seconds becomes 01:30:00.
            int totalSeconds = (int)Math.Max(0, displayTime.TotalSeconds);
            int hours = totalSeconds / 3600;
            int minutes = (totalSeconds % 3600) / 60;
            int seconds = totalSeconds % 60;

            CountdownText.Text = $"{hours:D2}:{minutes:D2}:{seconds:D2}";
        }
    }
}
