// The portal stand-in: `dotnet run --project stubs/Portal -- [PREFIX] [DATA_FILE]`.
var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
var data = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "portal.json"));
new Portal.PortalServer(prefix, data).Start();
Console.WriteLine($"portal on {prefix} with data {data}");
Thread.Sleep(Timeout.Infinite);
