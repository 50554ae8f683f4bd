using Android.Webkit;

namespace EvlaZa.Tests;

public class MainPageTests : AppTest
{
	MainPage Main => (MainPage)Phone.Page;

	void StartLoggedIn()
	{
		StoreSettings();
		Phone.Start();
		Shows("Oturum: Ayşe Yılmaz (E011)");
	}

	[Fact]
	public void StoredSettingsOpenThePortalLoggedInWithTheAppsClients()
	{
		StartLoggedIn();

		var view = Phone.WebView!;
		Assert.Equal(Url, view.Url);
		Assert.Contains("Bağlı", Phone.Render());
		Assert.True(view.Settings.JavaScriptEnabled && view.Settings.DomStorageEnabled);
		Assert.IsType<CustomWebViewClient>(view.WebViewClient);
		Assert.IsType<CustomWebChromeClient>(view.WebChromeClient);
	}

	[Fact]
	public void RefreshSessionAnswersThePageAndReportsARefusedLogin()
	{
		StartLoggedIn();
		Run("page {\"type\":\"refresh_session\",\"messageId\":\"m1\"}");
		Assert.True(Device.RunUntil(() => Phone.WebView!.EvaluatedScripts.Count == 2, 5));
		Assert.Matches("^window.postMessage\\(\\{\"type\":\"refresh_session_result\",\"messageId\":\"m1\",\"timestamp\":\\d+,\"success\":true,", Phone.WebView!.EvaluatedScripts[1]);
		Run($"link {Url}/");
		Shows("Oturum: Ayşe Yılmaz (E011)");

		ChangeData("depo123", "yeni-sifre");
		Run("page {\"type\":\"refresh_session\",\"messageId\":\"m2\"}");
		Shows("Giriş Başarısız");
		Assert.Contains("\"messageId\":\"m2\"", Phone.WebView!.EvaluatedScripts[2]);
		Assert.Contains("\"success\":false", Phone.WebView!.EvaluatedScripts[2]);
		Assert.True(Main.LoginFailed);
	}

	[Fact]
	public void LoginResultFailureAlertsWithReasonAndSuccessClearsIt()
	{
		StartLoggedIn();
		Run("page {\"type\":\"login_result\",\"success\":false,\"message\":\"Oturum süresi doldu\"}");
		Shows("ALERT «Giriş Başarısız»");
		Assert.Contains("Sebep: Oturum süresi doldu", Phone.Render());
		Assert.True(Main.LoginFailed);
		Assert.NotEqual(DateTime.MinValue, Main.LastLoginAttempt);
		Run("no");
		Shows("Giriş Başarısız\nWebView");

		Run("page {\"type\":\"login_result\",\"success\":true}");
		Assert.False(Main.LoginFailed);
		Assert.Equal(DateTime.MinValue, Main.LastLoginAttempt);
	}

	[Fact]
	public void NavigateBackLoadsItsUrlAndIgnoresOtherMessages()
	{
		StartLoggedIn();
		Run("page {\"type\":\"navigate_back\"}", "page {bozuk");
		Assert.Equal(Url, Phone.WebView!.Url);

		Run($"page {{\"type\":\"navigate_back\",\"url\":\"{Url}/?geri=1\"}}");
		Shows($"WebView {Url}/?geri=1 «Portal»");
	}

	[Fact]
	public void ConsoleMessagesAreSwallowed()
	{
		var client = new CustomWebChromeClient();
		Assert.True(client.OnConsoleMessage(new ConsoleMessage("[LOGIN-DEBUG] ERROR failed", "app.js", 12)));
		Assert.False(client.OnConsoleMessage(null));
	}
}
