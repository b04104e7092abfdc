namespace CloudBridgeClient.Services;

/// <summary>
/// Appends diagnostic lines to client.log in the client's data folder so the
/// "View log" window and troubleshooting have something to show.
/// </summary>
public static class FileLogger
{
	/// <summary>
	/// 2 MiB; once the file exceeds this it is rotated to client.log.1, so at most about 4 MiB is
	/// kept on disk.
	/// </summary>
	private const long MaxBytes = 2 * 1024 * 1024;

	/// <summary>Raised after every line is written, for live consumers such as the log window.</summary>
	public static event Action<string>? Logged;

	public static string LogPath => Path.Combine(SettingsStore.Folder, "client.log");

	public static void Info(string message) => Write("INFO ", message);

	public static void Error(string message, Exception? ex = null) =>
		Write("ERROR", ex is null ? message : $"{message}{Environment.NewLine}{ex}");

	private static readonly object Gate = new();

	private static void Write(string level, string message)
	{
		string line = $"{DateTime.Now:dd-MM-yyyy HH:mm:ss} [{level}] {message}";

		try
		{
			// Serialises writers from the UI and background threads so rotation and append do not
			// interleave.
			lock (Gate)
			{
				Directory.CreateDirectory(SettingsStore.Folder);

				var info = new FileInfo(LogPath);
				if (info.Exists && info.Length > MaxBytes)
				{
					// Keep one generation of history, then start fresh.
					string previous = LogPath + ".1";
					if (File.Exists(previous)) File.Delete(previous);
					File.Move(LogPath, previous);
				}

				File.AppendAllText(LogPath, line + Environment.NewLine);
			}
		}
		catch
		{
			// Logging must never break whatever is being logged.
		}

		// Raised outside the lock so a slow or failing subscriber cannot hold up other writers.
		try { Logged?.Invoke(line); }
		catch { }
	}
}
