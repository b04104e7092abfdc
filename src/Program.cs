using CloudBridgeClient.Services;
using EO.Pdf;

namespace CloudBridgeClient;

/// <summary>
/// Entry point. Runs as a Windows Forms tray application so the client lives
/// in the notification area next to the Windows clock.
/// </summary>
internal static class Program
{
	/// <summary>
	/// Single-instance guard name. Only one client may run per machine.
	/// </summary>
	private const string MutexName = "Global\\Obsaren.CloudBridge.SingleInstance";

	[STAThread]
	private static void Main()
	{
		// Only the first process gets isFirstInstance true; the Global\ prefix makes the name
		// machine-wide, across user sessions.
		using var mutex = new Mutex(initiallyOwned: true, MutexName, out bool isFirstInstance);
		if (!isFirstInstance)
		{
			MessageBox.Show(
				"Obsaren CloudBridge is already running.\r\nLook for the icon in the notification area.",
				"Obsaren CloudBridge",
				MessageBoxButtons.OK,
				MessageBoxIcon.Information);
			return;
		}

		// Registers the EO.Pdf license before any PDF work can run on this process.
		EO.Pdf.Runtime.AddLicense("YOUR-EO-PDF-LICENSE-KEY");

		// Observe exceptions thrown on the UI thread instead of letting them
		// tear the message loop down without trace.
		Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
		Application.ThreadException += (_, e) =>
			FileLogger.Error("Unhandled UI exception", e.Exception);
		AppDomain.CurrentDomain.UnhandledException += (_, e) =>
			FileLogger.Error("Unhandled exception", e.ExceptionObject as Exception);
		TaskScheduler.UnobservedTaskException += (_, e) =>
		{
			FileLogger.Error("Unobserved task exception", e.Exception);
			// Marks the exception handled so it is only logged and does not escalate.
			e.SetObserved();
		};

		ApplicationConfiguration.Initialize();
		Application.Run(new TrayApplicationContext());
		// Keeps the mutex reachable until the message loop ends, so the single-instance claim
		// holds for the whole run.
		GC.KeepAlive(mutex);
	}
}
