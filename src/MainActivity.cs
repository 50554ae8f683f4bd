/*
 * Declares the launcher activity that hosts the MAUI app under the splash theme. The listed
 * configuration changes, such as rotation, density and UI mode, are handled without recreating the
 * activity.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Microsoft.Maui;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Android.Webkit;
using Microsoft.Extensions.Logging;

namespace EvlaZa;

[Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
public class MainActivity : MauiAppCompatActivity
{
	public MainActivity()
	{
	}


}
