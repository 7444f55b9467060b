/*
 * Runs a countdown timer window that displays hours, minutes and seconds. Starting fixes an end
 * time on the wall clock, and a 100 ms tick recomputes the remaining time from it. When the
 * remaining time reaches zero, a second timer double-beeps every 800 ms until the start button,
 * reset, a preset or a custom time stops it. The start button pauses, resumes or silences the
 * alarm depending on _isAlarming and _isRunning. Every click and alarm beep runs Console.Beep on
 * the thread pool.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Timer_Plugin
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Ticks every 100 ms, but each tick reads the clock against _endTime rather than
        /// subtracting the interval, so late ticks cause no drift.
        /// </summary>
        private readonly DispatcherTimer _timer;
        private readonly DispatcherTimer _alarmTimer;
        /// <summary>
        /// Holds the countdown while stopped or paused; one minute is also the value that reset
        /// restores.
        /// </summary>
        private TimeSpan _remainingTime = TimeSpan.FromMinutes(1);
        private bool _isRunning;
        private bool _isAlarming;

        public MainWindow()
        {
            InitializeComponent();

            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };

            _timer.Tick += Timer_Tick;

            _alarmTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(800)
            };

            _alarmTimer.Tick += AlarmTimer_Tick;

            UpdateTimerDisplay();
        }

        private void StartButton_Click(object sender, RoutedEventArgs e)
        {
            PlayClickSound();

            // Checked before the running state because the countdown has already stopped when the
            // alarm sounds, so this press only silences the alarm.
            if (_isAlarming)
            {
                StopAlarm();
                return;
            }

            if (_isRunning)
            {
                PauseTimer();
            }
            else
            {
                StartTimer();
            }
        }

        private void StartTimer()
        {
            // After an alarm the remaining time is zero, so start does nothing until reset, a
            // preset or a custom time loads a new duration.
            if (_remainingTime <= TimeSpan.Zero)
            {
                return;
            }

            // For example, 60 seconds remaining at 12:00:00 gives an end time of 12:01:00.
            _endTime = DateTime.Now + _remainingTime;
            _isRunning = true;
            _timer.Start();
            StartButton.Content = "一時停止";
        }

        private void PauseTimer()
        {
            // If a pause lands after the end time but before the next tick, the difference is
            // negative and is clamped to zero.
            _remainingTime = _endTime - DateTime.Now;

            if (_remainingTime < TimeSpan.Zero)
            {
                _remainingTime = TimeSpan.Zero;
            }

            _isRunning = false;
            _timer.Stop();
            StartButton.Content = "再開";
            UpdateTimerDisplay();
        }

        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            PlayClickSound();

            if (_isAlarming)
            {
                StopAlarm();
            }

            _timer.Stop();
            _isRunning = false;
            _remainingTime = TimeSpan.FromMinutes(1);
            StartButton.Content = "開始";
            UpdateTimerDisplay();
        }

        private void PresetButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button)
            {
                return;
            }

            PlayClickSound();

            // The button's Tag holds the minutes, for example a Tag of "5" gives a five-minute
            // countdown; a Tag that is not an integer ignores the click.
            if (!int.TryParse(button.Tag?.ToString(), out int minutes))
            {
                return;
            }

            if (_isAlarming)
            {
                StopAlarm();
            }

            _timer.Stop();
            _isRunning = false;
            _remainingTime = TimeSpan.FromMinutes(minutes);
            StartButton.Content = "開始";
            UpdateTimerDisplay();
        }

        private void SetTimeButton_Click(object sender, RoutedEventArgs e)
        {
            PlayClickSound();

            bool hoursOk = int.TryParse(HoursInput.Text.Trim(), out int hours);
            bool minutesOk = int.TryParse(MinutesInput.Text.Trim(), out int minutes);
            bool secondsOk = int.TryParse(SecondsInput.Text.Trim(), out int seconds);

            // Fields above 59 are accepted because TimeSpan normalizes them: 0 hours, 90 minutes
            // and 0 seconds becomes 1:30:00.
            if (!hoursOk || !minutesOk || !secondsOk || hours < 0 || minutes < 0 || seconds < 0)
            {
                MessageBox.Show(
                    "時間は半角の0以上の数値で入力してください。",
                    "入力エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            TimeSpan newTime = new TimeSpan(hours, minutes, seconds);

            if (newTime <= TimeSpan.Zero)
            {
                MessageBox.Show(
                    "1秒以上の時間を設定してください。",
                    "入力エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (_isAlarming)
            {
                StopAlarm();
            }

            _timer.Stop();
            _isRunning = false;
            _remainingTime = newTime;
            StartButton.Content = "開始";
            UpdateTimerDisplay();
        }

        /// <summary>
        /// Only meaningful while running; StartTimer sets it, and PauseTimer and Timer_Tick read
        /// it.
        /// </summary>
        private DateTime _endTime;

        private void Timer_Tick(object? sender, EventArgs e)
        {
            _remainingTime = _endTime - DateTime.Now;

            // The alarm starts on the first tick at or past the end time, up to about 100 ms late.
            if (_remainingTime <= TimeSpan.Zero)
            {
                _remainingTime = TimeSpan.Zero;
                _timer.Stop();
                _isRunning = false;
                StartAlarm();
            }

            UpdateTimerDisplay();
        }

        private void PlayBeepSound()
        {
            // Console.Beep blocks for its duration, so the two 100 ms beeps and the 50 ms gap run
            // off the UI thread.
            Task.Run(() =>
            {
                Console.Beep(2000, 100);
                Thread.Sleep(50);
                Console.Beep(2000, 100);
            });
        }

        private void PlayClickSound()
        {
            Task.Run(() =>
            {
                Console.Beep(2000, 80);
            });
        }

        private void StartAlarm()
        {
            _isAlarming = true;
            StartButton.Content = "停止";

            PlayBeepSound();
            _alarmTimer.Start();
        }

        private void StopAlarm()
        {
            _alarmTimer.Stop();
            _isAlarming = false;
            StartButton.Content = "開始";
        }

        /// <summary>
        /// Fires every 800 ms while alarming; each double beep lasts about 250 ms, which leaves a
        /// pause between repeats.
        /// </summary>
        private void AlarmTimer_Tick(object? sender, EventArgs e)
        {
            PlayBeepSound();
        }

        private void UpdateTimerDisplay()
        {
            // The hours are counted in full, days included. For example, 25 hours shows as 25:00:00.
            TimerText.Text = $"{(int)_remainingTime.TotalHours:00}:{_remainingTime:mm\\:ss}";
        }
    }
}
