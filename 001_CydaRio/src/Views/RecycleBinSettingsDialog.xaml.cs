/*
 * Edits the recycle bin's skin folder and open action in a modal window. The constructor loads the
 * current values into the text box and combo box. Browse and Reset only change those controls.
 * Only OK copies them into InputSkinFolder and InputIsOpenOnDoubleClick, and only after checking
 * that the chosen folder under the application's Skin directory holds empty.png and full.png.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using CydaRio.Models;

namespace CydaRio.Views
{
    public partial class RecycleBinSettingsDialog : Window
    {
        // 親リソースを持たないフルパス/相対パスの処理のために追加
        private readonly string _appBasePath; 
        
        /// <summary>
        /// The constructor overwrites these values, so callers should read both properties only
        /// after DialogResult is true; otherwise they still hold the values passed in.
        /// </summary>
        public string InputSkinFolder { get; private set; } = "RecycleBin-1";
        public bool InputIsOpenOnDoubleClick { get; private set; }

        public RecycleBinSettingsDialog(string currentSkinFolder, bool currentIsOpenOnDoubleClick)
        {
            InitializeComponent();

            _appBasePath = AppDomain.CurrentDomain.BaseDirectory;

            InputSkinFolder = currentSkinFolder;
            SkinFolderTextBox.Text = InputSkinFolder;
            
            InputIsOpenOnDoubleClick = currentIsOpenOnDoubleClick;
            // Index 1 means open on double-click and index 0 the other mode, and OK reads the
            // selection back with the same mapping.
            OpenActionComboBox.SelectedIndex = InputIsOpenOnDoubleClick ? 1 : 0; 
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                // 現在のスキン設定値（相対パスか絶対パスか）に関わらず、Skinフォルダを初期ディレクトリにする
                
                string skinBaseFolderPath = Path.Combine(_appBasePath, "Skin"); // 例: C:\...\bin\Debug\Skin

                // Skinフォルダが存在しない場合は作成しておく（フォルダを閲覧するために）
                if (!Directory.Exists(skinBaseFolderPath))
                {
                   // The folder is created so the browser has an existing directory to start in.
                   Directory.CreateDirectory(skinBaseFolderPath);
                }
                
                // FolderBrowserDialogはパスの末尾にディレクトリ区切り文字が必要
                string initialPath = skinBaseFolderPath.EndsWith("\\") ? skinBaseFolderPath : skinBaseFolderPath + "\\";

                dialog.SelectedPath = initialPath;
                dialog.InitialDirectory = initialPath; // 強制的に Skinフォルダから開く
                
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // For example, with base C:\App\, choosing C:\App\Skin\Blue passes the prefix
                    // check and Substring leaves Skin\Blue. Stripping Skin and the separator then
                    // leaves Blue, which OK recombines as C:\App\Skin\Blue. Substring by the base
                    // length works because initialPath itself begins with _appBasePath.
                    string selectedPath = dialog.SelectedPath;

                    // A folder inside Skin is stored relative to Skin, where OK looks for it.
                    if (selectedPath.StartsWith(initialPath, StringComparison.OrdinalIgnoreCase))
                    {
                        // アプリのベースパス (例: C:\...\bin\Debug\) を除外
                        string relativeSkinPath = selectedPath.Substring(_appBasePath.Length);
                        
                        // 先頭のディレクトリ区切り文字（\ または /）を削除
                        relativeSkinPath = relativeSkinPath.TrimStart(new[] { '\\', '/' });

                        // "Skin\" の部分まで削除されていることを確認し、相対パスのみを取得
                        if (relativeSkinPath.StartsWith("Skin", StringComparison.OrdinalIgnoreCase))
                        {
                            relativeSkinPath = relativeSkinPath.Substring("Skin".Length);
                            relativeSkinPath = relativeSkinPath.TrimStart(new[] { '\\', '/' }); // Skinの後の\を削除
                        }

                        // 例: 選択結果が "RecycleBin-1\subfolder" になる
                        SkinFolderTextBox.Text = relativeSkinPath; // 例: RecycleBin-1 または RecycleBin-1\subfolder
                        
                    }
                    else
                    {
                        // Any other folder is stored as its absolute path.
                        SkinFolderTextBox.Text = selectedPath;
                    }
                }
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            string skinFolderToValidate = SkinFolderTextBox.Text;

            // Blank input skips the file check and is stored exactly as typed.
            if (!string.IsNullOrWhiteSpace(skinFolderToValidate))
            {
                // Path.Combine drops the earlier parts when the text is rooted, so an absolute
                // folder from Browse is checked as-is while a relative one resolves under Skin.
                string fullPathToValidate = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Skin", skinFolderToValidate);
                
                string[] requiredFiles = { "empty.png", "full.png" };

                bool isValid = true;

                foreach (var file in requiredFiles)
                {
                    string imagePath = Path.Combine(fullPathToValidate, file);
                    if (!File.Exists(imagePath))
                    {
                        isValid = false;
                        break; 
                    }
                }

                if (!isValid)
                {
                    MessageBox.Show("選択したフォルダに必要な画像ファイルが含まれていません。\nempty.png, full.png が必要です。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    // Returning without setting DialogResult keeps the dialog open and leaves the
                    // Input properties unchanged.
                    return; 
                }
            }

            // 入力値を最終的な結果として保存し、ダイアログを閉じる
            InputSkinFolder = SkinFolderTextBox.Text;
            InputIsOpenOnDoubleClick = OpenActionComboBox.SelectedIndex == 1;
            // On a modal WPF window, setting DialogResult closes it and makes ShowDialog return
            // true.
            DialogResult = true;
        }

        private void ApplyDefaults(AppSettings defaults)
        {
            SkinFolderTextBox.Text = defaults.RecycleBinSkinFolder;
            OpenActionComboBox.SelectedIndex = defaults.RecycleBinIsOpenOnDoubleClick ? 1 : 0;
        }
        
        /// <summary>
        /// Reset only refills the controls from a new AppSettings instance's values, and nothing is
        /// committed until OK passes validation.
        /// </summary>
        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            var defaults = new AppSettings();
            ApplyDefaults(defaults);
        }
    }
}
