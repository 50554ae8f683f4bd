global using Device = Android.Device;
using System.Net;
using System.Net.Sockets;
using Portal;

// The app is static state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvlaZa.Tests;

/// <summary>The portal stand-in on a free port with its own copy of the data, and a phone on a fresh device folder.</summary>
public abstract class AppTest : IDisposable
{
	protected readonly string Folder = Directory.CreateTempSubdirectory("evlaza-").FullName;
	protected readonly string DataFile;
	protected readonly string Url;
	protected readonly PortalServer Portal;
	protected readonly Phone.Phone Phone;

	protected AppTest()
	{
		DataFile = Path.Combine(Folder, "portal.json");
		File.Copy(Path.Combine(AppContext.BaseDirectory, "portal.json"), DataFile);
		var socket = new TcpListener(IPAddress.Loopback, 0);
		socket.Start();
		Url = $"http://127.0.0.1:{((IPEndPoint)socket.LocalEndpoint).Port}";
		socket.Stop();
		Portal = new PortalServer(Url + "/", DataFile);
		Portal.Start();
		Phone = new Phone.Phone(Path.Combine(Folder, "device"));
		Device.Preferences.Set("ServerUrl", Url);
	}

	/// <summary>Settings as the settings page saves them, for account "depo" and its employee 11.</summary>
	protected void StoreSettings(string password = "depo123")
	{
		Device.Preferences.Set("Username", "depo");
		Device.Preferences.Set("EmployeeId", 11);
		Device.SecureStorage.SetAsync("Password", password);
	}

	protected void Run(params string[] commands)
	{
		foreach (var command in commands)
		{
			Phone.Execute(command);
			Device.RunUntilQuiet(0.2, 5);
		}
	}

	/// <summary>Runs the main thread until the screen shows the text.</summary>
	protected void Shows(string text, double seconds = 10) =>
		Assert.True(Device.RunUntil(() => Phone.Render().Contains(text), seconds), $"not shown: {text}\n{Phone.Render()}");

	protected void ChangeData(string from, string to) => File.WriteAllText(DataFile, File.ReadAllText(DataFile).Replace(from, to));

	public void Dispose() => Portal.Stop();
}
