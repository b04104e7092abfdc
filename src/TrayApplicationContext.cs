using CloudBridgeClient.Forms;
using CloudBridgeClient.Models;
using CloudBridgeClient.Services;

namespace CloudBridgeClient;

/// <summary>
/// The tray application: a NotifyIcon next to the clock with a small context
/// menu, hosting the SignalR connection and the settings window.
/// </summary>
public class TrayApplicationContext : ApplicationContext
{
	private readonly NotifyIcon _notifyIcon;
	private readonly ToolStripMenuItem _statusItem;
	private readonly HubClient _hubClient = new();

	/// <summary>Hidden control that marshals work back to the UI thread.</summary>
	private readonly Control _sync = new();

	private ClientSettings _settings;
	private SettingsForm? _settingsForm;
	private LogForm? _logForm;
	private bool _exiting;

	public TrayApplicationContext()
	{
		_settings = SettingsStore.Load();

		// BeginInvoke needs a window handle; reading Handle creates it on the UI thread now,
		// before any background callback arrives.
		_ = _sync.Handle; // Force handle creation so BeginInvoke works later.

		_statusItem = new ToolStripMenuItem("Starting…") { Enabled = false };

		var menu = new ContextMenuStrip();
		menu.Items.Add(_statusItem);
		menu.Items.Add(new ToolStripSeparator());
		menu.Items.Add("Settings…", null, (_, _) => ShowSettings());
		menu.Items.Add("View log…", null, (_, _) => ShowLog());
		menu.Items.Add("Reconnect now", null, async (_, _) => await ReconnectAsync());
		menu.Items.Add(new ToolStripSeparator());
		menu.Items.Add("Exit", null, (_, _) => ExitApplication());

		_notifyIcon = new NotifyIcon
		{
			Icon = LoadIcon(),
			Text = "Obsaren CloudBridge",
			Visible = true,
			ContextMenuStrip = menu
		};
		_notifyIcon.DoubleClick += (_, _) => ShowSettings();

		_hubClient.StateChanged += OnConnectionStateChanged;

		FileLogger.Info($"Client started (identifier: {_settings.Identifier})");
		if (!_settings.IsConfigured)
		{
			// First run — open the settings window right away.
			_sync.BeginInvoke(new Action(ShowSettings));
		}
		// Not awaited: connecting runs in the background and reports progress through
		// StateChanged.
		_ = _hubClient.RestartAsync(_settings);
	}

	/// <summary>
	/// Loads the tray icon: app.ico next to the executable at the small icon
	/// size; if that fails, the icon embedded in the executable, and only as a
	/// last resort the generic application icon.
	/// </summary>
	private static Icon LoadIcon()
	{
		// The notification area draws its icons at the small icon size.
		var size = SystemInformation.SmallIconSize;

		try
		{
			string icoPath = Path.Combine(AppContext.BaseDirectory, "app.ico");
			if (File.Exists(icoPath))
			{
				return new Icon(icoPath, size);
			}
		}
		catch (Exception ex)
		{
			FileLogger.Error("Failed to load app.ico — falling back to the embedded icon", ex);
		}

		try
		{
			string? path = Environment.ProcessPath;
			if (!string.IsNullOrWhiteSpace(path))
			{
				var icon = Icon.ExtractAssociatedIcon(path);
				if (icon is not null)
				{
					return icon;
				}
			}
		}
		catch
		{
			// Fall through to the generic icon.
		}

		return SystemIcons.Application;
	}

	#region Connection

	private void OnConnectionStateChanged(ConnectionState state, string detail)
	{
		// The status text is built on the calling background thread; only the control updates are
		// marshalled.
		string status = state switch
		{
			ConnectionState.Connected => $"Connected (company {_settings.CompanyId})",
			ConnectionState.Connecting => "Connecting…",
			ConnectionState.Unconfigured => "Not configured",
			_ => "Disconnected"
		};

		BeginInvokeOnUi(() =>
		{
			_statusItem.Text = status;
			string tooltip = "Obsaren CloudBridge — " + status;
			// NotifyIcon.Text rejects strings longer than 63 characters, so longer tooltips are
			// cut to that length.
			_notifyIcon.Text = tooltip.Length > 63 ? tooltip[..63] : tooltip;
		});
	}

	#endregion

	#region Windows

	private void ShowSettings()
	{
		if (_settingsForm is not null && !_settingsForm.IsDisposed)
		{
			_settingsForm.Activate();
			return;
		}

		_settingsForm = new SettingsForm(_settings);
		// ShowDialog blocks here, so a second call while it is open reaches the Activate branch
		// instead.
		if (_settingsForm.ShowDialog() == DialogResult.OK)
		{
			// Reloaded from the store rather than taken from the form, so the hub uses exactly
			// what was saved.
			_settings = SettingsStore.Load();
			_ = _hubClient.RestartAsync(_settings);
		}
		_settingsForm.Dispose();
		_settingsForm = null;
	}

	private void ShowLog()
	{
		if (_logForm is not null && !_logForm.IsDisposed)
		{
			_logForm.Activate();
			return;
		}

		_logForm = new LogForm();
		// Clearing the field lets the next ShowLog build a new window after this one closes.
		_logForm.FormClosed += (_, _) => _logForm = null;
		_logForm.Show();
	}

	#endregion

	#region Lifecycle

	private async Task ReconnectAsync()
	{
		_settings = SettingsStore.Load();
		await _hubClient.RestartAsync(_settings);
	}

	private async void ExitApplication()
	{
		// Guards against a second Exit click while the awaited shutdown is still running.
		if (_exiting)
		{
			return;
		}
		_exiting = true;

		FileLogger.Info("Client exiting");
		_notifyIcon.Visible = false;

		if (_settingsForm is not null && !_settingsForm.IsDisposed)
		{
			_settingsForm.Close();
		}
		if (_logForm is not null && !_logForm.IsDisposed)
		{
			_logForm.Close();
		}

		try
		{
			// Shutdown waits at most 3 seconds for the hub to stop, so an unresponsive server
			// cannot block exit.
			await Task.WhenAny(_hubClient.StopAsync(), Task.Delay(TimeSpan.FromSeconds(3)));
		}
		catch (Exception ex)
		{
			FileLogger.Error("Failed to stop the hub connection cleanly", ex);
		}

		_notifyIcon.Dispose();
		// Disposed last; any BeginInvokeOnUi after this lands in its exception handlers.
		_sync.Dispose();
		ExitThread();
	}

	private void BeginInvokeOnUi(Action action)
	{
		try
		{
			// StateChanged fires on background threads; UI controls may only be touched from the
			// thread that created them.
			// A disposed control has no handle and reports no InvokeRequired, so it is sent to
			// BeginInvoke too, which throws instead of running the action on this thread.
			if (_sync.InvokeRequired || !_sync.IsHandleCreated)
			{
				_sync.BeginInvoke(action);
			}
			else
			{
				action();
			}
		}
		catch (ObjectDisposedException)
		{
			// Application is shutting down.
		}
		catch (InvalidOperationException)
		{
			// Handle not ready / already gone.
		}
	}

	#endregion
}
