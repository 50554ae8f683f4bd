using Android.Webkit;
using WebView = Android.Webkit.WebView;

namespace EvlaZa.Tests;

public class OfflinePageTests : AppTest
{
	record Request(string Address, bool IsForMainFrame) : IWebResourceRequest
	{
		public Android.Net.Uri? Url => Android.Net.Uri.Parse(Address);
	}

	WebView StartOnPortal()
	{
		StoreSettings();
		Phone.Start();
		Shows("Oturum: Ayşe Yılmaz (E011)");
		return Phone.WebView!;
	}

	bool Offline(WebView view, double seconds) => Device.RunUntil(() => view.Title == "Bağlantı Kontrolü", seconds);

	[Fact]
	public void MainFrameFailureShowsOfflinePageUntilThePortalAnswersPing()
	{
		var view = StartOnPortal();
		view.WebViewClient.OnReceivedError(view, new Request($"{Url}/?sayfa=2", true), new WebResourceError(ClientError.Connect, "refused"));

		Assert.True(Offline(view, 2));
		Assert.Contains($"const lastUrl = \"{Url}/?sayfa=2\";", view.Html);
		Assert.True(Device.RunUntil(() => view.Url == $"{Url}/?sayfa=2" && view.Title == "Portal", 10));
	}

	[Fact]
	public void OnlyMainFrameConnectionFailuresSwitchAndAFailedPingKeepsTheOfflinePage()
	{
		var view = StartOnPortal();
		view.WebViewClient.OnReceivedError(view, new Request($"{Url}/style.css", false), new WebResourceError(ClientError.Connect, "refused"));
		view.WebViewClient.OnReceivedError(view, new Request($"{Url}/", true), new WebResourceError(ClientError.Unknown, "other"));
		view.WebViewClient.OnReceivedHttpError(view, new Request($"{Url}/", true), new WebResourceResponse(500));
		Assert.False(Offline(view, 1));

		view.WebViewClient.OnReceivedHttpError(view, new Request("http://127.0.0.1:9/", true), new WebResourceResponse(0));
		Assert.True(Offline(view, 2));
		Assert.False(Device.RunUntil(() => view.Title != "Bağlantı Kontrolü", 3));
	}
}
