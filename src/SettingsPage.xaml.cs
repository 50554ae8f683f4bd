/*
 * Lets the user enter a username and password, checks them against the server named in the stored
 * settings, and ties the account to one employee before saving. Saving happens in two stages.
 * OnSaveClicked resolves a user id, then either re-saves an employee that was already verified or
 * loads the account's employees into a modal. OnConfirmEmployeeSelection then verifies the chosen
 * employee and persists the settings. _currentSettings is the state shared across these steps: its
 * Username and Password are written before the modal opens and read back when the choice is
 * confirmed, and all feedback goes through ShowStatus.
 */
using System.Text;
using System.Text.Json;
using System.Net.Http;
using Microsoft.Maui.Controls;
using EvlaZa.Services;
using EvlaZa.Models;

namespace EvlaZa;

public partial class SettingsPage : ContentPage
{
    private readonly SettingsService _settingsService;
    /// <summary>
    /// Loaded once at construction and changed in place by the save flows. Its ServerUrl is the
    /// base of every request, while the typed credentials are copied into it only after
    /// GetUserIdAsync accepts them.
    /// </summary>
    private AppSettings _currentSettings;
    private List<Employee> _employees = new();
    /// <summary>
    /// Written by OnEmployeeSelected and read by OnConfirmEmployeeSelection.
    /// </summary>
    private Employee _selectedEmployee;
    /// <summary>
    /// Holds the timestamp of the most recent status message. It serves as a token so that an older
    /// message's hide timer cannot hide a newer message.
    /// </summary>
    private DateTime _lastStatusTime;

    // Constructor
    public SettingsPage()
    {
        // InitializeComponent must run first, because LoadSettings writes to the named controls it
        // creates.
        InitializeComponent();
        _settingsService = new SettingsService();
        LoadSettings();
    }

    // Ayarları yükle
    private void LoadSettings()
    {
        _currentSettings = _settingsService.LoadSettings();
        
        // UI'ı ayarlardan doldur
        UsernameEntry.Text = _currentSettings.Username;
        PasswordEntry.Text = _currentSettings.Password;
        
        // Geri dön butonu sadece valid ayarlar varsa göster
        if (_currentSettings != null && _currentSettings.IsValid())
        {
            BackButton.IsVisible = true;
        }
        else
        {
            BackButton.IsVisible = false;
        }
        
        // Eğer seçili çalışan varsa bilgilerini göster
        if (_currentSettings != null && _currentSettings.EmployeeId > 0)
        {
            // This task is not awaited, so the page appears at once and the employee box fills in
            // when the two requests finish. Failures are handled inside the method itself.
            LoadSelectedEmployeeInfoAsync();
        }
    }

    // Seçili çalışan bilgilerini yükle ve göster
    private async Task LoadSelectedEmployeeInfoAsync()
    {
        try
        {
            if (_currentSettings?.EmployeeId > 0)
            {
                // Kullanıcı ID'yi al ve çalışanları yükle
                using var client = CreateHttpClient();
                // The employee endpoint needs a user id, so the stored credentials are resolved
                // first. A result of 0 shows nothing.
                int userId = await GetUserIdAsync(_currentSettings.Username, _currentSettings.Password);
                if (userId > 0)
                {
                    var response = await client.GetAsync($"{_currentSettings.ServerUrl}/api/employees.php?user_id={userId}");
                    if (response.IsSuccessStatusCode)
                    {
                        var result = await response.Content.ReadAsStringAsync();
                        var employeeResponse = System.Text.Json.JsonSerializer.Deserialize<EmployeeResponse>(result, new System.Text.Json.JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true
                        });
                        // The stored EmployeeId is looked up in the account's current employee
                        // list. If it is no longer there, the display is left untouched.
                        var selectedEmployee = employeeResponse?.Employees?.FirstOrDefault(e => e.Id == _currentSettings.EmployeeId);
                        if (selectedEmployee != null)
                        {
                            ShowSelectedEmployee(selectedEmployee);
                        }
                    }
                }
            }
        }
        catch
        {
            // Sessizce geç - kritik değil
            SelectedEmployeeContainer.IsVisible = false;
        }
    }

    // HTTP Client oluştur
    private HttpClient CreateHttpClient()
    {
        var handler = new HttpClientHandler();
        // Each call gets its own client with a 5 second timeout; a timeout throws and reaches each
        // caller's error message.
        return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(5) };
    }

    // Kaydet butonu
    private async void OnSaveClicked(object sender, EventArgs e)
    {
        // Entries are trimmed, so leading or trailing spaces are neither sent nor compared with
        // the stored values.
        var username = UsernameEntry.Text?.Trim() ?? "";
        var password = PasswordEntry.Text?.Trim() ?? "";
        
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            ShowStatus("❌ Sunucu adı ve şifre gerekli", "#dc3545");
            return;
        }

        // The button is disabled during the requests to block repeat taps. The finally block
        // restores it on every exit, including the early returns below.
        SaveButton.IsEnabled = false;
        SaveButton.Text = "Bilgiler Test Ediliyor...";

        try
        {
            ShowStatus("🔄 Kullanıcı bilgileri test ediliyor...", "#ffc107");
            
            // A 0 here means the server rejected the login or its reply could not be used. Network
            // failures and timeouts throw instead and land in the catch.
            int userId = await GetUserIdAsync(username, password);
            if (userId == 0)
            {
                ShowStatus("❌ Geçersiz sunucu adı veya şifre", "#dc3545");
                SaveButton.IsEnabled = true;
                SaveButton.Text = "Kaydet";
                return;
            }

            // Eğer kullanıcı zaten doğrulanmış ve employeeId varsa, direkt kaydet
            if (_currentSettings?.EmployeeId > 0 && 
                _currentSettings.Username == username && 
                _currentSettings.Password == password)
            {
                // When an employee is already stored and the credentials are unchanged, the picker
                // is skipped. The mobile login is still checked once more with the saved employee
                // id before re-saving.
                ShowStatus("✅ Ayarlar kaydediliyor...", "#28a745");
                
                var credentialsValid = await TestCredentialsAsync(username, password, _currentSettings.EmployeeId);
                if (!credentialsValid)
                {
                    ShowStatus("❌ Çalışan bilgileri geçersiz, yeniden seçin", "#dc3545");
                    // Only the in-memory id is reset; stored settings are not rewritten. With
                    // EmployeeId now 0, the next save with the same credentials takes the
                    // employee-selection path.
                    _currentSettings.EmployeeId = 0;
                    SelectedEmployeeContainer.IsVisible = false;
                    SaveButton.IsEnabled = true;
                    SaveButton.Text = "Kaydet";
                    return;
                }
                
                await _settingsService.SaveSettingsSecureAsync(_currentSettings);
                
                ShowStatus("✅ Ayarlar kaydedildi! Yönlendiriliyor...", "#28a745");
                // The one-second pause keeps the success message visible before navigating back
                // one level.
                await Task.Delay(1000);
                await Shell.Current.GoToAsync("..");
                return;
            }

            ShowStatus("✅ Kullanıcı doğrulandı! Çalışanlar yükleniyor...", "#28a745");
            
            _employees = await LoadEmployeesAsync(userId);
            // An empty list also covers HTTP errors and parse failures inside LoadEmployeesAsync, so
            // the warning shows for those too.
            if (_employees.Count == 0)
            {
                ShowStatus("⚠️ Bu kullanıcıya ait çalışan bulunamadı", "#ffc107");
                SaveButton.IsEnabled = true;
                SaveButton.Text = "Kaydet";
                return;
            }

            // The credentials go into the shared settings object before the modal opens, because
            // OnConfirmEmployeeSelection reads them from there. Nothing is persisted until an
            // employee is confirmed.
            _currentSettings.Username = username;
            _currentSettings.Password = password;

            ShowStatus($"✅ {_employees.Count} çalışan bulundu", "#28a745");
            ShowEmployeeModal();
        }
        catch (Exception ex)
        {
            // Network failures and timeouts rethrown by the helper methods arrive here and show
            // their message.
            ShowStatus("❌ Hata: " + ex.Message, "#dc3545");
        }
        finally
        {
            SaveButton.IsEnabled = true;
            SaveButton.Text = "Kaydet";
        }
    }

    // Kullanıcı ID'sini al
    private async Task<int> GetUserIdAsync(string username, string password)
    {
        try
        {
            using var client = CreateHttpClient();
            
            // Serialized with the property names exactly as written, username and password,
            // because no naming policy is set.
            var loginData = new
            {
                username = username,
                password = password
            };
            
            var json = System.Text.Json.JsonSerializer.Serialize(loginData);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            
            // The base URL comes from the stored settings; the form supplies only the username and
            // password.
            var response = await client.PostAsync($"{_currentSettings?.ServerUrl}/api/get_user_id.php", content);
            
            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadAsStringAsync();
                var userResponse = System.Text.Json.JsonSerializer.Deserialize<UserIdResponse>(result, new System.Text.Json.JsonSerializerOptions 
                { 
                    PropertyNameCaseInsensitive = true 
                });
                
                // 0 is the single failure value for bad credentials, HTTP errors and malformed JSON
                // alike; an unreachable server or a timeout reaches the caller as an exception.
                return userResponse?.UserId ?? 0;
            }
        }
        catch (Exception ex) when (ex is not HttpRequestException and not TaskCanceledException) { }
        
        // Reached after a non-success status or a swallowed parse error. HttpRequestException and
        // TaskCanceledException pass the filter and propagate to the caller.
        return 0;
    }

    // Çalışanları yükle
    private async Task<List<Employee>> LoadEmployeesAsync(int userId)
    {
        try
        {
            // Without settings there is no server URL, so an empty list is returned without
            // sending a request.
            if (_currentSettings == null) return new List<Employee>();
            
            using var client = CreateHttpClient();
            
            var response = await client.GetAsync($"{_currentSettings.ServerUrl}/api/employees.php?user_id={userId}");
            
            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadAsStringAsync();
                var employeeResponse = System.Text.Json.JsonSerializer.Deserialize<EmployeeResponse>(result, new System.Text.Json.JsonSerializerOptions 
                { 
                    PropertyNameCaseInsensitive = true 
                });
                
                // A reply whose employee list is missing or null yields an empty list rather than
                // null, so callers can read Count directly.
                return employeeResponse?.Employees ?? new List<Employee>();
            }
        }
        catch (Exception ex) when (ex is not HttpRequestException and not TaskCanceledException) { }
        
        return new List<Employee>();
    }

    // Modal göster
    private void ShowEmployeeModal()
    {
        EmployeesCollectionView.ItemsSource = _employees;
        EmployeeModal.IsVisible = true;
    }

    // Modal gizle
    private void HideEmployeeModal()
    {
        EmployeeModal.IsVisible = false;
        EmployeesCollectionView.SelectedItem = null;
    }

    // Çalışan seçim değişti
    private void OnEmployeeSelected(object sender, SelectionChangedEventArgs e)
    {
        // Only a non-empty selection updates the field. The empty selection raised when
        // HideEmployeeModal clears the view therefore keeps the previous choice.
        if (e.CurrentSelection.FirstOrDefault() is Employee selectedEmployee)
        {
            _selectedEmployee = selectedEmployee;
        }
    }

    // Çalışan seçimi onaylandı
    private async void OnConfirmEmployeeSelection(object sender, EventArgs e)
    {
        if (_selectedEmployee == null)
        {
            ShowStatus("❌ Lütfen bir çalışan seçin", "#dc3545");
            return;
        }

        try
        {
            ShowStatus("💾 Ayarlar kaydediliyor...", "#ffc107");
            
            // Uses the credentials OnSaveClicked stored before opening the modal. The employee is
            // verified through the mobile login before anything is written.
            var credentialsValid = await TestCredentialsAsync(_currentSettings?.Username ?? "", _currentSettings?.Password ?? "", _selectedEmployee.Id);
            if (!credentialsValid)
            {
                ShowStatus("❌ Çalışan seçimi ile giriş başarısız", "#dc3545");
                SaveButton.IsEnabled = true;
                SaveButton.Text = "Kaydet";
                return;
            }
            
            // EmployeeId is assigned only after verification succeeds, so a rejected choice leaves
            // the previous id in place.
            _currentSettings.EmployeeId = _selectedEmployee.Id;
            
            await _settingsService.SaveSettingsSecureAsync(_currentSettings);
            
            ShowStatus("✅ Ayarlar kaydedildi! Yönlendiriliyor...", "#28a745");
            
            // The modal is hidden only on success. After a failed login it stays open so another
            // employee can be chosen.
            HideEmployeeModal();
            
            await Task.Delay(1000);
            await Shell.Current.GoToAsync("..");
        }
        catch (Exception ex)
        {
            ShowStatus("❌ Kayıt hatası: " + ex.Message, "#dc3545");
            SaveButton.IsEnabled = true;
            SaveButton.Text = "Kaydet";
        }
    }

    // Çalışan seçimi iptal
    private void OnCancelEmployeeSelection(object sender, EventArgs e)
    {
        HideEmployeeModal();
        ShowStatus("İşlem iptal edildi", "#6c757d");
    }

    // Çalışan değiştir butonu
    private void OnChangeEmployeeClicked(object sender, EventArgs e)
    {
        // The returned task is not awaited. ReloadEmployeesAndShowModal catches its own errors and
        // reports them on the status line.
        ReloadEmployeesAndShowModal();
    }
    
    // Çalışanları yeniden yükle ve modal göster
    private async Task ReloadEmployeesAndShowModal()
    {
        try
        {
            if (_currentSettings == null) return;
            
            ShowStatus("🔄 Çalışanlar yeniden yükleniyor...", "#ffc107");
            
            // Kullanıcı ID'yi al
            int userId = await GetUserIdAsync(_currentSettings.Username, _currentSettings.Password);
            // The credentials come from the current settings, not from the form entries, so
            // unsaved edits in the fields do not affect this reload.
            if (userId > 0)
            {
                // Çalışanları yükle
                _employees = await LoadEmployeesAsync(userId);
                
                // Modal'ı göster
                ShowEmployeeModal();
                // Unlike OnSaveClicked, this opens the modal even when the list comes back empty.
                ShowStatus("✅ Çalışanlar yüklendi", "#28a745");
            }
            else
            {
                ShowStatus("❌ Kullanıcı bilgileri geçersiz", "#dc3545");
            }
        }
        catch (Exception ex)
        {
            ShowStatus("❌ Hata: " + ex.Message, "#dc3545");
        }
    }

    // Seçili çalışanı göster
    private void ShowSelectedEmployee(Employee employee)
    {
        // Example: for name N, code C, position P and department D, the label reads "N (C)" on the
        // first line and "P • D" on the second.
        SelectedEmployeeLabel.Text = $"{employee.FullName} ({employee.EmployeeCode})\n{employee.Position} • {employee.Department}";
        SelectedEmployeeContainer.IsVisible = true;
    }

    // Credentials test (mobil login endpoint kullanarak)
    private async Task<bool> TestCredentialsAsync(string username, string password, int employeeId)
    {
        try
        {
            using var client = CreateHttpClient();
            
            // employee_id is sent along with the credentials, so the server's answer covers this
            // particular employee as well as the login.
            var loginData = new
            {
                username = username,
                password = password,
                employee_id = employeeId
            };
            
            var json = System.Text.Json.JsonSerializer.Serialize(loginData);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            
            var response = await client.PostAsync($"{_currentSettings?.ServerUrl}/api/mobile_login.php", content);
            
            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadAsStringAsync();
                var loginResponse = System.Text.Json.JsonSerializer.Deserialize<LoginResponse>(result, new System.Text.Json.JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
                
                // Only an explicit Success of true counts. A null reply, a false flag, a
                // non-success status or a swallowed parse error all give false, while network
                // failures and timeouts propagate.
                return loginResponse?.Success == true;
            }
        }
        catch (Exception ex) when (ex is not HttpRequestException and not TaskCanceledException) { }
        
        return false;
    }

    // Geri dön butonu
    private async void OnBackClicked(object sender, EventArgs e)
    {
        try
        {
            // While the modal is open, Back closes it instead of leaving the page.
            if (EmployeeModal.IsVisible)
            {
                HideEmployeeModal();
                return;
            }

            await Shell.Current.GoToAsync("..");
        }
        catch (Exception)
        {
            // Geri dönüş hatasını sessizce yut
        }
    }

    // Status göster (kısa süreli)
    private void ShowStatus(string message, string color)
    {
        // All UI work is posted to the main thread, so callers may invoke this from any
        // continuation.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            _lastStatusTime = DateTime.Now;
            
            StatusLabel.Text = message;
            
            // Only these three exact hex strings pick a style. Any other value, such as the gray
            // passed on cancel, falls through to the neutral gray pair.
            if (color == "#28a745") // Success - yeşil
            {
                StatusBorder.BackgroundColor = Color.FromArgb("#e8f5e8");
                StatusLabel.TextColor = Color.FromArgb("#2d5a2d");
            }
            else if (color == "#ffc107") // Warning - sarı
            {
                StatusBorder.BackgroundColor = Color.FromArgb("#fff3cd");
                StatusLabel.TextColor = Color.FromArgb("#856404");
            }
            else if (color == "#dc3545") // Error - kırmızı
            {
                StatusBorder.BackgroundColor = Color.FromArgb("#f8d7da");
                StatusLabel.TextColor = Color.FromArgb("#721c24");
            }
            else // Default/Info - gri
            {
                StatusBorder.BackgroundColor = Color.FromArgb("#f8f9fa");
                StatusLabel.TextColor = Color.FromArgb("#6c757d");
            }
            
            StatusBorder.IsVisible = true;
            
            // Example: one message is shown at t=0 and another at t=2 s. At t=4 s the first timer
            // sees a newer timestamp and leaves the banner up; the second timer hides it at t=6 s.
            var showTime = _lastStatusTime;
            // The continuation may run off the main thread, so the visibility change is posted
            // back to it.
            Task.Delay(4000).ContinueWith(t =>
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    if (_lastStatusTime == showTime) // Bu status hala aynıysa gizle
                    {
                        StatusBorder.IsVisible = false;
                    }
                });
            });
        });
    }
}
