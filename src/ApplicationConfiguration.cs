namespace CloudBridgeClient;

/// <summary>
/// The application's startup configuration, as the .NET 6 template generates it; net48 has no
/// generator for it.
/// </summary>
internal static class ApplicationConfiguration
{
	public static void Initialize()
	{
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);
	}
}
