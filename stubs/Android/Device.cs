// Stand-in for the phone itself on this machine: its storage folder, its main thread's queue, the
// preferences and secure storage it keeps for the app, and a record of what the system was asked to do.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Microsoft.Maui.Storage;

namespace Android;

public static class Device
{
	static BlockingCollection<Action> _queue = new();

	/// <summary>What a phone keeps between runs: preferences, secure storage and Download/.</summary>
	public static string Folder { get; private set; } = "";
	public static Thread MainThread { get; private set; } = Thread.CurrentThread;
	public static List<string> Records { get; } = new();
	public static Store Preferences { get; private set; } = null!;
	public static Store SecureStorage { get; private set; } = null!;

	/// <summary>Switches the phone on with this folder as its storage; a new queue, empty records.</summary>
	public static void Use(string folder)
	{
		Folder = Directory.CreateDirectory(folder).FullName;
		Preferences = new Store(System.IO.Path.Combine(Folder, "preferences.json"));
		SecureStorage = new Store(System.IO.Path.Combine(Folder, "secure_storage.json"));
		_queue = new();
		lock (Records)
			Records.Clear();
	}

	public static void Record(string text)
	{
		lock (Records)
			Records.Add(text);
		Console.WriteLine($"[android] {text}");
	}

	public static void Post(Action action) => _queue.Add(action);

	/// <summary>Makes the calling thread the main thread: its dispatcher and its await continuations post here.</summary>
	internal static void BecomeMainThread()
	{
		MainThread = Thread.CurrentThread;
		SynchronizationContext.SetSynchronizationContext(new MainContext());
		Microsoft.Maui.Dispatching.DispatcherProvider.SetCurrent(new MainDispatcher());
	}

	/// <summary>Runs the main thread's queue until done() holds or the time is up; tells whether done() held.</summary>
	public static bool RunUntil(Func<bool> done, double seconds)
	{
		var end = DateTime.Now.AddSeconds(seconds);
		while (!done())
		{
			var left = end - DateTime.Now;
			if (left <= TimeSpan.Zero)
				return false;
			if (_queue.TryTake(out var action, left < TimeSpan.FromMilliseconds(50) ? left : TimeSpan.FromMilliseconds(50)))
				action();
		}
		return true;
	}

	/// <summary>Runs the queue until nothing has come for the quiet time, or the limit is reached.</summary>
	public static void RunUntilQuiet(double quietSeconds, double limitSeconds)
	{
		var end = DateTime.Now.AddSeconds(limitSeconds);
		while (DateTime.Now < end && _queue.TryTake(out var action, TimeSpan.FromSeconds(quietSeconds)))
			action();
	}

	class MainContext : SynchronizationContext
	{
		public override void Post(SendOrPostCallback d, object? state) => Device.Post(() => d(state));
		public override SynchronizationContext CreateCopy() => this;
	}

	class MainDispatcher : Microsoft.Maui.Dispatching.IDispatcherProvider, Microsoft.Maui.Dispatching.IDispatcher
	{
		public Microsoft.Maui.Dispatching.IDispatcher? GetForCurrentThread() => IsDispatchRequired ? null : this;
		public bool IsDispatchRequired => Thread.CurrentThread != MainThread;
		public bool Dispatch(Action action)
		{
			Post(action);
			return true;
		}
		public bool DispatchDelayed(TimeSpan delay, Action action)
		{
			Task.Delay(delay).ContinueWith(_ => Post(action));
			return true;
		}
		public Microsoft.Maui.Dispatching.IDispatcherTimer CreateTimer() => throw new NotSupportedException();
	}

	/// <summary>Keys and values kept as text in one JSON file, for MAUI's Preferences and SecureStorage.</summary>
	public class Store(string path) : IPreferences, ISecureStorage
	{
		Dictionary<string, string> Read() => File.Exists(path)
			? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new()
			: new();

		void Write(Dictionary<string, string> values) => File.WriteAllText(path, JsonSerializer.Serialize(values));

		public bool ContainsKey(string key, string? sharedName = null) => Read().ContainsKey(key);

		public void Remove(string key, string? sharedName = null)
		{
			var values = Read();
			values.Remove(key);
			Write(values);
		}

		public void Clear(string? sharedName = null) => Write(new());

		public void Set<T>(string key, T value, string? sharedName = null)
		{
			var values = Read();
			values[key] = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
			Write(values);
		}

		public T Get<T>(string key, T defaultValue, string? sharedName = null) =>
			Read().TryGetValue(key, out var text) ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue;

		public Task<string?> GetAsync(string key) => Task.FromResult(Read().GetValueOrDefault(key));

		public Task SetAsync(string key, string value)
		{
			Set(key, value);
			return Task.CompletedTask;
		}

		bool ISecureStorage.Remove(string key)
		{
			var had = ContainsKey(key);
			Remove(key);
			return had;
		}

		public void RemoveAll() => Clear();
	}
}
