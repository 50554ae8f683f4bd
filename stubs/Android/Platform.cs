// Stand-in for the Android platform classes that the app calls (Android.App, Android.Content, Android.OS,
// Android.Net, AndroidX) on this machine, which has no Android runtime. What the system would do on a
// phone is recorded and printed (Android.Device.Record); files go to the device folder.
using System.Reflection;

namespace Android.Content
{
	public class Context : Java.Lang.Object
	{
		public const string DownloadService = "download";
		public const string NotificationService = "notification";

		public Android.Content.Res.AssetManager Assets { get; } = new();

		/// <summary>The app's ApplicationId, which its build writes into its assembly's metadata.</summary>
		public string PackageName => GetType().Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
			.FirstOrDefault(a => a.Key == "ApplicationId")?.Value ?? GetType().Assembly.GetName().Name!.ToLowerInvariant();

		public object? GetSystemService(string name) => name switch
		{
			DownloadService => new Android.App.DownloadManager(),
			NotificationService => new Android.App.NotificationManager(),
			_ => null,
		};

		/// <summary>
		/// Only records the intent here; Android would start the matching activity.
		/// </summary>
		public void StartActivity(Intent intent) => Android.Device.Record($"StartActivity {intent}");
	}

	[Flags]
	public enum ActivityFlags { GrantReadUriPermission = 0x1, NewTask = 0x10000000 }

	public class Intent : Java.Lang.Object
	{
		public const string ActionView = "android.intent.action.VIEW";
		public const string ActionChooser = "android.intent.action.CHOOSER";

		public Intent(string action) => Action = action;
		public string Action { get; }
		public Android.Net.Uri? Data { get; private set; }
		public string? Type { get; private set; }
		public ActivityFlags Flags { get; private set; }
		public Intent? Target { get; private set; }
		public string? Title { get; private set; }

		public Intent SetDataAndType(Android.Net.Uri? data, string? type)
		{
			Data = data;
			Type = type;
			return this;
		}

		public Intent AddFlags(ActivityFlags flags)
		{
			Flags |= flags;
			return this;
		}

		public static Intent CreateChooser(Intent target, string? title) => new(ActionChooser) { Target = target, Title = title };

		public override string ToString() => Target == null
			? $"{Action} {Data} {Type} [{Flags}]"
			: $"{Action} \"{Title}\" [{Flags}] → {Target}";
	}
}

namespace Android.Content.PM
{
	[Flags]
	public enum ConfigChanges { Orientation = 0x80, ScreenLayout = 0x100, UiMode = 0x200, ScreenSize = 0x400, SmallestScreenSize = 0x800, Density = 0x1000 }
}

namespace Android.Content.Res
{
	public class AssetManager : Java.Lang.Object
	{
		/// <summary>The app's assets are copied beside its build output.</summary>
		public Stream Open(string fileName) => File.OpenRead(Path.Combine(AppContext.BaseDirectory, fileName));
	}
}

namespace Android.App
{
	public class Application : Android.Content.Context
	{
		public static Android.Content.Context Context { get; protected set; } = null!;
		public virtual void OnCreate() { }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class ApplicationAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.Class)]
	public class ActivityAttribute : Attribute
	{
		public string? Theme { get; set; }
		public bool MainLauncher { get; set; }
		public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
	}

	public enum DownloadVisibility { Visible = 0, VisibleNotifyCompleted = 1, Hidden = 2 }

	public class DownloadManager : Java.Lang.Object
	{
		public long Enqueue(Request request)
		{
			Android.Device.Record($"DownloadManager.Enqueue {request.Uri} → {request.Destination} \"{request.Title}\" ({request.Description}, {request.Visibility})");
			// Nothing is downloaded here and the returned id is the record count; Android's
			// DownloadManager fetches the file and returns its own download id.
			return Android.Device.Records.Count;
		}

		public class Request(Android.Net.Uri uri) : Java.Lang.Object
		{
			public Android.Net.Uri Uri { get; } = uri;
			public string? Destination { get; private set; }
			public string? Title { get; private set; }
			public string? Description { get; private set; }
			public DownloadVisibility Visibility { get; private set; }

			public Request SetNotificationVisibility(DownloadVisibility visibility)
			{
				Visibility = visibility;
				return this;
			}

			public Request SetDestinationInExternalPublicDir(string? dirType, string? subPath)
			{
				Destination = Path.Combine(Android.OS.Environment.GetExternalStoragePublicDirectory(dirType!).AbsolutePath, subPath!);
				return this;
			}

			public Request SetTitle(string? title)
			{
				Title = title;
				return this;
			}

			public Request SetDescription(string? description)
			{
				Description = description;
				return this;
			}
		}
	}

	public enum NotificationImportance { None = 0, Min = 1, Low = 2, Default = 3, High = 4 }

	public class NotificationChannel(string id, string name, NotificationImportance importance) : Java.Lang.Object
	{
		public override string ToString() => $"{id} \"{name}\" {importance}";
	}

	public class NotificationManager : Java.Lang.Object
	{
		public void CreateNotificationChannel(NotificationChannel channel) => Android.Device.Record($"NotificationManager.CreateNotificationChannel {channel}");
		/// <summary>
		/// Only records the notification; Android would show it.
		/// </summary>
		public void Notify(int id, Notification notification) => Android.Device.Record($"NotificationManager.Notify {id} {notification}");
	}

	public class Notification : Java.Lang.Object
	{
		string _text = "";
		public override string ToString() => _text;

		public class Builder(Android.Content.Context context, string channelId) : Java.Lang.Object
		{
			string? _title, _content;
			int _icon;
			bool _autoCancel;

			public Builder SetContentTitle(string? title)
			{
				_title = title;
				return this;
			}

			public Builder SetContentText(string? text)
			{
				_content = text;
				return this;
			}

			public Builder SetSmallIcon(int icon)
			{
				_icon = icon;
				return this;
			}

			public Builder SetAutoCancel(bool autoCancel)
			{
				_autoCancel = autoCancel;
				return this;
			}

			public Notification Build() => new() { _text = $"[{channelId}] \"{_title}\" {_content} (icon {_icon}, autoCancel {_autoCancel})" };
		}
	}
}

namespace Android.OS
{
	public class Bundle : Java.Lang.Object { }

	public enum BuildVersionCodes { O = 26, Tiramisu = 33, UpsideDownCake = 34 }

	public static class Build
	{
		public static class VERSION
		{
			/// <summary>
			/// Always reports UpsideDownCake here; on a phone this is the device's own API level.
			/// </summary>
			public static BuildVersionCodes SdkInt => BuildVersionCodes.UpsideDownCake;
		}
	}

	public static class Environment
	{
		public static string DirectoryDownloads => "Download";

		/// <summary>A public folder on the phone's shared storage, here in the device folder.</summary>
		public static Java.IO.File GetExternalStoragePublicDirectory(string type) =>
			new(Directory.CreateDirectory(Path.Combine(Android.Device.Folder, type)).FullName);
	}
}

namespace Android.Net
{
	public class Uri : Java.Lang.Object
	{
		readonly string _text;
		Uri(string text) => _text = text;
		/// <summary>
		/// A null text gives an empty URI here, whereas Android's Uri.parse throws on null.
		/// </summary>
		public static Uri Parse(string? text) => new(text ?? "");
		public static Uri FromFile(Java.IO.File file) => new(new System.Uri(file.AbsolutePath).AbsoluteUri);
		public override string ToString() => _text;
	}
}

namespace Android
{
	public static class Resource
	{
		public static class Drawable
		{
			public const int IcDialogInfo = 17301659;
		}
	}
}

namespace AndroidX.Core.Content
{
	public static class FileProvider
	{
		/// <summary>
		/// A content URI for a file under the public Downloads folder, the one folder that the app's
		/// paths resource (Platforms/Android/Resources/xml/file_paths.xml) shares; any other file throws, as on Android.
		/// </summary>
		public static Android.Net.Uri GetUriForFile(Android.Content.Context context, string authority, Java.IO.File file)
		{
			var downloads = Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDownloads).AbsolutePath;
			var relative = Path.GetRelativePath(downloads, file.AbsolutePath);
			if (relative.StartsWith("..") || Path.IsPathRooted(relative))
				throw new ArgumentException($"Failed to find configured root that contains {file.AbsolutePath}");
			return Android.Net.Uri.Parse($"content://{authority}/downloads/{relative.Replace('\\', '/')}");
		}
	}
}
