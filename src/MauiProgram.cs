/*
 * Builds the MAUI app with App as root, registers the OpenSans font as OpenSansRegular, and
 * registers one shared SettingsService for the whole app.
 */
using Microsoft.Extensions.Logging;
using EvlaZa.Services;

namespace EvlaZa;

public static class MauiProgram
{
	public static MauiApp CreateMauiApp()
	{
		var builder = MauiApp.CreateBuilder();
		builder
			.UseMauiApp<App>()
			.ConfigureFonts(fonts =>
			{
				fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
			});

		// Services
		builder.Services.AddSingleton<SettingsService>();

		return builder.Build();
	}
}
