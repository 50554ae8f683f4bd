// Stand-in for Android.Webkit on this machine, which has no Android runtime. The WebView fetches pages over
// HTTP with the CookieManager's cookies and calls its clients as Android's does; no JavaScript runs, so the
// phone types what a page's script would post, and scripts the app evaluates are recorded.
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Android.Webkit;

public enum ClientError { Unknown = -1, HostLookup = -2, Connect = -6, Timeout = -8 }

public interface IWebResourceRequest
{
	Android.Net.Uri? Url { get; }
	bool IsForMainFrame { get; }
}

public interface IDownloadListener
{
	void OnDownloadStart(string? url, string? userAgent, string? contentDisposition, string? mimetype, long contentLength);
}

public interface IValueCallback { }

[AttributeUsage(AttributeTargets.Method)]
public class JavascriptInterfaceAttribute : Attribute { }

public class WebResourceError(ClientError errorCode, string description) : Java.Lang.Object
{
	public ClientError ErrorCode { get; } = errorCode;
	public string Description { get; } = description;
}

public class WebResourceResponse(int statusCode) : Java.Lang.Object
{
	public int StatusCode { get; } = statusCode;
}

public class ConsoleMessage(string? message, string? sourceId, int lineNumber) : Java.Lang.Object
{
	public string? Message() => message;
	public string? SourceId() => sourceId;
	public int LineNumber() => lineNumber;
}

public class WebViewClient : Java.Lang.Object
{
	public virtual bool ShouldOverrideUrlLoading(WebView? view, IWebResourceRequest? request) => false;
	public virtual void OnReceivedError(WebView? view, IWebResourceRequest? request, WebResourceError? error) { }
	public virtual void OnReceivedHttpError(WebView? view, IWebResourceRequest? request, WebResourceResponse? errorResponse) { }
	public virtual void OnPageFinished(WebView? view, string? url) { }
}

public class WebChromeClient : Java.Lang.Object
{
	public virtual bool OnConsoleMessage(ConsoleMessage? consoleMessage) => false;
}

public class WebSettings : Java.Lang.Object
{
	/// <summary>
	/// These flags change nothing in this stub, which runs no script either way.
	/// </summary>
	public bool JavaScriptEnabled { get; set; }
	public bool DomStorageEnabled { get; set; }
}

/// <summary>Session cookies per host, as the WebView sends them.</summary>
public class CookieManager : Java.Lang.Object
{
	readonly Dictionary<string, Dictionary<string, string>> _hosts = new();

	public static CookieManager Instance { get; private set; } = new();

	/// <summary>A new phone starts with no cookies.</summary>
	internal static void Reset() => Instance = new();

	static string Host(string url) => new System.Uri(url).Authority;

	public void SetCookie(string url, string? value)
	{
		// Keeps only the name=value part, filed under the URL's host and port, and drops path,
		// expiry and other attributes that Android's CookieManager honours.
		var pair = (value ?? "").Split(';')[0].Split('=', 2);
		if (pair.Length < 2)
			return;
		lock (_hosts)
		{
			if (!_hosts.TryGetValue(Host(url), out var cookies))
				_hosts[Host(url)] = cookies = new();
			cookies[pair[0].Trim()] = pair[1].Trim();
		}
	}

	public string? GetCookie(string url)
	{
		lock (_hosts)
			return _hosts.TryGetValue(Host(url), out var cookies) && cookies.Count > 0
				? string.Join("; ", cookies.Select(c => $"{c.Key}={c.Value}"))
				: null;
	}

	/// <summary>
	/// Does nothing here; on Android it writes the cookies to persistent storage.
	/// </summary>
	public void Flush() { }
}

public class WebView : Java.Lang.Object
{
	static readonly HttpClient Http = new(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = true }) { Timeout = TimeSpan.FromSeconds(10) };

	IDownloadListener? _downloadListener;
	readonly Dictionary<string, object> _interfaces = new();

	public WebView(Android.Content.Context? context) { }

	public WebSettings Settings { get; } = new();
	public string? Url { get; private set; }
	public string? Title { get; private set; }
	/// <summary>The page as loaded; Text is what a person reads of it.</summary>
	public string Html { get; private set; } = "";
	public string Text => Regex.Replace(Regex.Replace(Regex.Replace(Html, @"<(script|style|title)[\s\S]*?</\1>", " "), "<[^>]+>", " "), @"\s+", " ").Trim();
	public List<string> EvaluatedScripts { get; } = new();

	public WebViewClient WebViewClient { get; private set; } = new();
	public WebChromeClient? WebChromeClient { get; private set; }

	public void SetWebViewClient(WebViewClient client) => WebViewClient = client;
	public void SetWebChromeClient(WebChromeClient? client) => WebChromeClient = client;
	public void SetDownloadListener(IDownloadListener? listener) => _downloadListener = listener;
	public void AddJavascriptInterface(Java.Lang.Object obj, string name) => _interfaces[name] = obj;

	public void EvaluateJavascript(string script, IValueCallback? resultCallback)
	{
		// The script is recorded, not run, and the callback is never called, unlike Android's
		// WebView.
		EvaluatedScripts.Add(script);
		Android.Device.Record($"WebView.EvaluateJavascript {script}");
	}

	public void LoadDataWithBaseURL(string? baseUrl, string data, string? mimeType, string? encoding, string? historyUrl)
	{
		Show(baseUrl, data);
		Android.Device.Post(() => WebViewClient.OnPageFinished(this, baseUrl));
	}

	/// <summary>Fetches the page off the main thread; the clients hear of it on the main thread.</summary>
	public void LoadUrl(string url)
	{
		var request = new Request(url);
		_ = Task.Run(async () =>
		{
			Action done;
			try
			{
				using var message = new HttpRequestMessage(HttpMethod.Get, url);
				message.Headers.TryAddWithoutValidation("Cookie", CookieManager.Instance.GetCookie(url));
				using var response = await Http.SendAsync(message);
				if (response.Headers.TryGetValues("Set-Cookie", out var cookies))
					foreach (var cookie in cookies)
						CookieManager.Instance.SetCookie(url, cookie);
				var headers = response.Content.Headers;
				if (headers.ContentDisposition?.DispositionType == "attachment")
				{
					var (disposition, type, length) = (headers.ContentDisposition.ToString(), headers.ContentType?.MediaType, headers.ContentLength ?? -1);
					done = () => _downloadListener?.OnDownloadStart(url, "WebView", disposition, type, length);
				}
				else
				{
					var html = await response.Content.ReadAsStringAsync();
					var status = (int)response.StatusCode;
					done = () =>
					{
						if (status >= 400)
							WebViewClient.OnReceivedHttpError(this, request, new WebResourceResponse(status));
						Show(url, html);
						WebViewClient.OnPageFinished(this, url);
					};
				}
			}
			catch (Exception e)
			{
				var code = e switch
				{
					TaskCanceledException => ClientError.Timeout,
					HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError } => ClientError.HostLookup,
					HttpRequestException => ClientError.Connect,
					_ => ClientError.Unknown,
				};
				done = () =>
				{
					Show(url, $"<html><head><title>Web sayfası mevcut değil</title></head><body>{WebUtility.HtmlEncode(e.Message)}</body></html>");
					WebViewClient.OnReceivedError(this, request, new WebResourceError(code, e.Message));
					WebViewClient.OnPageFinished(this, url);
				};
			}
			Android.Device.Post(done);
		});
	}

	void Show(string? url, string html)
	{
		Url = url;
		Html = html;
		Title = Regex.Match(html, @"<title>([\s\S]*?)</title>") is { Success: true } m ? WebUtility.HtmlDecode(m.Groups[1].Value.Trim()) : url;
	}

	/// <summary>The person taps a link in the page: the client may take it, else the page loads.</summary>
	public void FollowLink(string url)
	{
		if (!WebViewClient.ShouldOverrideUrlLoading(this, new Request(url)))
			LoadUrl(url);
	}

	/// <summary>The page's script calls window.name.method(args): a [JavascriptInterface] method exported under that name, on a WebView thread.</summary>
	public Task CallFromPage(string name, string method, params object[] args)
	{
		var target = _interfaces.GetValueOrDefault(name);
		var found = target?.GetType().GetMethods().FirstOrDefault(m => m.GetCustomAttribute<JavascriptInterfaceAttribute>() != null
			&& m.GetCustomAttribute<Java.Interop.ExportAttribute>()?.Name == method);
		if (found == null)
			throw new InvalidOperationException($"window.{name}.{method} is not a function");
		return Task.Run(() => found.Invoke(target, args));
	}

	class Request(string url) : IWebResourceRequest
	{
		public Android.Net.Uri? Url { get; } = Android.Net.Uri.Parse(url);
		public bool IsForMainFrame => true;
	}
}
