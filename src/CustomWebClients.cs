/*
 * Connects a MAUI page to its Android WebView. A chrome client sorts console messages into a level
 * by keyword and adds the source location. A view client sends .pdf links to the system download
 * service and replaces failed main-frame loads with a bundled offline page that carries the failed
 * URL. Once that page finishes, it pings the server and reloads the saved URL if the ping
 * succeeds. A JavaScript bridge sends page messages to MainPage, and a download listener fetches
 * files with the WebView's cookies, saves them to Downloads, notifies and offers to open them. UI
 * changes are posted through MainThread.
 */
using Android.Webkit;
using WebView = Android.Webkit.WebView;
using System;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using System.Threading.Tasks;

namespace EvlaZa;

/// <summary>
/// Console mesajlarını yakalayıp işleyen custom WebChromeClient
/// Mesajlar biçimlendirilir ancak hiçbir yere yazdırılmaz
/// </summary>
public class CustomWebChromeClient : WebChromeClient
{
    /// <summary>
    /// Builds a level tag from keywords in the upper-cased message and appends the source location.
    /// It then returns true even if formatting threw, which tells the WebView the message was
    /// handled.
    /// </summary>
    public override bool OnConsoleMessage(global::Android.Webkit.ConsoleMessage? consoleMessage)
    {
        // A null message returns false, leaving it to the WebView's default handling.
        if (consoleMessage == null)
            return false;

        try
        {
            var message = consoleMessage.Message();
            var lineNumber = consoleMessage.LineNumber();
            var sourceId = consoleMessage.SourceId();
            // A null message becomes an empty string, so the Contains checks below need no null
            // test. Upper-casing makes matching case-insensitive: "Warn: x" becomes "WARN: X" and
            // takes the WARNING branch.
            var messageUpper = message?.ToUpper() ?? "";
            
            // Log seviyesini belirle
            string logLevel = "LOG";
            // The checks run in order and the first match wins. For example, "deprecated call
            // failed" becomes ERROR, because the error words are tested before DEPRECATED.
            if (messageUpper.Contains("ERROR") || messageUpper.Contains("EXCEPTION") || messageUpper.Contains("FAILED"))
            {
                logLevel = "ERROR";
            }
            else if (messageUpper.Contains("WARNING") || messageUpper.Contains("WARN") || messageUpper.Contains("DEPRECATED"))
            {
                logLevel = "WARNING";
            }
            else if (messageUpper.Contains("DEBUG") || messageUpper.Contains("[LOGIN-DEBUG]") || messageUpper.Contains("[DEBUG][MAUI-DEBUG]"))
            {
                logLevel = "DEBUG";
            }
            
            // Mesajı formatla
            string formattedMessage = $"[WEBVIEW-CONSOLE] [{logLevel}] {message}";
            if (!string.IsNullOrEmpty(sourceId) && lineNumber > 0)
            {
                formattedMessage += $" (Line {lineNumber} in {sourceId})";
            }
            else if (lineNumber > 0)
            {
                formattedMessage += $" (Line {lineNumber})";
            }
        }
        catch (System.Exception)
        {
            // Hata olursa sessizce devam et
        }

        return true; // Event handled - daha fazla console mesajını engelle
    }
}

/// <summary>
/// Custom WebViewClient - Navigation olaylarını yakalar
/// İnternet koptuğunda offline.html sayfasına yönlendirir
/// İnternet geldiğinde otomatik olarak eski sayfaya döner
/// </summary>
public class CustomWebViewClient : WebViewClient
{
    private readonly MainPage _mainPage;
    /// <summary>
    /// URL of the last main-frame page that failed to load, used as the return target. Asset and
    /// about:blank addresses are never stored. It is cleared when a normal page finishes while
    /// offline or when the reconnect reload starts.
    /// </summary>
    private string? _lastUrlBeforeOffline = null;
    /// <summary>
    /// Set when an error handler queues the offline page. It stays set until a non-asset page
    /// finishes or the reconnect reload begins, and both branches of OnPageFinished depend on it.
    /// </summary>
    private bool _isShowingOfflinePage = false;
    /// <summary>
    /// Limits reconnect probing to one ping per offline-page load. The error handlers clear it
    /// before showing the page, and a ping that throws clears it again.
    /// </summary>
    private bool _hasAttemptedReconnect = false;
    
    public CustomWebViewClient(MainPage mainPage)
    {
        _mainPage = mainPage;
    }

    // Android native download function
    public override bool ShouldOverrideUrlLoading(WebView? view, IWebResourceRequest? request)
    {
        // A null request returns false, so the WebView navigates normally.
        if (request == null)
            return false;
            
        var url = request.Url?.ToString();
        // Only a URL whose text ends in .pdf is intercepted, ignoring case. A path ending in
        // fis.PDF matches, while one ending in fis.pdf?id=3 does not and loads in the WebView.
        if (url?.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) == true)
        {
            // PDF indirme
            var downloadManager = (Android.App.DownloadManager?)Android.App.Application.Context.GetSystemService(Android.Content.Context.DownloadService);
            // The system DownloadManager does the transfer. The saved name comes from the local
            // time in yyyyMMdd_HHmmss form, so the server's file name is not used on this path.
            var downloadRequest = new Android.App.DownloadManager.Request(Android.Net.Uri.Parse(url));
            downloadRequest.SetNotificationVisibility(Android.App.DownloadVisibility.VisibleNotifyCompleted);
            downloadRequest.SetDestinationInExternalPublicDir(Android.OS.Environment.DirectoryDownloads, 
                $"palet_fisi_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");
            downloadRequest.SetTitle("Palet Fişi İndiriliyor");
            downloadRequest.SetDescription("PDF dosyası indiriliyor...");
            
            // Enqueue hands the request to the system service and returns at once. Returning true
            // keeps the WebView on its current page.
            downloadManager?.Enqueue(downloadRequest);
            return true; // Handled by native
        }
        
        return false; // Let WebView handle
    }

    /// <summary>
    /// Runs for failures that happen before any response arrives. Only main-frame loads that fail
    /// by timeout, DNS lookup or connection failure switch to the offline page, so a failed image
    /// or script request leaves the page as it is.
    /// </summary>
    public override void OnReceivedError(WebView? view, IWebResourceRequest? request, WebResourceError? error)
    {
        if (view == null || request == null || error == null)
            return;

        // Sadece ana frame için (sayfa yüklenirken hata olursa)
        if (request.IsForMainFrame == true)
        {
            // TIMEOUT: Bağlantı zaman aşımı
            // HOST_LOOKUP: DNS çözümlemesi başarısız
            // CONNECT: Sunucuya bağlanılamadı
            if (error.ErrorCode == ClientError.Timeout || error.ErrorCode == ClientError.HostLookup || error.ErrorCode == ClientError.Connect)
            {
                // URL'yi kaydet (eski sayfaya dönmek için)
                var failedUrl = request.Url?.ToString();
                // Asset and about:blank addresses are skipped, so a failure on the offline page
                // itself can't overwrite the page to return to. If nothing new is stored, the
                // earlier saved URL stays.
                if (!string.IsNullOrEmpty(failedUrl) && 
                    !failedUrl.StartsWith("file:///android_asset/") && 
                    !failedUrl.StartsWith("about:blank"))
                {
                    _lastUrlBeforeOffline = failedUrl;
                }
                
                // Offline sayfasını yükle (UI thread'de)
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // The view is touched only on the UI thread. The asset base URL lets relative
                    // links in offline.html resolve to bundled files, and it is also the prefix
                    // OnPageFinished checks for.
                    try
                    {
                        // Setting the offline flag and clearing the reconnect flag before loading
                        // arms OnPageFinished to start one ping for this offline page.
                        _isShowingOfflinePage = true;
                        _hasAttemptedReconnect = false;
                        
                        // Offline.html'i oku ve last URL'i ekle
                        var offlineHtml = LoadOfflinePage(_lastUrlBeforeOffline);
                        
                        // asset URL'ini base URL olarak kullan
                        view.LoadDataWithBaseURL("file:///android_asset/", offlineHtml, "text/html", "UTF-8", null);
                    }
                    catch (System.Exception)
                    {
                        // Hata olursa sessizce devam et
                    }
                });
            }
        }
    }
    
    /// <summary>
    /// Called for HTTP error responses. A main-frame status of 0 takes the same
    /// store-and-show-offline path as OnReceivedError. Other codes, such as 404 or 500, leave the
    /// server's response on screen.
    /// </summary>
    public override void OnReceivedHttpError(WebView? view, IWebResourceRequest? request, WebResourceResponse? errorResponse)
    {
        if (view == null || request == null || errorResponse == null)
            return;

        // HTTP 0 veya connection error
        if (request.IsForMainFrame == true && errorResponse.StatusCode == 0)
        {
            // URL'yi kaydet
            var failedUrl = request.Url?.ToString();
            if (!string.IsNullOrEmpty(failedUrl) && 
                !failedUrl.StartsWith("file:///android_asset/") && 
                !failedUrl.StartsWith("about:blank"))
            {
                _lastUrlBeforeOffline = failedUrl;
            }
            
            // Offline sayfasını yükle
            MainThread.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    _isShowingOfflinePage = true;
                    _hasAttemptedReconnect = false;
                    
                    // Offline.html'i oku ve last URL'i ekle
                    var offlineHtml = LoadOfflinePage(_lastUrlBeforeOffline);
                    
                    // asset URL'ini base URL olarak kullan
                    view.LoadDataWithBaseURL("file:///android_asset/", offlineHtml, "text/html", "UTF-8", null);
                }
                catch (System.Exception)
                {
                    // Hata olursa sessizce devam et
                }
            });
        }
    }

    /// <summary>
    /// Runs after each page load and moves the offline state forward. An asset page that finishes
    /// while offline starts one reconnect probe, and any other page that finishes while offline
    /// ends the offline state.
    /// </summary>
    public override void OnPageFinished(WebView? view, string? url)
    {
        base.OnPageFinished(view, url);
        
        // Eğer offline sayfasından kurtulduysak ve eski URL varsa
        if (_isShowingOfflinePage && !string.IsNullOrEmpty(_lastUrlBeforeOffline) && 
            url?.StartsWith("file:///android_asset/") == true && !_hasAttemptedReconnect)
        {
            // Set before the background task starts, so a second finish of the asset page doesn't
            // queue another ping.
            _hasAttemptedReconnect = true;
            // Offline sayfası yüklendi, şimdi bağlantı durumunu kontrol et
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(1000); // Offline sayfası JavaScript'i çalışması için

                    // Bağlantıyı test et
                    if (!string.IsNullOrEmpty(_lastUrlBeforeOffline))
                    {
                        try
                        {
                            // Only the scheme and authority of the saved URL are kept. For an
                            // https URL with authority h:8080 and path /a/b?x=1, the ping goes to
                            // /api/ping.php on https and h:8080. A malformed saved URL throws here
                            // and lands in the inner catch.
                            var baseUri = new Uri(_lastUrlBeforeOffline);
                            var pingUrl = $"{baseUri.Scheme}://{baseUri.Authority}/api/ping.php";

                            // Each probe uses a new client with a three-second timeout, and a
                            // timeout or network failure throws into the inner catch. A reply
                            // outside 200–299 leaves _hasAttemptedReconnect set, so no further
                            // ping runs until an error handler clears it.
                            using (var client = new System.Net.Http.HttpClient())
                            {
                                client.Timeout = TimeSpan.FromSeconds(3);
                                var response = await client.GetAsync(pingUrl);
                                
                                if (response.IsSuccessStatusCode)
                                {
                                    // Bağlantı var! Eski sayfaya dön
                                    MainThread.BeginInvokeOnMainThread(() =>
                                    {
                                        // The state is checked again on the UI thread, because a
                                        // normal page may have finished and cleared it while the
                                        // ping was in flight. The URL is copied and all fields are
                                        // reset before LoadUrl, so the reload starts from the
                                        // online state.
                                        if (view != null && !string.IsNullOrEmpty(_lastUrlBeforeOffline) && _isShowingOfflinePage)
                                        {
                                            _isShowingOfflinePage = false;
                                            var urlToLoad = _lastUrlBeforeOffline;
                                            _lastUrlBeforeOffline = null; // Temizle
                                            _hasAttemptedReconnect = false;
                                            view.LoadUrl(urlToLoad);
                                        }
                                    });
                                }
                            }
                        }
                        catch (System.Exception)
                        {
                            // Ping hatası olursa sessizce devam et
                            _hasAttemptedReconnect = false;
                        }
                    }
                }
                catch (System.Exception)
                {
                    // Hata olursa sessizce devam et
                    _hasAttemptedReconnect = false;
                }
            });
        }
        // Normal sayfa yüklendi, offline flag'ini temizle
        else if (!string.IsNullOrEmpty(url) && 
                 !url.StartsWith("file:///android_asset/") && 
                 _isShowingOfflinePage)
        {
            // Any non-asset page that finishes while the offline flag is set ends the offline
            // state, even when it isn't the saved URL.
            _isShowingOfflinePage = false;
            _lastUrlBeforeOffline = null;
            _hasAttemptedReconnect = false;
        }
    }

    /// <summary>
    /// Returns offline.html from the app assets with the saved URL written into its script. If the
    /// asset can't be read, it returns a built-in page instead. The built-in page has no lastUrl:
    /// its script goes back in history when navigator.onLine is true and history has more than one
    /// entry, checking on the browser's online event and every three seconds.
    /// </summary>
    private string LoadOfflinePage(string? lastUrl = null)
    {
        try
        {
            // A null asset manager gives a null stream, which falls through to the built-in page,
            // just as an exception from Open does.
            using var stream = Android.App.Application.Context.Assets?.Open("offline.html");
            if (stream != null)
            {
                using var reader = new StreamReader(stream);
                var html = reader.ReadToEnd();
                
                // last_url'i JavaScript constant olarak ekle
                if (!string.IsNullOrEmpty(lastUrl))
                {
                    html = html.Replace("const lastUrl = null;", 
                                       $"const lastUrl = {System.Text.Json.JsonSerializer.Serialize(lastUrl)};");
                }
                
                return html;
            }
        }
        catch (System.Exception)
        {
            // Hata olursa fallback HTML döndür
        }
        
        // Fallback basit offline sayfası
        return @"
<!DOCTYPE html>
<html lang=""tr"">
<head>
    <meta charset=""UTF-8"">
    <meta name=""viewport"" content=""width=device-width, initial-scale=1.0"">
    <title>Bağlantı Kontrolü</title>
    <style>
        * { margin: 0; padding: 0; box-sizing: border-box; }
        body {
            font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif;
            background: linear-gradient(135deg, #667eea 0%, #764ba2 100%);
            min-height: 100vh;
            display: flex;
            align-items: center;
            justify-content: center;
            padding: 20px;
            color: white;
            text-align: center;
        }
        .container { max-width: 400px; width: 100%; }
        .loader {
            width: 80px;
            height: 80px;
            margin: 0 auto 30px;
            border: 4px solid rgba(255,255,255,0.2);
            border-top-color: white;
            border-radius: 50%;
            animation: spin 1s linear infinite;
        }
        @keyframes spin {
            0% { transform: rotate(0deg); }
            100% { transform: rotate(360deg); }
        }
        h1 { font-size: 24px; margin-bottom: 15px; }
        p { font-size: 16px; opacity: 0.9; }
    </style>
</head>
<body>
    <div class=""container"">
        <div class=""loader""></div>
        <h1>Bağlantı Kontrol Ediliyor</h1>
        <p>İnternet bağlantısı bekleniyor...</p>
    </div>
    <script>
        function checkConnection() {
            if (navigator.onLine && window.history.length > 1) {
                window.history.back();
            }
        }
        window.addEventListener('online', checkConnection);
        setInterval(checkConnection, 3000);
    </script>
</body>
</html>";
    }
}

/// <summary>
/// Session yenileme JavaScript interface
/// </summary>
public class SessionRefreshHandler : Java.Lang.Object
{
    private readonly MainPage _mainPage;
    
    public SessionRefreshHandler(MainPage mainPage)
    {
        _mainPage = mainPage;
    }
    
    /// <summary>
    /// Exposed to page JavaScript under the name postMessage. WebView calls it on its own
    /// background thread, not the UI thread, which is why the UI work below is posted to
    /// MainThread.
    /// </summary>
    [global::Android.Webkit.JavascriptInterface]
    [Java.Interop.Export("postMessage")]
    public void PostMessage(string message)
    {
        try
        {
            // Keys match property names case-insensitively, so
            // {"type":"login_result","success":false} fills Type and Success. Malformed JSON
            // throws into the catch and the message is dropped, while a null result or an unknown
            // type matches no branch.
            var json = System.Text.Json.JsonSerializer.Deserialize<JavaScriptMessage>(message, new System.Text.Json.JsonSerializerOptions 
            { 
                PropertyNameCaseInsensitive = true 
            });
            
            if (json?.Type == "refresh_session")
            {
                // Session yenileme isteği - Background thread'de sadece session işlemi yap
                if (_mainPage.CancellationTokenSource != null && !_mainPage.CancellationTokenSource.Token.IsCancellationRequested)
                {
                    // The refresh starts on the thread pool only while the page's token source
                    // exists and isn't cancelled. A missing MessageId is passed as an empty
                    // string.
                    _ = Task.Run(async () => 
                    {
                        // Sadece session işlemini background'da yap, UI güncellemelerini RefreshSessionInBackground içinde yapılıyor
                        await _mainPage.RefreshSessionInBackground(json.MessageId ?? "", _mainPage.CancellationTokenSource.Token);
                    }, _mainPage.CancellationTokenSource.Token);
                }
            }
            else if (json?.Type == "login_result")
            {
                // Login sonucu
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    // Only an explicit true counts as success. False or a missing success field
                    // takes the failure branch, which records the time and shows the reason text,
                    // left blank when Message was absent.
                    if (json.Success == true)
                    {
                        _mainPage.LoginFailed = false;
                        _mainPage.LastLoginAttempt = DateTime.MinValue;
                    }
                    else
                    {
                        _mainPage.LoginFailed = true;
                        _mainPage.LastLoginAttempt = DateTime.Now;
                        await _mainPage.DisplayAlert("Giriş Başarısız", 
                            $"Otomatik giriş yapılamadı.\n\nSebep: {json.Message}\n\nLütfen şifrenizi, kullanıcı adınızı ve çalışan bilgilerinizi kontrol edin. Ayarlar sayfasından bilgilerinizi güncelleyebilirsiniz.", 
                            "Tamam");
                        _mainPage.SetStatus("Giriş Başarısız", "#dc3545");
                    }
                });
            }
            else if (json?.Type == "navigate_back")
            {
                // Sayfa değişti, önceki sayfaya yönlendir
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // An empty or missing URL leaves the current page. Otherwise the MAUI WebView
                    // source is replaced, which starts a new navigation.
                    if (!string.IsNullOrEmpty(json.Url))
                    {
                        _mainPage.MainWebView.Source = json.Url;
                    }
                });
            }
        }
        catch (System.Exception)
        {
            // Hata olursa sessizce devam et
        }
    }
}

/// <summary>
/// Shape of the JSON the page sends to postMessage. Each property is nullable, so an absent key
/// stays null instead of failing deserialization, and Type selects the branch in PostMessage.
/// </summary>
public class JavaScriptMessage
{
    public string? Type { get; set; }
    public string? MessageId { get; set; }
    public long? Timestamp { get; set; }
    public bool? Success { get; set; }
    public string? Message { get; set; }
    public string? Url { get; set; }
}


/// <summary>
/// Session yenileme response
/// </summary>
public class RefreshSessionResponse
{
    /// <summary>
    /// Success is a plain bool, so a reply without that key deserializes as false. The id fields
    /// stay null when absent.
    /// </summary>
    public bool Success { get; set; }
    public string? Message { get; set; }
    public int? UserId { get; set; }
    public int? EmployeeId { get; set; }
}

/// <summary>
/// Native Android Download Listener - PDF indirmelerini dinler
/// </summary>
public class CustomDownloadListener : Java.Lang.Object, IDownloadListener
{
    private readonly MainPage _mainPage;

    public CustomDownloadListener(MainPage mainPage)
    {
        _mainPage = mainPage;
    }

    /// <summary>
    /// WebView calls this when content should be downloaded rather than shown. The status change is
    /// posted to the UI thread and the transfer runs unawaited, so this returns at once and
    /// DownloadWithHttpClient reports its own outcome.
    /// </summary>
    public void OnDownloadStart(string? url, string? userAgent, string? contentDisposition, string? mimetype, long contentLength)
    {
        try
        {
            // An empty URL is ignored with no status change.
            if (string.IsNullOrEmpty(url))
            {
                return;
            }

            // Downloading durumunu set et
            MainThread.BeginInvokeOnMainThread(() =>
            {
                _mainPage._isDownloading = true;
                _mainPage.SetStatus("İndiriliyor...", "#007bff");
            });
            
            // HttpClient ile indir - Background thread'de
            if (_mainPage.CancellationTokenSource != null && !_mainPage.CancellationTokenSource.Token.IsCancellationRequested)
            {
                // The discarded task raises nothing here, because DownloadWithHttpClient catches
                // its own exceptions.
                _ = DownloadWithHttpClient(url, contentDisposition, mimetype, _mainPage.CancellationTokenSource.Token);
            }
        }
        catch (System.Exception)
        {
            // Only a failure during setup reaches this catch. The error status is shown, and
            // UpdateSystemStatus is called three seconds later unless the page's token is
            // cancelled first.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                _mainPage._isDownloading = false;
                _mainPage.SetStatus("İndirme Hatası", "#dc3545");
                if (_mainPage.CancellationTokenSource != null && !_mainPage.CancellationTokenSource.Token.IsCancellationRequested)
                {
                    // OnlyOnRanToCompletion drops the continuation when the delay is cancelled, so
                    // no status update arrives after cancellation.
                    Task.Delay(3000, _mainPage.CancellationTokenSource.Token).ContinueWith(t => 
                    {
                        if (!t.IsCanceled)
                        {
                            MainThread.BeginInvokeOnMainThread(() => _mainPage.UpdateSystemStatus());
                        }
                    }, TaskContinuationOptions.OnlyOnRanToCompletion);
                }
            });
        }
    }

    /// <summary>
    /// Downloads with HttpClient so the request carries the WebView's cookies for that URL. The
    /// whole body is buffered in memory, written under Downloads, and then a notification, an open
    /// prompt and a status update follow. Each await is followed by a cancellation check, so a
    /// cancelled token ends the method without any status change.
    /// </summary>
    private async Task DownloadWithHttpClient(string url, string? contentDisposition, string? mimetype, System.Threading.CancellationToken cancellationToken = default)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            using var httpClient = new System.Net.Http.HttpClient();
            
            // WebView cookies'lerini al
            string cookies = await GetWebViewCookies(url);
            cancellationToken.ThrowIfCancellationRequested();
            // The Cookie header is added only when the WebView holds cookies for this address,
            // which lets the request share the page's session.
            if (!string.IsNullOrEmpty(cookies))
            {
                httpClient.DefaultRequestHeaders.Add("Cookie", cookies);
            }
            
            // User-Agent ekle
            httpClient.DefaultRequestHeaders.Add("User-Agent", "Mozilla/5.0 (Linux; Android 11; Honeywell) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/91.0.4472.120 Mobile Safari/537.36");
            
            // PDF dosyasını indir
            var response = await httpClient.GetAsync(url, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            
            if (response.IsSuccessStatusCode)
            {
                var fileBytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                
                string fileName = $"palet_fisi_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";
                
                // Content-Disposition'dan dosya adı al
                if (contentDisposition != null && contentDisposition.Contains("filename="))
                {
                    // Adding 9 skips past "filename=". For attachment; filename="fis 12.pdf";
                    // size=3, the text up to the next semicolon is "fis 12.pdf" with quotes, and
                    // trimming gives fis 12.pdf. With no later semicolon, the value runs to the
                    // end of the header.
                    var startIndex = contentDisposition.IndexOf("filename=") + 9;
                    var endIndex = contentDisposition.IndexOf(";", startIndex);
                    if (endIndex == -1) endIndex = contentDisposition.Length;
                    // GetFileName keeps only the last path segment, so ../x/y.pdf becomes y.pdf.
                    // An empty result, "." or ".." keeps the timestamp name.
                    var headerFileName = System.IO.Path.GetFileName(contentDisposition.Substring(startIndex, endIndex - startIndex).Trim('"'));
                    if (!string.IsNullOrWhiteSpace(headerFileName) && headerFileName != "." && headerFileName != "..")
                    {
                        fileName = headerFileName;
                    }
                }
                
                // Downloads klasörüne kaydet
                var downloadsDir = Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDownloads);
                var filePath = System.IO.Path.Combine(downloadsDir.AbsolutePath, fileName);
                
                // WriteAllBytesAsync replaces any existing file with the same name.
                await System.IO.File.WriteAllBytesAsync(filePath, fileBytes, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                
                // Notification göster ve modal aç
                ShowDownloadNotification(fileName, filePath);
                // The notification and the dialog start only after the file is on disk. The dialog
                // is queued on the UI thread, so this call doesn't wait for the user.
                ShowOpenDocumentModal(fileName, filePath);
                
                // Downloading durumunu set et
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    _mainPage._isDownloading = false;
                    // The success status stays for five seconds, then UpdateSystemStatus is called
                    // unless the token is cancelled during the wait.
                    _mainPage.SetStatus("İndirildi", "#28a745");
                    // 5 saniye sonra sistem durumunu göster
                    if (_mainPage.CancellationTokenSource != null && !_mainPage.CancellationTokenSource.Token.IsCancellationRequested)
                    {
                        Task.Delay(5000, _mainPage.CancellationTokenSource.Token).ContinueWith(t => 
                        {
                            if (!t.IsCanceled)
                            {
                                MainThread.BeginInvokeOnMainThread(() => _mainPage.UpdateSystemStatus());
                            }
                        }, TaskContinuationOptions.OnlyOnRanToCompletion);
                    }
                });
            }
            else
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                
                // Error durumunu set et
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    _mainPage._isDownloading = false;
                    // A reply outside 200–299 shows the failure status, with the same five-second
                    // return to UpdateSystemStatus.
                    _mainPage.SetStatus("İndirme Başarısız", "#dc3545");
                    if (_mainPage.CancellationTokenSource != null && !_mainPage.CancellationTokenSource.Token.IsCancellationRequested)
                    {
                        Task.Delay(5000, _mainPage.CancellationTokenSource.Token).ContinueWith(t => 
                        {
                            if (!t.IsCanceled)
                            {
                                MainThread.BeginInvokeOnMainThread(() => _mainPage.UpdateSystemStatus());
                            }
                        }, TaskContinuationOptions.OnlyOnRanToCompletion);
                    }
                });
            }
        }
        catch (OperationCanceledException)
        {
            // İşlem iptal edildi, sessizce çık
        }
        catch (System.Exception)
        {
            // Error durumunu set et
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // Any other exception, such as a network or file error, shows the error status and
                // calls UpdateSystemStatus after three seconds.
                _mainPage._isDownloading = false;
                _mainPage.SetStatus("İndirme Hatası", "#dc3545");
                if (_mainPage.CancellationTokenSource != null && !_mainPage.CancellationTokenSource.Token.IsCancellationRequested)
                {
                    Task.Delay(3000, _mainPage.CancellationTokenSource.Token).ContinueWith(t => 
                    {
                        if (!t.IsCanceled)
                        {
                            MainThread.BeginInvokeOnMainThread(() => _mainPage.UpdateSystemStatus());
                        }
                    }, TaskContinuationOptions.OnlyOnRanToCompletion);
                }
            });
        }
    }

    /// <summary>
    /// Cookies are read only for the download's own address and only while the WebView has a native
    /// view; any failure gives an empty string.
    /// </summary>
    private async Task<string> GetWebViewCookies(string url)
    {
        try
        {
            // WebView'den cookies al
            if (_mainPage.MainWebView?.Handler?.PlatformView is WebView webView)
            {
                // İndirme adresinin kendi cookies'lerini al
                var cookies = global::Android.Webkit.CookieManager.Instance.GetCookie(url);
                // CookieManager returns every cookie for the URL as one "name=value; name=value"
                // string, which fits a Cookie header directly. It returns null when there are
                // none, and that becomes an empty string here.
                return cookies ?? "";
            }
            return "";
        }
        catch (System.Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// Posts a completion notification on the downloads channel. On Android 8.0 and later the
    /// channel has to exist first, and creating it again with the same id doesn't add a second
    /// channel. Any failure is swallowed.
    /// </summary>
    private void ShowDownloadNotification(string fileName, string filePath)
    {
        try
        {
            var notificationManager = (Android.App.NotificationManager?)Android.App.Application.Context.GetSystemService(Android.Content.Context.NotificationService);
            
            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.O)
            {
                var channel = new Android.App.NotificationChannel("downloads", "Downloads", Android.App.NotificationImportance.Default);
                notificationManager?.CreateNotificationChannel(channel);
            }

            var notification = new Android.App.Notification.Builder(Android.App.Application.Context, "downloads")
                .SetContentTitle("Palet Fişi İndirildi")
                .SetContentText(fileName)
                .SetSmallIcon(Android.Resource.Drawable.IcDialogInfo)
                .SetAutoCancel(true)
                .Build();

            notificationManager?.Notify(DateTime.Now.Millisecond, notification);
        }
        catch (System.Exception)
        {
        }
    }

    /// <summary>
    /// Queues a yes/no dialog on the UI thread and returns at once. The "Evet, Aç" button yields
    /// true and opens the file. The surrounding try covers only the posting, not the dialog or
    /// OpenDocument.
    /// </summary>
    private void ShowOpenDocumentModal(string fileName, string filePath)
    {
        try
        {
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                var result = await _mainPage.DisplayAlert("Belge Açılsın mı?", 
                    $"{fileName} dosyası başarıyla indirildi. Belgeyi açmak istiyor musunuz?", 
                    "Evet, Aç", "Hayır");
                
                if (result)
                {
                    await OpenDocument(filePath);
                }
            });
        }
        catch (System.Exception)
        {
        }
    }

    /// <summary>
    /// Opens the saved PDF through a chooser of apps that handle application/pdf. A missing file
    /// shows one alert, and a failure outside the content URI attempt shows another.
    /// </summary>
    private async Task OpenDocument(string filePath)
    {
        try
        {
            var file = new Java.IO.File(filePath);
            if (file.Exists())
            {
                // Android 7.0+ için FileProvider kullan
                try
                {
                    // Builds a content URI under the package-name.fileprovider authority.
                    // GetUriForFile throws when no provider with that authority covers this path,
                    // which sends control to the file URI branch.
                    var contentUri = AndroidX.Core.Content.FileProvider.GetUriForFile(
                        Android.App.Application.Context, 
                        $"{Android.App.Application.Context.PackageName}.fileprovider", 
                        file);

                    var intent = new Android.Content.Intent(Android.Content.Intent.ActionView);
                    intent.SetDataAndType(contentUri, "application/pdf");
                    // The read grant lets the chosen app open the content URI. NewTask is needed
                    // because the activity is started from the application context rather than
                    // from an activity.
                    intent.AddFlags(Android.Content.ActivityFlags.GrantReadUriPermission);
                    intent.AddFlags(Android.Content.ActivityFlags.NewTask);

                    var chooser = Android.Content.Intent.CreateChooser(intent, "PDF'i Aç");
                    // The chooser is the intent actually started, so it needs NewTask as well.
                    chooser.AddFlags(Android.Content.ActivityFlags.NewTask);
                    Android.App.Application.Context.StartActivity(chooser);
                }
                catch (System.Exception)
                {
                    // Fallback: Eski yöntem
                    var uri = Android.Net.Uri.FromFile(file);
                    var intent = new Android.Content.Intent(Android.Content.Intent.ActionView);
                    intent.SetDataAndType(uri, "application/pdf");
                    intent.AddFlags(Android.Content.ActivityFlags.NewTask);

                    var chooser = Android.Content.Intent.CreateChooser(intent, "PDF'i Aç");
                    chooser.AddFlags(Android.Content.ActivityFlags.NewTask);
                    Android.App.Application.Context.StartActivity(chooser);
                }
            }
            else
            {
                await _mainPage.DisplayAlert("Hata", "Dosya bulunamadı.", "Tamam");
            }
        }
        catch (System.Exception)
        {
            await _mainPage.DisplayAlert("Hata", "Dosya açılamadı.", "Tamam");
        }
    }
}
