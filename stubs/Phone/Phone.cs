// Stand-in for a phone on this machine: starts the app as Android does (MainApplication, then MainActivity)
// on the device's main thread, shows the current screen as text and works its controls as a person would.
using System.Text;
using Device = Android.Device;
using EvlaZa;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace Phone;

public class Phone
{
	MainActivity _activity = null!;

	/// <summary>Switches on the phone with this device folder; preferences may be set before Start.</summary>
	public Phone(string deviceFolder) => Device.Use(deviceFolder);

	public void Start()
	{
		new MainApplication(IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer).OnCreate();
		_activity = new MainActivity();
		_activity.OnCreate(null);
	}

	public Page Page => Shell.Current?.CurrentPage ?? _activity.Window.Page!;

	public Android.Webkit.WebView? WebView => Visible(Page).OfType<Microsoft.Maui.Controls.WebView>().FirstOrDefault()?.Handler?.PlatformView as Android.Webkit.WebView;

	/// <summary>The elements a person sees: hidden ones and all inside them are left out.</summary>
	static IEnumerable<Element> Visible(Element element)
	{
		if (element is VisualElement { IsVisible: false })
			yield break;
		yield return element;
		foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
			foreach (var shown in Visible(child))
				yield return shown;
	}

	static IList<object> Rows(CollectionView list) => list.ItemsSource?.Cast<object>().ToList() ?? [];

	static string RowText(CollectionView list, object item)
	{
		var row = (View)list.ItemTemplate.CreateContent();
		row.BindingContext = item;
		return string.Join(" ", Visible(row).OfType<Label>().Select(l => l.Text));
	}

	public string Render()
	{
		var text = new StringBuilder($"== {Page.Title ?? Page.GetType().Name} ==\n");
		foreach (var element in Visible(Page))
		{
			var line = element switch
			{
				Label label => label.Text,
				Entry entry => $"[{entry.StyleId}] {entry.Placeholder}: {(entry.IsPassword ? new string('•', entry.Text?.Length ?? 0) : entry.Text)}",
				Button button => $"({button.Text}){(button.IsEnabled ? "" : " disabled")}",
				CollectionView list => string.Join("\n", Rows(list).Select((item, i) => $"{i + 1}. {RowText(list, item)}{(Equals(item, list.SelectedItem) ? "  ✓" : "")}")),
				Microsoft.Maui.Controls.WebView => $"WebView {WebView?.Url} «{WebView?.Title}» {WebView?.Text}",
				_ => null,
			};
			if (!string.IsNullOrEmpty(line))
				text.AppendLine(line);
		}
		if (Page.ToolbarItems.Count > 0)
			text.AppendLine("toolbar: " + string.Join(" ", Page.ToolbarItems.Select(t => $"({t.Text})")));
		if (MauiAppCompatActivity.OpenAlert is { } alert)
			text.AppendLine($"ALERT «{alert.Title}» {alert.Message} [yes: {alert.Accept}] [no: {alert.Cancel}]");
		return text.ToString();
	}

	/// <summary>Carries out one command on the main thread; the app's own work runs on as the queue is run.</summary>
	public void Execute(string command)
	{
		var parts = command.Trim().Split(' ', 2);
		var rest = parts.Length > 1 ? parts[1] : "";
		var shown = Visible(Page).ToList();
		switch (parts[0])
		{
			case "type":
				var words = rest.Split(' ', 2);
				var entry = shown.OfType<Entry>().FirstOrDefault(e => e.StyleId == words[0]) ?? throw new ArgumentException($"no entry {words[0]}");
				entry.Text = words.Length > 1 ? words[1] : "";
				break;
			case "tap":
				if (shown.OfType<Button>().FirstOrDefault(b => b.Text == rest) is { } button)
					((IButtonController)button).SendClicked();
				else
					((IMenuItemController)(Page.ToolbarItems.FirstOrDefault(t => t.Text == rest) ?? throw new ArgumentException($"no button {rest}"))).Activate();
				break;
			case "pick":
				var list = shown.OfType<CollectionView>().First();
				list.SelectedItem = Rows(list)[int.Parse(rest) - 1];
				break;
			case "yes":
			case "no":
				MauiAppCompatActivity.AnswerAlert(parts[0] == "yes");
				break;
			case "link":
				(WebView ?? throw new InvalidOperationException("no web page")).FollowLink(rest);
				break;
			case "page":
				(WebView ?? throw new InvalidOperationException("no web page")).CallFromPage("MauiBridge", "postMessage", rest).Wait();
				break;
			case "wait":
				Device.RunUntil(() => false, double.Parse(rest, System.Globalization.CultureInfo.InvariantCulture));
				break;
			default:
				throw new ArgumentException($"unknown command {parts[0]}");
		}
	}
}
