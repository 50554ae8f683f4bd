/*
 * Android application class that starts MAUI. The runtime builds it through the
 * handle-and-ownership constructor, and CreateMauiApp hands app construction to MauiProgram.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;
using System;
using Android.Runtime;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace EvlaZa;

[Application]
public class MainApplication : MauiApplication
{
	public MainApplication(IntPtr handle, JniHandleOwnership ownership)
		: base(handle, ownership)
	{
	}

	public override void OnCreate()
	{
		base.OnCreate();
	}

	protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
