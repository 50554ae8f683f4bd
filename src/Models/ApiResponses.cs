/*
 * Plain shapes for the portal's JSON answers: employees, a user id, and a login result whose
 * Success defaults to false.
 */
namespace EvlaZa.Models;

// The portal answers with camelCase names; the callers match them case-insensitively.
public class Employee
{
	public int Id { get; set; }
	/// <summary>
	/// Strings start empty, so absent fields read as "" rather than null.
	/// </summary>
	public string FullName { get; set; } = "";
	public string EmployeeCode { get; set; } = "";
	public string Position { get; set; } = "";
	public string Department { get; set; } = "";
}

public class EmployeeResponse
{
	public List<Employee> Employees { get; set; } = new();
}

public class UserIdResponse
{
	public int UserId { get; set; }
}

public class LoginResponse
{
	public bool Success { get; set; }
	public string? Message { get; set; }
}
