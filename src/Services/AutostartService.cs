using Microsoft.Win32;

namespace CloudBridgeClient.Services;

/// <summary>
/// Starts the tray client automatically when the user logs in, via the
/// per-user Run key — no administrator rights or services involved.
/// </summary>
public static class AutostartService
{
	private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
	/// <summary>
	/// The Run value name; IsEnabled and SetEnabled must use the same one or the state reads back
	/// wrong.
	/// </summary>
	private const string ValueName = "PriroRo";

	/// <summary>True when the Run entry exists.</summary>
	public static bool IsEnabled()
	{
		try
		{
			using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: false);
			return key?.GetValue(ValueName) != null;
		}
		catch (Exception ex)
		{
			FileLogger.Error("Failed to read autostart state", ex);
			return false;
		}
	}

	/// <summary>Creates or removes the Run entry pointing at this executable.</summary>
	public static void SetEnabled(bool enabled)
	{
		try
		{
			using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
			if (key is null)
			{
				// Without the Run key nothing is created, and SetEnabled returns silently with no
				// log line.
				return;
			}

			if (enabled)
			{
				string? path = Environment.ProcessPath;
				if (string.IsNullOrWhiteSpace(path))
				{
					return;
				}
				// Quoted so a path containing spaces is started as one executable.
				key.SetValue(ValueName, $"\"{path}\"");
			}
			else
			{
				// Disabling when no entry exists is not an error.
				key.DeleteValue(ValueName, throwOnMissingValue: false);
			}
		}
		catch (Exception ex)
		{
			FileLogger.Error("Failed to write autostart state", ex);
		}
	}
}
