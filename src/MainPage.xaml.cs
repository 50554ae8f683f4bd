/*
 * Hosts the portal in an Android WebView and keeps its session alive. Each time the page appears,
 * it reloads the stored settings and sends invalid ones to SettingsPage. Otherwise it logs in
 * through the mobile login API and copies the returned cookies into Android's CookieManager. Only
 * then does it point the WebView at the server, so the portal's first request already carries the
 * session. The outcome is posted back to the page with window.postMessage, and the status label
 * reflects LoginFailed unless _isDownloading is set.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using EvlaZa.Models;
using EvlaZa.Services;

namespace EvlaZa;

public partial class MainPage : ContentPage
{
    private readonly SettingsService _settingsService;
    private AppSettings _settings = new();

    // Sayfa her göründüğünde yenilenir, kaybolduğunda iptal edilir
    public CancellationTokenSource? CancellationTokenSource { get; private set; }
    public bool _isDownloading;
    public bool LoginFailed { get; set; }
    public DateTime LastLoginAttempt { get; set; }

    public MainPage(SettingsService settingsService)
    {
        InitializeComponent();
        _settingsService = settingsService;
        // Platform setup needs the native view, so it waits for HandlerChanged.
        MainWebView.HandlerChanged += OnWebViewHandlerChanged;
    }

    // Android WebView'e projenin client'larını ve köprüyü bağla
    private void OnWebViewHandlerChanged(object? sender, EventArgs e)
    {
        // Nothing is attached unless the platform view is an Android WebView, for example when the
        // handler is removed and Handler is null.
        if (MainWebView.Handler?.PlatformView is Android.Webkit.WebView webView)
        {
            webView.Settings.JavaScriptEnabled = true;
            webView.Settings.DomStorageEnabled = true;
            webView.SetWebViewClient(new CustomWebViewClient(this));
            webView.SetWebChromeClient(new CustomWebChromeClient());
            webView.SetDownloadListener(new CustomDownloadListener(this));
            // Makes the bridge reachable from page script as window.MauiBridge, which needs the
            // JavaScript setting above.
            webView.AddJavascriptInterface(new SessionRefreshHandler(this), "MauiBridge");
        }
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        CancellationTokenSource = new CancellationTokenSource();
        _settings = _settingsService.LoadSettings();

        // Ayarlar eksikse ayarlar sayfasını aç
        if (!_settings.IsValid())
        {
            // No login is tried with incomplete settings; IsValid does not look at ServerUrl.
            await Shell.Current.GoToAsync(nameof(SettingsPage));
            return;
        }

        UpdateSystemStatus();
        // Otomatik giriş: oturumu yenile, sonra portalı yükle
        await RefreshSessionInBackground("", CancellationTokenSource.Token);
        // Runs even after a failed or cancelled refresh, since a cancelled refresh returns
        // normally.
        MainWebView.Source = _settings.ServerUrl;
    }

    protected override void OnDisappearing()
    {
        CancellationTokenSource?.Cancel();
        base.OnDisappearing();
    }

    private async void OnSettingsClicked(object? sender, EventArgs e)
    {
        await Shell.Current.GoToAsync(nameof(SettingsPage));
    }

    public void SetStatus(string text, string color)
    {
        StatusLabel.Text = text;
        StatusLabel.TextColor = Color.FromArgb(color);
    }

    // İndirme sürmüyorsa kalıcı durumu göster
    public void UpdateSystemStatus()
    {
        if (_isDownloading)
            return;

        if (LoginFailed)
            SetStatus("Giriş Başarısız", "#dc3545");
        else
            SetStatus($"Bağlı: {_settings.Username}", "#28a745");
    }

    /// <summary>
    /// Logs in again through the app's mobile login with the saved settings, hands the session cookies to
    /// the WebView and answers the page with a refresh_session_result message.
    /// </summary>
    public async Task RefreshSessionInBackground(string messageId, CancellationToken token)
    {
        RefreshSessionResponse? result;
        try
        {
            // Reads the settings once, so a reload during the request cannot mix two sets.
            var settings = _settings;
            var cookies = new CookieContainer();
            // A fresh container holds only this login's cookies. The 10-second timeout surfaces as
            // a cancellation while token is not cancelled, so it is reported as a failure rather
            // than ignored.
            using var client = new HttpClient(new HttpClientHandler { CookieContainer = cookies }) { Timeout = TimeSpan.FromSeconds(10) };
            var json = JsonSerializer.Serialize(new { username = settings.Username, password = settings.Password, employee_id = settings.EmployeeId });
            var response = await client.PostAsync($"{settings.ServerUrl}/api/mobile_login.php", new StringContent(json, Encoding.UTF8, "application/json"), token);
            // The HTTP status is not checked. A non-JSON body throws into the catch below, and a
            // literal null gives a null result, which counts as failure.
            result = JsonSerializer.Deserialize<RefreshSessionResponse>(await response.Content.ReadAsStringAsync(token), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            if (result?.Success == true)
            {
                // A ServerUrl that is not an absolute URI throws here and turns a successful login
                // into a failure; only name and value are copied, each with path=/.
                foreach (Cookie cookie in cookies.GetCookies(new Uri(settings.ServerUrl)))
                    Android.Webkit.CookieManager.Instance.SetCookie(settings.ServerUrl, $"{cookie.Name}={cookie.Value}; path=/");
                Android.Webkit.CookieManager.Instance.Flush();
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Only cancellation of this page's token ends quietly, with no status change and no
            // answer to the page.
            return;
        }
        catch (Exception ex)
        {
            result = new RefreshSessionResponse { Message = ex.Message };
        }

        var success = result?.Success == true;
        // The label and WebView are updated on the main thread, since this method may be resumed
        // on another one.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            LoginFailed = !success;
            if (success)
            {
                UpdateSystemStatus();
            }
            else
            {
                LastLoginAttempt = DateTime.Now;
                SetStatus("Giriş Başarısız", "#dc3545");
            }

            // Sayfaya sonucu bildir
            var message = new JavaScriptMessage
            {
                Type = "refresh_session_result",
                MessageId = messageId,
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Success = success,
                Message = result?.Message,
            };
            // JSON is a valid JavaScript expression, so the message goes into the script as an
            // object literal; a null Message is left out.
            var script = JsonSerializer.Serialize(message, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            });
            (MainWebView.Handler?.PlatformView as Android.Webkit.WebView)?.EvaluateJavascript($"window.postMessage({script}, \"*\");", null);
        });
    }
}
