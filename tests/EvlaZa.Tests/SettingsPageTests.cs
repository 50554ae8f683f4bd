using Microsoft.Maui.Controls;

namespace EvlaZa.Tests;

public class SettingsPageTests : AppTest
{
	string StatusColor => Phone.Page.FindByName<Border>("StatusBorder").BackgroundColor.ToArgbHex();

	[Fact]
	public void FreshDeviceStartsOnSettingsPage()
	{
		Phone.Start();
		Device.RunUntilQuiet(0.2, 5);

		var screen = Phone.Render();
		Assert.IsType<SettingsPage>(Phone.Page);
		Assert.Contains("[UsernameEntry] Sunucu adı:", screen);
		Assert.Contains("[PasswordEntry] Şifre:", screen);
		Assert.Contains("(Kaydet)", screen);
		Assert.DoesNotContain("(Geri Dön)", screen);
	}

	[Fact]
	public void FirstSetupSavesChosenEmployeeAndOpensPortal()
	{
		Phone.Start();
		Run("type UsernameEntry depo", "type PasswordEntry depo123", "tap Kaydet");
		Shows("2. Mehmet Demir");
		Run("pick 1", "tap Seç");
		Shows("✅ Ayarlar kaydedildi! Yönlendiriliyor...");
		Shows($"WebView {Url}");

		Assert.IsType<MainPage>(Phone.Page);
		Assert.Equal("depo", Device.Preferences.Get("Username", ""));
		Assert.Equal(11, Device.Preferences.Get("EmployeeId", 0));
		Assert.Equal(Url, Device.Preferences.Get("ServerUrl", ""));
		Assert.Equal("depo123", Device.SecureStorage.GetAsync("Password").Result);
		Assert.False(Device.Preferences.ContainsKey("Password"));
	}

	[Fact]
	public void SaveReportsMissingFieldsWrongPasswordAndNoEmployees()
	{
		Phone.Start();
		Run("tap Kaydet");
		Shows("❌ Sunucu adı ve şifre gerekli");
		Assert.Equal("#F8D7DA", StatusColor);

		Run("type UsernameEntry depo", "type PasswordEntry yanlis", "tap Kaydet");
		Shows("❌ Geçersiz sunucu adı veya şifre");

		Run("type UsernameEntry yeni", "type PasswordEntry yeni123", "tap Kaydet");
		Shows("⚠️ Bu kullanıcıya ait çalışan bulunamadı");
		Assert.Equal("#FFF3CD", StatusColor);
		Assert.DoesNotContain("(Seç)", Phone.Render());
		Assert.False(Device.Preferences.ContainsKey("Username"));
	}

	[Fact]
	public void ModalStaysOpenWithoutPickOrWhenPortalRefusesEmployee()
	{
		Phone.Start();
		Run("type UsernameEntry depo", "type PasswordEntry depo123", "tap Kaydet");
		Shows("(Seç)");
		Run("tap Seç");
		Shows("❌ Lütfen bir çalışan seçin");

		ChangeData("\"id\": 12,", "\"id\": 99,");
		Run("pick 2", "tap Seç");
		Shows("❌ Çalışan seçimi ile giriş başarısız");
		Assert.Contains("(Seç)", Phone.Render());
		Assert.False(Device.Preferences.ContainsKey("EmployeeId"));
	}

	[Fact]
	public void ReopenedSettingsShowSavedLoginAndSaveWithoutModal()
	{
		StoreSettings();
		Phone.Start();
		Shows("Bağlı");
		Run("tap Ayarlar");
		Shows("Ayşe Yılmaz (E011)\nDepo Sorumlusu • Lojistik");
		Assert.Contains("[UsernameEntry] Sunucu adı: depo", Phone.Render());
		Assert.Contains("(Geri Dön)", Phone.Render());

		Run("tap Kaydet");
		Shows("✅ Ayarlar kaydedildi! Yönlendiriliyor...");
		Assert.DoesNotContain("(Seç)", Phone.Render());
		Assert.True(Device.RunUntil(() => Phone.Page is MainPage, 5));
	}

	[Fact]
	public void ReopenedSettingsHideEmployeeThePortalNoLongerAccepts()
	{
		StoreSettings();
		Phone.Start();
		Run("tap Ayarlar");
		Shows("(Çalışan Değiştir)");
		ChangeData("\"id\": 11,", "\"id\": 98,");

		Run("tap Kaydet");
		Shows("❌ Çalışan bilgileri geçersiz, yeniden seçin");
		Assert.DoesNotContain("(Çalışan Değiştir)", Phone.Render());
		Assert.Equal(11, Device.Preferences.Get("EmployeeId", 0));
	}

	[Fact]
	public void ChangeEmployeeOpensModalThatCancelAndBackClose()
	{
		StoreSettings();
		Phone.Start();
		Run("tap Ayarlar");
		Shows("(Çalışan Değiştir)");
		Run("tap Çalışan Değiştir");
		Shows("2. Mehmet Demir");
		Run("tap İptal");
		Shows("İşlem iptal edildi");
		Assert.Equal("#F8F9FA", StatusColor);
		Assert.DoesNotContain("(Seç)", Phone.Render());

		Run("tap Çalışan Değiştir");
		Shows("(Seç)");
		Run("tap Geri Dön");
		Assert.DoesNotContain("(Seç)", Phone.Render());
		Assert.IsType<SettingsPage>(Phone.Page);
		Run("tap Geri Dön");
		Assert.True(Device.RunUntil(() => Phone.Page is MainPage, 5));
	}

	[Fact]
	public void StatusHidesAfterFourSecondsUnlessReplaced()
	{
		Phone.Start();
		Run("tap Kaydet");
		Device.RunUntil(() => false, 2);
		Run("tap Kaydet");
		Device.RunUntil(() => false, 2.8);
		Assert.Contains("❌ Sunucu adı ve şifre gerekli", Phone.Render());
		Device.RunUntil(() => false, 2);
		Assert.DoesNotContain("❌ Sunucu adı ve şifre gerekli", Phone.Render());
	}
}
