/*
 * Lets the user browse, add, edit and delete dated schedule entries and yearly anniversaries, both
 * kept in one shared INI file under the application folder. ShowOrActivate keeps a single window
 * open and passes it a date. The constructor reads both lists from the file, and the Loaded
 * handler binds them to the list views and fills the form. Every save, delete or bulk delete
 * rewrites that list's section of the file, reloads the list from disk, refreshes the view and
 * clears the form. The _isUpdating and _annivIsUpdating flags stop selection and check events from
 * re-entering while the code itself fills a form.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Text;
using CydaRio.Core;

namespace CydaRio.Views
{
    /// <summary>
    /// 予定一覧・予定の追加・編集・削除専用ウィンドウ
    /// </summary>
    public partial class ScheduleWindow : Window
    {
        // シングルトンインスタンス
        private static ScheduleWindow? _instance;

        /// <summary>
        /// 指定日付を予定ウィンドウに引き継ぎ、シングルトンインスタンスを表示（または最前面に移動）する
        /// </summary>
        public static void ShowOrActivate(DateTime? initialDate = null)
        {
            // A null argument opens the window on today's date.
            DateTime targetDate = initialDate ?? DateTime.Today;

            // A window that has been closed and unloaded is no longer IsLoaded, so a fresh window
            // replaces it instead of the stale instance being reactivated.
            if (_instance == null || !_instance.IsLoaded)
            {
                // The constructor reads both lists from the INI file, so each new window starts
                // from what is on disk.
                _instance = new ScheduleWindow(targetDate);
                _instance.Show();
                // シングルトンからのモデルレス表示のたびに確実にアクティブ化する
                _instance.Activate();
            }
            else
            {
                if (_instance.WindowState == WindowState.Minimized)
                {
                    _instance.WindowState = WindowState.Normal;
                }

                // An open window keeps its list selection and data; only the date it shows moves
                // to the requested day.
                _instance._initialDate = targetDate;
                if (_instance.ScheduleCalendar != null)
                {
                    _instance.ScheduleCalendar.SelectedDate = targetDate;
                }
                // The form's date fields are set directly so they follow targetDate even when the
                // calendar is missing or its change event does not reach the form.
                _instance.SetDateToForm(targetDate);

                // 一時的に最前面化して確実に前面へ引き上げる
                _instance.Topmost = true;
                _instance.Activate();
                _instance.Topmost = false;
            }
        }

        // メインウィンドウから受け取った初期日付と、選択中の予定項目を保持
        private DateTime _initialDate;
        /// <summary>
        /// Null means the next save adds a new entry; otherwise the save edits this object in
        /// place. Because it is the same object held in _allSchedules, the change lands in the list
        /// that is written out.
        /// </summary>
        private ScheduleItem? _selectedItem = null;
        /// <summary>
        /// Checked by the calendar and list selection handlers, which return at once while it is
        /// true.
        /// </summary>
        private bool _isUpdating = false; // フォーム更新中のイベント再入防止

        // 記念日ウィンドウ用状態変数
        private AnniversaryItem? _selectedAnniversary = null;
        /// <summary>
        /// Plays the same role for the anniversary list, its form and the type radio buttons.
        /// </summary>
        private bool _annivIsUpdating = false; // 記念日フォーム更新中のイベント再入防止

        // 共有INIパスと読み込み済み予定・記念日リスト
        private readonly string _iniPath = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory,
            @"Plugins\Calendar-Plugin\calendar.ini"
        );

        /// <summary>
        /// Both lists come from the same file. Each save method rewrites the whole file and
        /// replaces only its own section.
        /// </summary>
        private List<ScheduleItem> _allSchedules = new List<ScheduleItem>();
        private List<AnniversaryItem> _anniversaries = new List<AnniversaryItem>();

        /// <summary>
        /// 予定ウィンドウの既定コンストラクタ（本日の日付で初期化）
        /// </summary>
        public ScheduleWindow() : this(DateTime.Today)
        {
        }

        /// <summary>
        /// 予定ウィンドウの新規コンストラクタ（初期日付を指定）
        /// </summary>
        public ScheduleWindow(DateTime initialDate)
        {
            InitializeComponent();
            _initialDate = initialDate.Date; // 時刻部分は破棄して日付のみ保持

            // データはここで読み込み、画面への反映は Loaded イベントで行います
            LoadSchedulesFromIni();
            // Both lists are only read here; nothing is bound to the controls until Loaded.
            LoadAnniversariesFromIni();

            // The list views and calendar are filled in the Loaded handler rather than here.
            this.Loaded += ScheduleWindow_Loaded;
        }

        /// <summary>
        /// Runs once: it binds the sorted schedule list, selects the initial date, then builds the
        /// anniversary list and its combo box items.
        /// </summary>
        private void ScheduleWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Loadedイベントを解除し、多重実行を防ぐ
            this.Loaded -= ScheduleWindow_Loaded;

            // 予定一覧をフィルタ表示
            RefreshScheduleList();

            // カレンダーの初期日付と連携
            _isUpdating = true;
            // With the flag raised, setting the calendar date does not run SelectedDatesChanged,
            // so the form is filled exactly once, by the next call.
            try
            {
                ScheduleCalendar.SelectedDate = _initialDate;
                SetDateToForm(_initialDate);
            }
            finally
            {
                _isUpdating = false;
            }

            // 記念日一覧・入力フォームを初期化
            RefreshAnniversaryList();
            // Adds items to the combo boxes without clearing them first, so it must run only once
            // per window. The handler's unsubscription above guarantees this.
            PopulateAnniversaryComboBoxes();
        }

        /// <summary>
        /// INIから予定を読み込み、変数リストに格納
        /// </summary>
        private void LoadSchedulesFromIni()
        {
            // With no file, the loader is not called and the window starts with an empty list.
            if (File.Exists(_iniPath))
            {
                _allSchedules = IniScheduleLoader.LoadSchedules(_iniPath);
            }
            else
            {
                _allSchedules = new List<ScheduleItem>();
            }
        }

        /// <summary>
        /// 変更・追加・削除された予定内容をリストで整形し、INIファイルに再書き出し保存
        /// </summary>
        private void SaveSchedulesToIni()
        {
            // Any read or write exception is caught and shown in a message box. The in-memory list
            // is left as it was.
            try
            {
                List<string> lines = new List<string>();

                // 既存のINIファイルを読み込んで [Schedules] 区間以外を残す
                if (File.Exists(_iniPath))
                {
                    // The whole file is read so that every section other than [Schedules] can be
                    // written back unchanged.
                    lines = File.ReadAllLines(_iniPath, Encoding.UTF8).ToList();
                }

                List<string> updatedLines = new List<string>();
                // Starts false, so any lines before the first section header are kept.
                bool inSchedulesSection = false;

                foreach (var line in lines)
                {
                    string trimmed = line.Trim();
                    // Any bracketed line is a section header. A header other than [Schedules] ends
                    // the skipped region.
                    if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                    {
                        if (trimmed.Equals("[Schedules]", StringComparison.OrdinalIgnoreCase))
                        {
                            inSchedulesSection = true;
                            // The old header is dropped here because a fresh one is appended after
                            // all other content.
                            continue; // セクションヘッダーは後で組み立て
                        }
                        else
                        {
                            inSchedulesSection = false;
                        }
                    }

                    // Every line inside a [Schedules] section is dropped. If the file holds that
                    // section more than once, all copies are removed and a single rebuilt one
                    // takes their place.
                    if (!inSchedulesSection)
                    {
                        updatedLines.Add(line);
                    }
                }

                // [Schedules] セクションを最終項目として作り直す
                updatedLines.Add("[Schedules]");

                // Keys are renumbered on every save in time order. With three entries, the
                // earliest becomes 0001 and the latest 0003, whatever keys they had before.
                var sortedList = _allSchedules
                    .OrderBy(s => s.ScheduledTime)
                    .ToList();

                for (int i = 0; i < sortedList.Count; i++)
                {
                    var item = sortedList[i];
                    string lineKey = (i + 1).ToString("D4");
                    // A notified entry ends in Y and any other ends in an empty field. Line breaks
                    // in the content are folded into a literal \n, with CRLF replaced first so
                    // that a\r\nb becomes a\nb rather than two escapes.
                    string isNotifiedStr = item.IsNotified ? "Y" : "";

                    // 改行文字のエスケープ確認
                    string escapedContent = item.Content.Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "\\n");

                    // "0000=yyyy/MM/dd HH:mm|contents|Y" の形式で記録
                    string lineVal = $"{lineKey}={item.ScheduledTime:yyyy/MM/dd HH:mm}|{escapedContent}|{isNotifiedStr}";
                    // An entry at 9:05 with content a\r\nb and not yet notified is written as
                    // key=yyyy/MM/dd 09:05|a\nb| with its own date in the pattern.
                    updatedLines.Add(lineVal);
                }

                // ファイル書き込み（UTF-8 BOM付き）
                var encoding = new UTF8Encoding(true);
                // Creates the plugin folder if needed, so the first save works even when neither
                // the folder nor the file exists.
                Directory.CreateDirectory(Path.GetDirectoryName(_iniPath)!);
                // Replaces the entire file, written as UTF-8 with a byte order mark.
                File.WriteAllLines(_iniPath, updatedLines, encoding);
            }
            catch (Exception ex)
            {
                MessageBox.Show("INIファイルの保存に失敗しました:\n" + ex.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// リストビューの表示を現在の保持リストと同期させる
        /// </summary>
        private void RefreshScheduleList()
        {
            var sortedList = _allSchedules
                .OrderBy(s => s.ScheduledTime)
                .ToList();

            // A new sorted list is bound each time, but it holds the same item objects as
            // _allSchedules. This is what lets the delete handler remove selected items from that
            // list.
            ScheduleListView.ItemsSource = sortedList;
        }

        /// <summary>
        /// カレンダーで日付が変更されたとき
        /// </summary>
        private void ScheduleCalendar_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns while code is filling the form, so an entry being loaded from the list is
            // not overwritten with just its date.
            if (_isUpdating) return;

            // 選択された日付をフォームの年月日に反映する
            if (ScheduleCalendar.SelectedDate.HasValue)
            {
                SetDateToForm(ScheduleCalendar.SelectedDate.Value.Date);
            }

            // カレンダーが保持したマウスキャプチャを解除する
            if (Mouse.Captured != null)
            {
                // Releases the capture the calendar keeps after a click, so the next click on
                // another control acts at once.
                Mouse.Captured.ReleaseMouseCapture();
            }
        }

        /// <summary>
        /// リストビューで予定が選択されたとき
        /// </summary>
        private void ScheduleListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdating) return;

            // Only a single selection loads the form. With zero or several entries selected, the
            // form keeps its text and the next save adds a new entry.
            if (ScheduleListView.SelectedItems.Count == 1)
            {
                _selectedItem = ScheduleListView.SelectedItem as ScheduleItem;
                if (_selectedItem != null)
                {
                    _isUpdating = true;
                    try
                    {
                        SetDateToForm(_selectedItem.ScheduledTime.Date);
                        FormHourTextBox.Text = _selectedItem.ScheduledTime.ToString("HH");
                        FormMinuteTextBox.Text = _selectedItem.ScheduledTime.ToString("mm");
                        // Setting the calendar date inside the flag skips SelectedDatesChanged, so
                        // the time and content just loaded are not touched.
                        FormContentTextBox.Text = _selectedItem.Content;

                        // カレンダーも連動させる
                        ScheduleCalendar.SelectedDate = _selectedItem.ScheduledTime.Date;
                    }
                    finally
                    {
                        _isUpdating = false;
                    }
                }
            }
            else
            {
                // With nothing or several entries selected, saving adds a new entry instead of
                // editing one.
                _selectedItem = null;
            }
        }

        /// <summary>
        /// [新規入力]ボタンのクリック
        /// </summary>
        private void NewButton_Click(object sender, RoutedEventArgs e)
        {
            ClearForm();
        }

        /// <summary>
        /// フォームをリセットし、新規入力モードにする
        /// </summary>
        private void ClearForm()
        {
            // The flag keeps UnselectAll and the field updates from re-entering the list selection
            // handler.
            _isUpdating = true;
            try
            {
                _selectedItem = null;
                ScheduleListView.UnselectAll();

                // A new entry starts on the calendar's selected day, or on today if none is
                // selected, at 09:00.
                DateTime baseDate = ScheduleCalendar.SelectedDate ?? DateTime.Today;
                SetDateToForm(baseDate);
                FormHourTextBox.Text = "09";
                FormMinuteTextBox.Text = "00";
                FormContentTextBox.Text = string.Empty;
            }
            finally
            {
                _isUpdating = false;
            }
        }

        /// <summary>
        /// 指定した日付をフォームの年月日テキストボックスにセットする
        /// </summary>
        private void SetDateToForm(DateTime date)
        {
            // Fields are zero-padded. For example, March 5 fills month 03 and day 05, and the year
            // always has four digits.
            FormYearTextBox.Text = date.Year.ToString("D4");
            FormMonthTextBox.Text = date.Month.ToString("D2");
            FormDayTextBox.Text = date.Day.ToString("D2");
        }

        /// <summary>
        /// [保存する]ボタンのクリック
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // 入力値バリデーション
            if (string.IsNullOrWhiteSpace(FormContentTextBox.Text))
            {
                MessageBox.Show("予定の内容を入力してください。", "入力チェック", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The checks run in order and stop at the first failure. Year and month are checked
            // before the day because the day limit depends on both.
            if (!int.TryParse(FormYearTextBox.Text, out int year) || year < 2000 || year > 2100)
            {
                MessageBox.Show("年は2000～2100の間で正しい4桁数値を入力してください。", "入力チェック", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!int.TryParse(FormMonthTextBox.Text, out int month) || month < 1 || month > 12)
            {
                MessageBox.Show("月は1～12の数値で入力してください。", "入力チェック", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The day limit comes from the entered year and month. For example, 29 is rejected for
            // February of a non-leap year and accepted for a leap year.
            if (!int.TryParse(FormDayTextBox.Text, out int day) || day < 1 || day > DateTime.DaysInMonth(year, month))
            {
                MessageBox.Show("指定された年・月に対応する正しい日を入力してください。", "入力チェック", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!int.TryParse(FormHourTextBox.Text, out int hour) || hour < 0 || hour > 23)
            {
                MessageBox.Show("時間は0～23の範囲で入力してください。", "入力チェック", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!int.TryParse(FormMinuteTextBox.Text, out int minute) || minute < 0 || minute > 59)
            {
                MessageBox.Show("分は0～59の範囲で入力してください。", "入力チェック", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Seconds are always zero, so the stored time is accurate to the minute.
            DateTime schedDate = new DateTime(year, month, day, hour, minute, 0);

            // 過去の日時への登録をブロック
            if (schedDate < DateTime.Now)
            {
                // Now includes seconds. Entering the current minute is rejected once that minute
                // has begun, because hh:mm:00 is already earlier than the present time.
                MessageBox.Show("過去の日時には予定を登録できません。\n現在以降の日時を指定してください。", "日時チェック", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 編集中か新規入力か
            if (_selectedItem != null)
            {
                // 既存項目の更新
                _selectedItem.ScheduledTime = schedDate;
                // The content is trimmed before storing, both here and for new entries.
                _selectedItem.Content = FormContentTextBox.Text.Trim();
                _selectedItem.IsNotified = false; // 内容が変更された場合は再度通知可能にする
            }
            else
            {
                // 新規項目の追加
                var newItem = new ScheduleItem
                {
                    ScheduledTime = schedDate,
                    Content = FormContentTextBox.Text.Trim(),
                    IsNotified = false
                };
                // The new object gets its key only when the file is written.
                _allSchedules.Add(newItem);
            }

            // ファイルに保存、リスト再読込、リスト再表示
            SaveSchedulesToIni();
            // Reloading replaces every item object with ones read back from disk, so the view
            // shows what the file holds. If the save failed, the reload brings back the file's
            // previous contents.
            LoadSchedulesFromIni();
            RefreshScheduleList();
            // Clearing last deselects the list and drops any reference to an item object that is
            // no longer used.
            ClearForm();
        }

        /// <summary>
        /// [削除する]ボタンのクリック
        /// </summary>
        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // Multiple selection is allowed here, and all selected entries are removed together
            // after one confirmation.
            var selectedItems = ScheduleListView.SelectedItems.Cast<ScheduleItem>().ToList();

            if (selectedItems.Count == 0)
            {
                MessageBox.Show("削除する予定を選択してください。", "通知", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string msg = selectedItems.Count == 1
                ? "選択した予定を削除しますか？"
                : $"選択した {selectedItems.Count} 件の予定をまとめて削除しますか？";

            if (MessageBox.Show(msg, "確認", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                foreach (var item in selectedItems)
                {
                    // The view's items are the same objects that _allSchedules holds, so each
                    // Remove finds its entry.
                    _allSchedules.Remove(item);
                }

                SaveSchedulesToIni();
                LoadSchedulesFromIni();
                RefreshScheduleList();
                ClearForm();
            }
        }

        /// <summary>
        /// [通知済みを一括削除]ボタンのクリック
        /// </summary>
        private void DeleteNotifiedButton_Click(object sender, RoutedEventArgs e)
        {
            // 通知済みの予定件数を確認
            int notifiedCount = _allSchedules.Count(s => s.IsNotified);

            // Nothing is asked and nothing is written when no entry is marked notified.
            if (notifiedCount == 0)
            {
                MessageBox.Show("削除対象となる「通知済」の予定はありません。", "通知", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // ユーザーに確認
            string msg = $"通知済みの予定（{notifiedCount}件）をすべて削除しますか？";

            if (MessageBox.Show(msg, "確認", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // 通知済みの予定をすべて削除
                _allSchedules.RemoveAll(s => s.IsNotified);

                // ファイルに保存、リスト再読込、リスト再表示
                SaveSchedulesToIni();
                // The notified entries are dropped before the save, so the rewritten section keeps
                // only the others, renumbered from 0001.
                LoadSchedulesFromIni();
                RefreshScheduleList();
                ClearForm();

                // Uses the count taken before removal, which matches what RemoveAll deleted.
                MessageBox.Show($"{notifiedCount}件の通知済み予定を削除しました。", "完了", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        #region Anniversary management methods

        /// <summary>
        /// INIから記念日を読み込みリストに格納
        /// </summary>
        private void LoadAnniversariesFromIni()
        {
            // As with schedules, a missing file gives an empty list without calling the loader.
            _anniversaries = File.Exists(_iniPath)
                ? AnniversaryIniLoader.LoadAnniversaries(_iniPath)
                : new List<AnniversaryItem>();
        }

        /// <summary>
        /// 記念日リストをINIの [Anniversaries] セクションに書き出し
        /// </summary>
        private void SaveAnniversariesToIni()
        {
            try
            {
                // Applies the same section-replacement rule as the schedule save, this time for
                // [Anniversaries], so the other sections survive.
                List<string> lines = File.Exists(_iniPath)
                    ? File.ReadAllLines(_iniPath, Encoding.UTF8).ToList()
                    : new List<string>();

                List<string> updatedLines = new List<string>();
                bool inAnnivSection = false;

                foreach (var line in lines)
                {
                    string trimmed = line.Trim();
                    if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                    {
                        // The flag is set true or false on every header line. A header for this
                        // section is skipped and its lines dropped, while any other header ends
                        // the skipped region.
                        inAnnivSection = trimmed.Equals("[Anniversaries]", StringComparison.OrdinalIgnoreCase);
                        if (inAnnivSection) continue;
                    }
                    if (!inAnnivSection)
                    {
                        updatedLines.Add(line);
                    }
                }

                updatedLines.Add("[Anniversaries]");

                // Entries are written in list order, not sorted, and their keys are renumbered
                // from 0001 on each save.
                for (int i = 0; i < _anniversaries.Count; i++)
                {
                    var item = _anniversaries[i];
                    string lineKey = (i + 1).ToString("D4");
                    string escapedContent = AnniversaryIniLoader.EscapeContent(item.Content);

                    if (item.Type == AnniversaryType.Fixed)
                    {
                        // A fixed date on March 5 is written as F|03/05| followed by the escaped
                        // content.
                        updatedLines.Add($"{lineKey}=F|{item.Month:D2}/{item.Day:D2}|{escapedContent}");
                    }
                    else
                    {
                        // The weekday is stored as its number, with Sunday as 0. The second Monday
                        // of January becomes W|1|2|1| followed by the content.
                        updatedLines.Add($"{lineKey}=W|{item.Month}|{item.WeekNumber}|{(int)item.Weekday}|{escapedContent}");
                    }
                }

                var encoding = new UTF8Encoding(true);
                Directory.CreateDirectory(Path.GetDirectoryName(_iniPath)!);
                File.WriteAllLines(_iniPath, updatedLines, encoding);
            }
            catch (Exception ex)
            {
                MessageBox.Show("記念日データの保存に失敗しました:\n" + ex.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 記念日リストビューを更新
        /// </summary>
        private void RefreshAnniversaryList()
        {
            // Sorts by month and then by content text only, so within one month an entry on the
            // 20th can come before one on the 3rd if its text sorts earlier.
            AnniversaryListView.ItemsSource = _anniversaries
                .OrderBy(a => a.Month)
                .ThenBy(a => a.Content)
                .ToList();
        }

        /// <summary>
        /// 記念日入力フォームのコンボボックス初期データを投入
        /// </summary>
        private void PopulateAnniversaryComboBoxes()
        {
            // 固定日のコンボボックスを初期化
            for (int i = 1; i <= 12; i++)
            {
                // Month and day items are plain integers, so the form reads them back through the
                // combo box Text.
                AnnivMonthComboBox.Items.Add(i);
                AnnivWeekdayMonthComboBox.Items.Add(i);
            }
            for (int i = 1; i <= 31; i++)
            {
                AnnivDayComboBox.Items.Add(i);
            }

            // 第何週・曜日のコンボボックスを初期化
            string[] weekdayNames = new[] { "日", "月", "火", "水", "木", "金", "土" };
            for (int i = 1; i <= 5; i++)
            {
                // The Tag holds the week number as an int, which is what the save handler reads
                // and what SetComboBoxByTag matches against.
                var item = new ComboBoxItem { Content = $"第{i}", Tag = i };
                AnnivWeekNumberComboBox.Items.Add(item);
            }
            for (int i = 0; i <= 6; i++)
            {
                // The array follows DayOfWeek numbering from Sunday at 0, so index i and the cast
                // (DayOfWeek)i refer to the same day.
                var item = new ComboBoxItem { Content = weekdayNames[i], Tag = (DayOfWeek)i };
                AnnivDayOfWeekComboBox.Items.Add(item);
            }
        }

        /// <summary>
        /// コンボボックスのTagに一致するアイテムを選択状態にする
        /// </summary>
        private static void SetComboBoxByTag(ComboBox comboBox, object tagValue)
        {
            // Tags are compared with Equals on boxed values. The int 2 matches the item tagged 2,
            // and a DayOfWeek matches the enum of the same value. When nothing matches, the
            // current selection is left unchanged.
            for (int i = 0; i < comboBox.Items.Count; i++)
            {
                // The items are ComboBoxItem objects, so each one is read straight from Items; its
                // container exists only once the drop-down has been opened.
                if (comboBox.Items[i] is ComboBoxItem cbItem)
                {
                    if (cbItem.Tag != null && cbItem.Tag.Equals(tagValue))
                    {
                        comboBox.SelectedIndex = i;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// 記念日リストビューの選択変更
        /// </summary>
        private void AnniversaryListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns while the form is being filled or cleared by code, so those changes do not
            // reload the form.
            if (_annivIsUpdating) return;

            if (AnniversaryListView.SelectedItems.Count == 1)
            {
                _selectedAnniversary = AnniversaryListView.SelectedItem as AnniversaryItem;
                if (_selectedAnniversary != null)
                {
                    _annivIsUpdating = true;
                    try
                    {
                        if (_selectedAnniversary.Type == AnniversaryType.Fixed)
                        {
                            FixedTypeRadio.IsChecked = true;
                            FixedInputPanel.Visibility = Visibility.Visible;
                            WeekdayInputPanel.Visibility = Visibility.Collapsed;
                        }
                        else
                        {
                            WeekdayTypeRadio.IsChecked = true;
                            FixedInputPanel.Visibility = Visibility.Collapsed;
                            WeekdayInputPanel.Visibility = Visibility.Visible;
                        }

                        // Both panels are filled whatever the type, so switching the radio button
                        // afterwards still shows the stored month in either panel.
                        AnnivMonthComboBox.Text = _selectedAnniversary.Month.ToString();
                        AnnivDayComboBox.Text = _selectedAnniversary.Day.ToString();
                        AnnivWeekdayMonthComboBox.Text = _selectedAnniversary.Month.ToString();
                        SetComboBoxByTag(AnnivWeekNumberComboBox, _selectedAnniversary.WeekNumber);
                        SetComboBoxByTag(AnnivDayOfWeekComboBox, _selectedAnniversary.Weekday);
                        AnnivContentTextBox.Text = _selectedAnniversary.Content;
                    }
                    finally
                    {
                        _annivIsUpdating = false;
                    }
                }
            }
            else
            {
                _selectedAnniversary = null;
            }
        }

        /// <summary>
        /// 記念日[新規入力]ボタンのクリック
        /// </summary>
        private void AnnivNewButton_Click(object sender, RoutedEventArgs e)
        {
            ClearAnniversaryForm();
        }

        /// <summary>
        /// 記念日[保存する]ボタンのクリック
        /// </summary>
        private void AnnivSaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(AnnivContentTextBox.Text))
            {
                MessageBox.Show("内容を入力してください。", "入力チェック", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The Weekday type is used whenever the fixed radio button is not checked, including
            // when it has no value.
            AnniversaryType type = FixedTypeRadio.IsChecked == true ? AnniversaryType.Fixed : AnniversaryType.Weekday;

            if (type == AnniversaryType.Fixed)
            {
                // Month and day are parsed from the combo box Text, so a value that is not a
                // number fails here even when it was typed in.
                if (!int.TryParse(AnnivMonthComboBox.Text, out int month) || month < 1 || month > 12)
                {
                    MessageBox.Show("月は1～12の数値を選択してください。", "入力チェック", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (!int.TryParse(AnnivDayComboBox.Text, out int day) || day < 1 || day > 31)
                {
                    MessageBox.Show("日は1～31の数値を選択してください。", "入力チェック", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // Day limits are checked against a leap year, so February 29 is a valid yearly date.
                int checkYear = 2000;
                if (day > DateTime.DaysInMonth(checkYear, month))
                {
                    MessageBox.Show("指定された月に対応する正しい日を選択してください。", "入力チェック", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (_selectedAnniversary != null)
                {
                    _selectedAnniversary.Type = type;
                    _selectedAnniversary.Month = month;
                    _selectedAnniversary.Day = day;
                    _selectedAnniversary.Content = AnnivContentTextBox.Text.Trim();
                }
                else
                {
                    _anniversaries.Add(new AnniversaryItem
                    {
                        Type = type,
                        Month = month,
                        Day = day,
                        Content = AnnivContentTextBox.Text.Trim()
                    });
                }
            }
            else
            {
                if (!int.TryParse(AnnivWeekdayMonthComboBox.Text, out int month) || month < 1 || month > 12)
                {
                    MessageBox.Show("月は1～12の数値を選択してください。", "入力チェック", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The week number comes from the selected item's Tag. With no selection the Tag is
                // null and the check below rejects it.
                var weekNumTag = (AnnivWeekNumberComboBox.SelectedItem as ComboBoxItem)?.Tag;
                if (!(weekNumTag is int weekNumber) || weekNumber < 1 || weekNumber > 5)
                {
                    MessageBox.Show("第Nは1～5の範囲で選択してください。", "入力チェック", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var weekdayTag = (AnnivDayOfWeekComboBox.SelectedItem as ComboBoxItem)?.Tag;
                // With no weekday selected, Sunday is used instead of rejecting the entry.
                DayOfWeek weekday = weekdayTag is DayOfWeek dw ? dw : DayOfWeek.Sunday;

                if (_selectedAnniversary != null)
                {
                    _selectedAnniversary.Type = type;
                    _selectedAnniversary.Month = month;
                    _selectedAnniversary.WeekNumber = weekNumber;
                    _selectedAnniversary.Weekday = weekday;
                    _selectedAnniversary.Content = AnnivContentTextBox.Text.Trim();
                }
                else
                {
                    _anniversaries.Add(new AnniversaryItem
                    {
                        Type = type,
                        Month = month,
                        WeekNumber = weekNumber,
                        Weekday = weekday,
                        Content = AnnivContentTextBox.Text.Trim()
                    });
                }
            }

            // Uses the same save, reload, refresh and clear order as schedules. If the write
            // fails, the reload restores the file's previous list.
            SaveAnniversariesToIni();
            LoadAnniversariesFromIni();
            RefreshAnniversaryList();
            ClearAnniversaryForm();
        }

        /// <summary>
        /// 記念日[削除する]ボタンのクリック
        /// </summary>
        private void AnnivDeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // The view holds the same objects as _anniversaries, so the selected items can be
            // removed from it directly.
            var selectedItems = AnniversaryListView.SelectedItems.Cast<AnniversaryItem>().ToList();

            if (selectedItems.Count == 0)
            {
                MessageBox.Show("削除する記念日を選択してください。", "通知", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string msg = selectedItems.Count == 1
                ? "この記念日を削除しますか？"
                : $"選択した {selectedItems.Count} 件の記念日をまとめて削除しますか？";

            if (MessageBox.Show(msg, "確認", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                foreach (var item in selectedItems)
                {
                    _anniversaries.Remove(item);
                }

                SaveAnniversariesToIni();
                LoadAnniversariesFromIni();
                RefreshAnniversaryList();
                ClearAnniversaryForm();
            }
        }

        /// <summary>
        /// 記念日フォームをリセット
        /// </summary>
        private void ClearAnniversaryForm()
        {
            // The flag covers UnselectAll and the radio change, so neither handler runs while the
            // form resets. The panel visibility is therefore set by hand below.
            _annivIsUpdating = true;
            try
            {
                _selectedAnniversary = null;
                AnniversaryListView.UnselectAll();

                DateTime today = DateTime.Today;
                AnnivMonthComboBox.Text = today.Month.ToString();
                AnnivDayComboBox.Text = today.Day.ToString();
                AnnivWeekdayMonthComboBox.Text = today.Month.ToString();
                // These indices are valid only after PopulateAnniversaryComboBoxes has filled the
                // items in their fixed order.
                AnnivWeekNumberComboBox.SelectedIndex = 1; // 第2
                AnnivDayOfWeekComboBox.SelectedIndex = 0; // 日曜日
                AnnivContentTextBox.Text = string.Empty;

                FixedTypeRadio.IsChecked = true;
                FixedInputPanel.Visibility = Visibility.Visible;
                WeekdayInputPanel.Visibility = Visibility.Collapsed;
            }
            finally
            {
                _annivIsUpdating = false;
            }
        }

        /// <summary>
        /// ラジオボタンの種類変更（固定日 ⇔ 特定曜日）
        /// </summary>
        private void AnniversaryTypeRadio_Checked(object sender, RoutedEventArgs e)
        {
            // While code is loading or clearing the form, the caller sets both panels itself.
            if (_annivIsUpdating) return;

            if (FixedTypeRadio.IsChecked == true)
            {
                // The null checks let the handler run even when the panel fields have not been
                // assigned yet.
                if (FixedInputPanel != null) FixedInputPanel.Visibility = Visibility.Visible;
                if (WeekdayInputPanel != null) WeekdayInputPanel.Visibility = Visibility.Collapsed;
            }
            else
            {
                if (FixedInputPanel != null) FixedInputPanel.Visibility = Visibility.Collapsed;
                if (WeekdayInputPanel != null) WeekdayInputPanel.Visibility = Visibility.Visible;
            }
        }

        #endregion
    }
}
