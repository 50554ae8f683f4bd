namespace EvlaZa;

public class AppShell : Shell
{
	public AppShell(IServiceProvider services)
	{
		// MainPage comes from the app's services, so it receives the SettingsService singleton.
		Items.Add(new ShellContent
		{
			Title = "EvlaZa",
			Route = nameof(MainPage),
			ContentTemplate = new DataTemplate(() => ActivatorUtilities.CreateInstance<MainPage>(services)),
		});
		Routing.RegisterRoute(nameof(SettingsPage), typeof(SettingsPage));
	}
}
