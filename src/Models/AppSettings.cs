/*
 * Connection settings; IsValid needs a non-blank username and password and a positive employee id,
 * but ignores ServerUrl.
 */
namespace EvlaZa.Models;

public class AppSettings
{
	public string ServerUrl { get; set; } = "";
	public string Username { get; set; } = "";
	public string Password { get; set; } = "";
	public int EmployeeId { get; set; }

	// Sunucu adı, şifre ve çalışan seçilmişse geçerli
	public bool IsValid() => !string.IsNullOrWhiteSpace(Username) && !string.IsNullOrWhiteSpace(Password) && EmployeeId > 0;
}
