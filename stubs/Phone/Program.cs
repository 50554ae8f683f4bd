// The phone's console: `dotnet run --project stubs/Phone -- [--device DIR] [--set KEY=VALUE]...`, then one
// command a line (type, tap, pick, yes, no, link, page, wait, quit) from the keyboard or a script.
using System.Collections.Concurrent;

var device = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".evlaza-phone");
var settings = new List<string[]>();
for (var i = 0; i < args.Length - 1; i += 2)
{
	if (args[i] == "--device")
		device = args[i + 1];
	else if (args[i] == "--set")
		settings.Add(args[i + 1].Split('=', 2));
}

var phone = new Phone.Phone(device);
foreach (var setting in settings)
	Android.Device.Preferences.Set(setting[0], setting[1]);
Console.WriteLine($"device: {Android.Device.Folder}");
phone.Start();

var commands = new BlockingCollection<string>();
new Thread(() =>
{
	while (Console.ReadLine() is { } line)
		commands.Add(line);
	commands.Add("quit");
}) { IsBackground = true }.Start();

var shown = "";
void Show(bool always)
{
	Android.Device.RunUntilQuiet(0.3, 5);
	var screen = phone.Render();
	if (always || screen != shown)
		Console.WriteLine(screen);
	shown = screen;
}

Show(true);
while (true)
{
	Show(false);
	if (!commands.TryTake(out var command, 200) || string.IsNullOrWhiteSpace(command))
		continue;
	if (command.Trim() == "quit")
		break;
	Console.WriteLine($"> {command}");
	try
	{
		phone.Execute(command);
	}
	catch (Exception e)
	{
		Console.WriteLine($"! {e.GetBaseException().Message}");
	}
	Show(true);
}
