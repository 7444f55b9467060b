/*
 * Lets the user find internet radio stations through RadioBrowserService and return one as a
 * playlist entry. The service is initialized once the window loads. Preset buttons search by tag
 * and by name at the same time and merge the two lists, while the search box searches by name
 * only. Picking a station with the add button or a double-click stores a PlaylistItem in
 * SelectedItem and closes with DialogResult true, and cancelling closes with false.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CydaRio.Models;
using CydaRio.Services;

namespace CydaRio.Views
{
    public partial class RadioSearchDialog : Window
    {
        public PlaylistItem? SelectedItem { get; private set; }
        private readonly RadioBrowserService _radioService = new RadioBrowserService();

        public RadioSearchDialog()
        {
            InitializeComponent();
            // ダイアログ表示完了時にサーバー初期化
            this.Loaded += RadioSearchDialog_Loaded;
        }

        /// <summary>
        /// Nothing here blocks searches started before InitializeAsync completes; the status text
        /// is the only sign that the connection is still being made.
        /// </summary>
        private async void RadioSearchDialog_Loaded(object sender, RoutedEventArgs e)
        {
            StatusText.Text = "サーバーに接続中...";
            await _radioService.InitializeAsync();
            StatusText.Text = "プリセットやキーワードで検索して下さい";
        }

        /// <summary>
        /// プリセットボタンクリック時にタグと名称の両方で検索し、結果を統合する
        /// </summary>
        private async void OnPresetClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                // The button's Tag takes priority over its caption as the search term, which is
                // lowercased and trimmed; an empty term is still sent.
                string keyword = (btn.Tag?.ToString() ?? btn.Content.ToString() ?? "").ToLowerInvariant().Trim();
                StatusText.Text = $"\"{keyword}\" を検索中...";

                // Both requests start before either is awaited, so they run concurrently, each
                // with a limit argument of 30.
                var tagTask = _radioService.SearchByTagAsync(keyword, 30);
                var nameTask = _radioService.SearchByNameAsync(keyword, 30);

                await Task.WhenAll(tagTask, nameTask);

                var tagResults = await tagTask;
                var nameResults = await nameTask;

                // Tag results keep their order and come first; a name result is appended only when
                // its StationUuid is not already present, so a station found both ways appears
                // once.
                var combined = new List<RadioStation>(tagResults);
                foreach (var station in nameResults)
                {
                    if (!combined.Exists(x => x.StationUuid == station.StationUuid))
                    {
                        combined.Add(station);
                    }
                }

                RadioDataGrid.ItemsSource = combined;
                StatusText.Text = $"検索結果: {combined.Count} 件";
            }
        }

        /// <summary>
        /// 独自キーワード直接入力の検索ボタン
        /// </summary>
        private async void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            string keyword = SearchTextBox.Text.Trim();
            // Blank input does nothing and leaves the previous results on screen.
            if (string.IsNullOrWhiteSpace(keyword)) return;

            StatusText.Text = $"\"{keyword}\" を検索中...";

            var results = await _radioService.SearchByNameAsync(keyword, 30);

            RadioDataGrid.ItemsSource = results;
            StatusText.Text = $"検索結果: {results.Count} 件";
        }

        /// <summary>
        /// テキストボックスでのエンターキー検索対応
        /// </summary>
        private void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Reuses the search button handler; KeyEventArgs derives from RoutedEventArgs, so
                // it can be passed as it is.
                BtnSearch_Click(sender, e);
            }
        }
        
        /// <summary>
        /// 追加ボタンまたはDataGridのダブルクリックで選択中の局を追加
        /// </summary>
        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            AddCurrentSelection();
        }

        private void RadioDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            AddCurrentSelection();
        }

        /// <summary>
        /// The station's StationUuid, not a stream address, is stored in PathOrUrl; DialogResult
        /// true tells the code that called ShowDialog to read SelectedItem.
        /// </summary>
        private void AddCurrentSelection()
        {
            if (RadioDataGrid.SelectedItem is RadioStation station)
            {
                SelectedItem = new PlaylistItem
                {
                    ItemType = PlaylistItemType.RadioBrowser,
                    Title = station.Name,
                    PathOrUrl = station.StationUuid,
                    Exists = true
                };
                this.DialogResult = true;
                this.Close();
            }
            else
            {
                MessageBox.Show("追加する局を選択してください。", "案内", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // SelectedItem stays null on this path.
            this.DialogResult = false;
            this.Close();
        }
    }
}
