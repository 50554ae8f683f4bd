using EvlaZa.Models;

namespace EvlaZa.Services;

/// <summary>
/// Keeps the settings on the device: the password in SecureStorage, the rest in Preferences, each under
/// its property's name.
/// </summary>
public class SettingsService
{
	// Portalın adresi; bir ayar olduğu için başka bir sunucuya yöneltilebilir
	public const string DefaultServerUrl = "https://portal.example";

	public AppSettings LoadSettings() => new()
	{
		ServerUrl = Preferences.Default.Get(nameof(AppSettings.ServerUrl), DefaultServerUrl),
		Username = Preferences.Default.Get(nameof(AppSettings.Username), ""),
		EmployeeId = Preferences.Default.Get(nameof(AppSettings.EmployeeId), 0),
		Password = SecureStorage.Default.GetAsync(nameof(AppSettings.Password)).GetAwaiter().GetResult() ?? "",
	};

	public async Task SaveSettingsSecureAsync(AppSettings settings)
	{
		Preferences.Default.Set(nameof(AppSettings.ServerUrl), settings.ServerUrl);
		Preferences.Default.Set(nameof(AppSettings.Username), settings.Username);
		Preferences.Default.Set(nameof(AppSettings.EmployeeId), settings.EmployeeId);
		await SecureStorage.Default.SetAsync(nameof(AppSettings.Password), settings.Password);
	}
}
