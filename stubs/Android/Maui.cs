// Stand-in for MAUI's Android host (MauiApplication, MauiAppCompatActivity) on this machine, which has no
// Android workload: it starts the MAUI app on the device's main thread and gives the window, the Shell,
// each page shown and each WebView on it a handler, as MAUI's Android platform does.
using System.Reflection;
using Android.Runtime;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Storage;

namespace Microsoft.Maui;

public abstract class MauiApplication : Android.App.Application
{
	protected MauiApplication(IntPtr handle, JniHandleOwnership ownership) { }

	public static MauiApplication Current { get; private set; } = null!;
	public IApplication Application { get; private set; } = null!;
	public IServiceProvider Services { get; private set; } = null!;

	protected abstract MauiApp CreateMauiApp();

	public override void OnCreate()
	{
		Current = this;
		Context = this;
		Android.Device.BecomeMainThread();
		Android.Webkit.CookieManager.Reset();
		// MAUI keeps the setters of its storage defaults internal.
		typeof(Preferences).GetMethod("SetDefault", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [Android.Device.Preferences]);
		typeof(SecureStorage).GetMethod("SetDefault", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [Android.Device.SecureStorage]);
		var app = CreateMauiApp();
		Services = app.Services;
		Application = Services.GetRequiredService<IApplication>();
		base.OnCreate();
	}
}

public class MauiAppCompatActivity : Android.Content.Context
{
	MauiContext _context = null!;

	public Window Window { get; private set; } = null!;

	/// <summary>The alert a page has open, until the person or a test answers it.</summary>
	public static AlertArguments? OpenAlert { get; private set; }

	public static void AnswerAlert(bool accept)
	{
		var alert = OpenAlert;
		OpenAlert = null;
		alert?.SetResult(accept);
	}

	protected internal virtual void OnCreate(Android.OS.Bundle? savedInstanceState)
	{
		OpenAlert = null;
		_context = new MauiContext(new Services(MauiApplication.Current.Services));
		Window = (Window)MauiApplication.Current.Application.CreateWindow(new ActivationState(_context));
		Attach(Window, new ElementHandler());
		if (Window.Page is Shell shell)
		{
			Attach(shell, new PageHandler());
			((IShellContentController)shell.CurrentItem.CurrentItem.CurrentItem).GetOrCreateContent();
			shell.Navigated += (_, _) => Show(shell.CurrentPage);
		}
		((IWindow)Window).Created();
		((IWindow)Window).Activated();
		Show(Window.Page is Shell s ? s.CurrentPage : Window.Page);
	}

	void Show(Page? page)
	{
		if (page?.Handler == null)
			Attach(page, new PageHandler());
		foreach (var webView in page?.GetVisualTreeDescendants().OfType<WebView>() ?? [])
			if (webView.Handler == null)
				Attach(webView, new WebViewHandler());
	}

	void Attach(IElement? element, IElementHandler handler)
	{
		if (element == null)
			return;
		handler.SetMauiContext(_context);
		element.Handler = handler;
	}

	/// <summary>The app's services, and the alert dialog that MAUI asks them for.</summary>
	class Services(IServiceProvider services) : IKeyedServiceProvider
	{
		public object? GetService(Type serviceType) => services.GetService(serviceType);

		public object? GetKeyedService(Type serviceType, object? serviceKey)
		{
			if (serviceKey as string == "Microsoft.Maui.Controls.DisplayAlert")
				return new Func<Page, AlertArguments, Task<bool>>((page, alert) =>
				{
					OpenAlert = alert;
					Android.Device.Record($"Alert \"{alert.Title}\": {alert.Message} [{alert.Accept}] [{alert.Cancel}]");
					return alert.Result.Task;
				});
			return (services as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);
		}

		public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
			GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service for {serviceType}");
	}

	class ElementHandler() : ElementHandler<IElement, object>(new PropertyMapper<IElement, ElementHandler>())
	{
		protected override object CreatePlatformElement() => new();
	}

	class PageHandler() : ViewHandler<IView, object>(new PropertyMapper<IView, PageHandler>())
	{
		protected override object CreatePlatformView() => new();
	}

	/// <summary>A MAUI WebView shown by Android's WebView; its Source is loaded with LoadUrl.</summary>
	class WebViewHandler() : ViewHandler<IWebView, Android.Webkit.WebView>(new PropertyMapper<IWebView, WebViewHandler>
	{
		[nameof(IWebView.Source)] = (handler, view) =>
		{
			if (view.Source is UrlWebViewSource source && !string.IsNullOrEmpty(source.Url))
				handler.PlatformView.LoadUrl(source.Url);
		},
	})
	{
		protected override Android.Webkit.WebView CreatePlatformView() => new(Android.App.Application.Context);
	}
}
