/*
 * Hosts a YouTube IFrame player in WebView2 in its own window, starting from the video or
 * playlist, position and volume that are passed in, and hands the final playback state back when
 * the window closes. Loaded runs InitializeWebViewAsync, which writes a page from
 * GenerateWindowPlayerHtml to a uniquely named temp file, maps its folder to a virtual https host
 * and navigates there. The page posts ready, timeUpdate and titleUpdate messages, and
 * OnWebMessageReceived keeps _lastKnownSeconds, _lastKnownVolume and _wasPlaying current. On
 * close, initialization is cancelled, the player is queried once more and stopped, the page file
 * is deleted and PlaybackClosed carries the last known state.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace CydaRio.Views
{
    /// <summary>
    /// YouTube ガジェットの別窓再生ウィンドウ。
    /// Dynamic Island の再生状態を引き継いで WebView2 上で IFrame 再生を行います。
    /// </summary>
    public partial class YouTubePlayerWindow : Window
    {
        /// <summary>
        /// The assets folder is mapped to this host name, so both the page URL and the origin the
        /// page passes to the player are built on it.
        /// </summary>
        private const string WindowVirtualHost = "youtube-window.sidebar";
        private readonly string _videoId;
        private readonly string _playlistId;
        private readonly double _startSeconds;
        private readonly int _initialVolume;
        
        private bool _isDisposed = false;
        private CancellationTokenSource? _initCts;
        private string? _playerHtmlPath;

        /// <summary>
        /// These are seeded from the constructor arguments so PlaybackClosed still has values if
        /// the page never reports. The constructor always overwrites the 50 on _lastKnownVolume,
        /// while _wasPlaying stays true until the first report.
        /// </summary>
        private double _lastKnownSeconds;
        private int _lastKnownVolume = 50;
        private bool _wasPlaying = true;

        /// <summary>
        /// ウィンドウが閉じられた際のプレイヤー状態（再生時間・音量・再生中かどうか）を通知するイベント。
        /// メインの Dynamic Island ガジェットが復帰し、シームレスに再生を継続するために使用します。
        /// </summary>
        public event EventHandler<(double CurrentTime, int Volume, bool IsPlaying)>? PlaybackClosed;

        public YouTubePlayerWindow(string videoId, string playlistId, double startSeconds, int volume)
        {
            InitializeComponent();

            // A null ID becomes an empty string, which the page treats as absent. A negative start
            // becomes 0, and the volume is clamped, so 150 becomes 100 and -5 becomes 0.
            _videoId = videoId ?? "";
            _playlistId = playlistId ?? "";
            _startSeconds = Math.Max(0, startSeconds);
            _initialVolume = Math.Clamp(volume, 0, 100);

            _lastKnownSeconds = _startSeconds;
            _lastKnownVolume = _initialVolume;

            this.Loaded += YouTubePlayerWindow_Loaded;
            this.Closed += YouTubePlayerWindow_Closed;
        }

        // ====================================================================
        // 初期化・リソース管理
        // ====================================================================

        private async void YouTubePlayerWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await InitializeWebViewAsync();
        }

        /// <summary>
        /// WebView2 コントロールの初期化とローカルプレイヤーページの注入。
        /// </summary>
        private async Task InitializeWebViewAsync()
        {
            // Replaces any earlier token source. The Closed handler cancels the current one so
            // that a pending file write stops.
            _initCts?.Dispose();
            _initCts = new CancellationTokenSource();
            var ct = _initCts.Token;

            try
            {
                // WebView2 ユーザーデータフォルダ (軽量化・権限エラー回避)
                string tempFolder = Path.Combine(
                    Path.GetTempPath(),
                    "LANVORA_YouTubeGadget_WebView2",
                    WindowsIdentity.GetCurrent().User?.Value ?? "default");
                // The WebView2 user data folder sits under the temp path, one folder per Windows
                // user SID, with "default" used when no SID is available.
                Directory.CreateDirectory(tempFolder);

                // WebView2 環境・オプション設定
                var options = new CoreWebView2EnvironmentOptions
                {
                    AdditionalBrowserArguments = "--autoplay-policy=no-user-gesture-required --disable-features=msSmartScreenProtection"
                };

                // The autoplay flag lets the page start playback without a click. Each await can
                // finish after the window has closed, so cancellation and _isDisposed are checked
                // after every one before the control is touched.
                var environment = await CoreWebView2Environment.CreateAsync(null, tempFolder, options);
                ct.ThrowIfCancellationRequested();
                if (_isDisposed || PlayerWebView == null) return;

                await PlayerWebView.EnsureCoreWebView2Async(environment);
                ct.ThrowIfCancellationRequested();
                if (_isDisposed || PlayerWebView?.CoreWebView2 == null) return;

                // Settings are applied and the message handler is attached before Navigate, so
                // messages from the page's first load reach OnWebMessageReceived.
                var coreWebView = PlayerWebView.CoreWebView2;
                coreWebView.Settings.AreDefaultContextMenusEnabled = true;
                coreWebView.Settings.AreDevToolsEnabled = false;
                coreWebView.Settings.IsStatusBarEnabled = false;
                coreWebView.Settings.IsZoomControlEnabled = true;

                // WebView2 メッセージリスニング
                PlayerWebView.WebMessageReceived += OnWebMessageReceived;

                // 専用プレイヤー HTML ファイルの生成 & マッピング
                string assetsDir = Path.Combine(Path.GetTempPath(), "LANVORA_YouTubePlayerWindow_Assets");
                Directory.CreateDirectory(assetsDir);

                // Each window writes a page of its own, so two windows never load each other's page.
                string pageName = $"window_player_{Guid.NewGuid():N}.html";
                // The path is kept in _playerHtmlPath so the Closed handler can delete this
                // window's file.
                string playerHtmlPath = _playerHtmlPath = Path.Combine(assetsDir, pageName);
                string playerHtmlContent = GenerateWindowPlayerHtml(_videoId, _playlistId, _startSeconds, _initialVolume);
                
                // The write honours the token, so closing the window during the write ends
                // initialization through the OperationCanceledException catch.
                await File.WriteAllTextAsync(playerHtmlPath, playerHtmlContent, Encoding.UTF8, ct);

                // フォルダマッピングと HTML 遷移
                coreWebView.SetVirtualHostNameToFolderMapping(
                    WindowVirtualHost,
                    assetsDir,
                    CoreWebView2HostResourceAccessKind.Allow);

                coreWebView.Navigate($"https://{WindowVirtualHost}/{pageName}");
            }
            catch (OperationCanceledException)
            {
                // ウィンドウが閉じられた時はキャンセル
            }
            catch (Exception)
            {
                // WebView2 ランタイム未導入などのケース
                LoadingOverlay.Visibility = Visibility.Visible;
            }
        }

        private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // The page posts plain objects, so WebMessageAsJson holds a JSON object. A message
                // without a string "type" property throws and is dropped by the empty catch.
                using var doc = JsonDocument.Parse(e.WebMessageAsJson);
                var root = doc.RootElement;
                string msgType = root.GetProperty("type").GetString() ?? "";

                if (msgType == "ready")
                {
                    // WebView 側の初期化が完了したら、ローディング表示を消す
                    Dispatcher.Invoke(() =>
                    {
                        LoadingOverlay.Visibility = Visibility.Hidden;
                    });
                }
                else if (msgType == "timeUpdate")
                {
                    // 再生位置の同期
                    if (root.TryGetProperty("currentTime", out var curEl) && curEl.TryGetDouble(out var curVal))
                    {
                        // Each field is taken only when it is present and of the right type. A
                        // fractional volume fails TryGetInt32 and keeps the old value.
                        _lastKnownSeconds = curVal;
                    }
                    if (root.TryGetProperty("volume", out var volEl) && volEl.TryGetInt32(out var volVal))
                    {
                        _lastKnownVolume = volVal;
                    }
                    if (root.TryGetProperty("isPlaying", out var playEl))
                    {
                        // GetBoolean throws on a non-boolean value. The catch swallows that after
                        // the time and volume above have already been stored.
                        _wasPlaying = playEl.GetBoolean();
                    }
                }
                else if (msgType == "titleUpdate")
                {
                    // 動画タイトルを取得してウィンドウタイトルを動的更新
                    if (root.TryGetProperty("title", out var titleEl))
                    {
                        string title = titleEl.GetString() ?? "";
                        // The page sends the title every second, so a blank title is skipped and
                        // the last good one stays. For example, "Song" becomes the window title
                        // "Song - YouTube".
                        if (!string.IsNullOrWhiteSpace(title))
                        {
                            Dispatcher.Invoke(() =>
                            {
                                this.Title = $"{title} - YouTube";
                            });
                        }
                    }
                }
            }
            catch (Exception)
            {
                
            }
        }

        // ====================================================================
        // ウィンドウ終了時のあと処理 (復帰通知)
        // ====================================================================

        private async void YouTubePlayerWindow_Closed(object? sender, EventArgs e)
        {
            // Set first so that an initialization paused between awaits stops before it touches
            // the control.
            _isDisposed = true;
            _initCts?.Cancel();

            // 終了時に最後にプレイヤーの正確な状態を問い合わせ、Dynamic Island へ戻す
            if (PlayerWebView?.CoreWebView2 != null)
            {
                // The query runs before stopVideo, so the reported time and playing flag reflect
                // the state the user left. IFrame API states 1 (playing) and 3 (buffering) both
                // count as playing.
                try
                {
                    // プレイヤーの最終状態（再生時間・音量・再生状態）を JSON で取得
                    string rawResult = await PlayerWebView.CoreWebView2.ExecuteScriptAsync(
                        "player ? JSON.stringify({ cur: player.getCurrentTime(), vol: player.getVolume(), playing: (player.getPlayerState() === 1 || player.getPlayerState() === 3) }) : null");
                    
                    // ExecuteScriptAsync returns the script result as JSON, so a missing player
                    // yields the text null, and the values streamed earlier are kept.
                    if (!string.IsNullOrEmpty(rawResult) && rawResult != "null")
                    {
                        using var doc = JsonDocument.Parse(rawResult);
                        var rootElement = doc.RootElement;
                        
                        // WebView2 の ExecuteScriptAsync は JSON 文字列を引用符で囲んで返すため、
                        // 文字列として取得された場合は再度パースする必要がある
                        if (rootElement.ValueKind == JsonValueKind.String)
                        {
                            // A field of the wrong type throws, which ends the query in the catch
                            // below, while fields read before it keep their new values.
                            string innerJson = rootElement.GetString() ?? "";
                            using var innerDoc = JsonDocument.Parse(innerJson);
                            var root = innerDoc.RootElement;
                            
                            if (root.TryGetProperty("cur", out var curEl))
                                _lastKnownSeconds = curEl.GetDouble();
                            if (root.TryGetProperty("vol", out var volEl))
                                _lastKnownVolume = volEl.GetInt32();
                            if (root.TryGetProperty("playing", out var playEl))
                                _wasPlaying = playEl.GetBoolean();
                        }
                        else if (rootElement.ValueKind == JsonValueKind.Object)
                        {
                            // Handles a result that arrives as an object rather than a string,
                            // reading the same three fields.
                            if (rootElement.TryGetProperty("cur", out var curEl))
                                _lastKnownSeconds = curEl.GetDouble();
                            if (rootElement.TryGetProperty("vol", out var volEl))
                                _lastKnownVolume = volEl.GetInt32();
                            if (rootElement.TryGetProperty("playing", out var playEl))
                                _wasPlaying = playEl.GetBoolean();
                        }
                    }
                }
                catch { /* 終了時のエラーは無視 */ }

                // 再生を強制停止（バックグラウンドでの音声漏れ防止）
                try
                {
                    // The guard in the script skips the call when the player never loaded.
                    await PlayerWebView.CoreWebView2.ExecuteScriptAsync(
                        "if(player && typeof player.stopVideo === 'function') player.stopVideo();");
                }
                catch { }
            }

            // The page file is deleted only after both scripts have run, and a failed delete is
            // ignored.
            try { if (_playerHtmlPath != null) File.Delete(_playerHtmlPath); } catch { }

            // メイン画面に再生継続が可能な状態を通知
            PlaybackClosed?.Invoke(this, (_lastKnownSeconds, _lastKnownVolume, _wasPlaying));
        }

        // ====================================================================
        // HTML テンプレート生成
        // ====================================================================

        private static string GenerateWindowPlayerHtml(string videoId, string playlistId, double startSeconds, int initialVolume)
        {
            // Floored to whole seconds, so 83.7 becomes 83, because the page uses it both as the
            // integer start playerVar and as the seekTo target.
            int startInt = (int)Math.Floor(startSeconds);
            // Serializing yields a quoted, escaped JavaScript string literal, so quotes inside an
            // ID cannot break the script. An empty ID becomes "", which the page treats as false
            // and leaves out of the config.
            string videoIdJson = JsonSerializer.Serialize(videoId ?? "");
            string playlistIdJson = JsonSerializer.Serialize(playlistId ?? "");
            // The $$ raw string makes {{name}} insert a value while single braces in the CSS and
            // JavaScript stay literal. The page loads the iframe_api script and builds the player
            // in onYouTubeIframeAPIReady. Its onPlayerReady sets the volume, seeks, plays and
            // posts "ready", then posts timeUpdate and titleUpdate every second, and each state
            // change posts an extra timeUpdate.
            return $$"""
<!DOCTYPE html>
<html lang="ja">
<head>
  <meta charset="utf-8">
  <meta name="viewport" content="width=device-width, initial-scale=1.0">
  <title>YouTube Player</title>
  <style>
    * {
      margin: 0;
      padding: 0;
      box-sizing: border-box;
    }
    html, body {
      width: 100%;
      height: 100%;
      overflow: hidden;
      background-color: #000000;
    }
    #player {
      width: 100%;
      height: 100%;
      border: 0;
    }
  </style>
</head>
<body>
  <div id="player"></div>

  <script>
    var tag = document.createElement('script');
    tag.src = 'https://www.youtube.com/iframe_api';
    var firstScriptTag = document.getElementsByTagName('script')[0];
    firstScriptTag.parentNode.insertBefore(tag, firstScriptTag);

    var player = null;
    var initialVideoId = {{videoIdJson}};
    var initialPlaylistId = {{playlistIdJson}};
    var startSeconds = {{startInt}};
    var initialVolume = {{initialVolume}};

    function onYouTubeIframeAPIReady() {
      var playerVars = {
        'autoplay': 1,
        'controls': 1,
        'rel': 0,
        'modestbranding': 1,
        'playsinline': 1,
        'enablejsapi': 1,
        'origin': window.location.origin
      };

      if (startSeconds > 0) {
        playerVars['start'] = startSeconds;
      }
      if (initialPlaylistId) {
        playerVars['listType'] = 'playlist';
        playerVars['list'] = initialPlaylistId;
      }

      var config = {
        width: '100%',
        height: '100%',
        playerVars: playerVars,
        events: {
          'onReady': onPlayerReady,
          'onStateChange': onPlayerStateChange
        }
      };

      if (initialVideoId) {
        config.videoId = initialVideoId;
      }

      player = new YT.Player('player', config);
    }

    function onPlayerReady(event) {
      try {
        event.target.setVolume(initialVolume);
        if (startSeconds > 0) {
          event.target.seekTo(startSeconds, true);
        }
        event.target.playVideo();
      } catch (e) {}

      notifyHost({ type: 'ready' });

      // 定期的に再生状態・時間を親に通知
      setInterval(function() {
        if (!player) return;
        try {
          var cur = player.getCurrentTime() || 0;
          var vol = player.getVolume() || 50;
          var st = player.getPlayerState();
          var isPlaying = (st === 1 || st === 3);
          notifyHost({
            type: 'timeUpdate',
            currentTime: cur,
            volume: vol,
            isPlaying: isPlaying
          });

          if (player.getVideoData) {
            var vd = player.getVideoData();
            if (vd && vd.title) {
              notifyHost({ type: 'titleUpdate', title: vd.title });
            }
          }
        } catch (e) {}
      }, 1000);
    }

    function onPlayerStateChange(event) {
      try {
        var cur = player ? (player.getCurrentTime() || 0) : 0;
        var vol = player ? (player.getVolume() || 50) : 50;
        var isPlaying = (event.data === 1 || event.data === 3);
        notifyHost({
          type: 'timeUpdate',
          currentTime: cur,
          volume: vol,
          isPlaying: isPlaying
        });
      } catch (e) {}
    }

    function notifyHost(msg) {
      if (window.chrome && window.chrome.webview) {
        window.chrome.webview.postMessage(msg);
      }
    }
  </script>
</body>
</html>
""";
        }
    }
}
