using CloudBridge.Models;
using CloudBridgeClient.Models;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
namespace CloudBridgeClient.Services;

/// <summary>
/// Owns the SignalR connection to the CloudBridge server: connect, register the
/// selected printers for the configured company, receive cloud actions,
/// reconnect with back-off. Runs independently of the UI; callers are
/// notified through <see cref="StateChanged"/> on a background thread.
/// </summary>
public class HubClient : IAsyncDisposable
{
	/// <summary>
	/// BuildHubUrl appends this path when the entered URL does not already end in it.
	/// </summary>
	public const string HubPath = "/hubs/cloudbridge";

	/// <summary>Retry interval after a network failure.</summary>
	private const int RetryMs = 5000;

	/// <summary>
	/// Retry interval once the <b>server</b> has refused the connection.
	/// Retrying quickly is pointless until the configuration changes, so
	/// back off hard instead.
	/// </summary>
	private const int RejectedRetryMs = 60_000;

	private HubConnection? _connection;
	private readonly PrintService _printService;

	/// <summary>Close reason carried by the most recent close, if any.</summary>
	private string? _lastCloseReason;

	/// <summary>Set once the server has refused the connection; drives the slow retry cadence.</summary>
	private bool _rejected;

	/// <summary>Raised whenever the connection state changes. args: state, detail message.</summary>
	public event Action<ConnectionState, string>? StateChanged;

	public ConnectionState State { get; private set; }

	private ClientSettings _settings = new();
	private CancellationTokenSource _lifetime = new();

	public HubClient()
	{
		_printService = new PrintService(() => _settings);
	}

	private void SetState(ConnectionState state, string detail)
	{
		State = state;
		FileLogger.Info($"Connection state: {state} — {detail}");
		try { StateChanged?.Invoke(state, detail); } catch { }
	}

	/// <summary>Stops any running loop and starts a fresh one from settings.</summary>
	public async Task RestartAsync(ClientSettings settings)
	{
		_settings = settings;
		await StopAsync().ConfigureAwait(false);

		// StopAsync has already cancelled the old token; a new source gives the new connection's
		// handlers a token that is not yet cancelled.
		_lifetime.Dispose();
		_lifetime = new CancellationTokenSource();
		var token = _lifetime.Token;

		string? apiKey = SettingsStore.UnprotectApiKey(settings);
		// An unreadable or empty API key counts as unconfigured, and no connection is attempted.
		if (!settings.IsConfigured || string.IsNullOrWhiteSpace(apiKey))
		{
			SetState(ConnectionState.Unconfigured, "Company ID / API key not set");
			return;
		}

		// Company, API key and the installation's identifier travel on the
		// connection URL.
		var url = $"{BuildHubUrl(settings.HubUrl)}?companyId={settings.CompanyId}"
			+ $"&access_token={Uri.EscapeDataString(apiKey)}"
			+ $"&identifier={Uri.EscapeDataString(settings.Identifier)}";

		// Automatic reconnect covers drops after a successful start; an initial start failure is
		// retried by StartAsync itself.
		_connection = new HubConnectionBuilder()
			.WithUrl(url)
			.WithAutomaticReconnect(new InfiniteRetryPolicy())
			.Build();

		_connection.On<CloudActionMessage>("ReceiveCloudAction", OnCloudAction);

		_connection.Reconnecting += _ =>
		{
			SetState(ConnectionState.Connecting, "Reconnecting…");
			return Task.CompletedTask;
		};

		_connection.Reconnected += async _ =>
		{
			// automatic reconnect gives a fresh connection id, so printer
			// registrations must be re-sent.
			if (await RegisterPrintersAsync().ConfigureAwait(false))
			{
				SetState(ConnectionState.Connected, "Reconnected");
			}
			// As in StartAsync, a connection with nothing registered is stopped so that Closed retries.
			else if (!token.IsCancellationRequested && _connection is { } connection)
			{
				try { await connection.StopAsync().ConfigureAwait(false); } catch { }
			}
		};

		// Closed fires once automatic reconnect gives up or a failed registration stops the
		// connection; the captured token makes a stopped or replaced connection ignore its own close.
		_connection.Closed += async error =>
		{
			if (token.IsCancellationRequested)
			{
				return;
			}

			_lastCloseReason = error?.Message;
			SetState(ConnectionState.Disconnected, error?.Message ?? "Closed");

			// After a refusal the retry waits 60 s instead of 5 s.
			int delay = _rejected ? RejectedRetryMs : RetryMs;
			if (!await DelayAsync(delay, token).ConfigureAwait(false))
			{
				return;
			}

			// Retry through the guarded start path.
			await StartAsync(token).ConfigureAwait(false);
		};

		await StartAsync(token).ConfigureAwait(false);
	}

	/// <summary>Appends the hub path if the user only entered the base URL.</summary>
	internal static string BuildHubUrl(string baseUrl)
	{
		string trimmed = baseUrl.Trim().TrimEnd('/');
		return trimmed.EndsWith(HubPath, StringComparison.OrdinalIgnoreCase)
			? trimmed
			: trimmed + HubPath;
	}

	private async Task StartAsync(CancellationToken token)
	{
		if (token.IsCancellationRequested)
		{
			return;
		}

		var connection = _connection;
		if (connection is null)
		{
			return;
		}

		// StartAsync throws on a connection that is already started,
		// connecting or reconnecting, so only a disconnected one qualifies.
		if (connection.State != HubConnectionState.Disconnected)
		{
			return;
		}

		SetState(ConnectionState.Connecting, "Connecting…");
		// Cleared so Describe does not report the reason from an earlier close for this attempt.
		_lastCloseReason = null;

		try
		{
			await connection.StartAsync(token).ConfigureAwait(false);
			// A failed registration has already set Disconnected in RegisterPrintersAsync, so no
			// Connected state is reported here. Nothing registered means no actions arrive, so the
			// connection is stopped and its Closed handler schedules the retry.
			if (!await RegisterPrintersAsync().ConfigureAwait(false))
			{
				try { await connection.StopAsync().ConfigureAwait(false); } catch { }
				return;
			}
			// Only a fully registered connection clears the refusal flag and restores the fast
			// retry interval.
			_rejected = false;
			SetState(ConnectionState.Connected, "Connected as " + _settings.Identifier);
		}
		catch (OperationCanceledException) when (token.IsCancellationRequested)
		{
			// Normal during shutdown/restart.
		}
		catch (Exception ex)
		{
			// Surface the failure instead of silently spinning, then retry.
			SetState(ConnectionState.Disconnected, Describe(ex));
			if (!await DelayAsync(_rejected ? RejectedRetryMs : RetryMs, token).ConfigureAwait(false))
			{
				return;
			}
			// Not awaited, so each retry starts a fresh call instead of nesting the awaits ever
			// deeper.
			_ = StartAsync(token);
		}
	}

	/// <summary>Delays a retry; returns false if the token was cancelled meanwhile.</summary>
	private static async Task<bool> DelayAsync(int milliseconds, CancellationToken token)
	{
		try
		{
			await Task.Delay(milliseconds, token).ConfigureAwait(false);
			return true;
		}
		catch (OperationCanceledException)
		{
			return false;
		}
	}

	/// <summary>Registers the selected printers. Returns false if registration failed.</summary>
	private async Task<bool> RegisterPrintersAsync()
	{
		if (_connection is null || _connection.State != HubConnectionState.Connected)
		{
			return false;
		}

		try
		{
			var printers = _settings.SelectedPrinters
				.Select(name => new Printer { Name = name } )
				.ToList();

			// The identifier travels on the connection URL, so only the
			// printer list is sent here.
			await _connection.InvokeAsync("RegisterPrinters", printers).ConfigureAwait(false);
			FileLogger.Info($"Registered {printers.Count} printer(s): {string.Join(", ", _settings.SelectedPrinters)}");
			return true;
		}
		catch (Exception ex)
		{
			SetState(ConnectionState.Disconnected, Describe(ex));
			FileLogger.Error("Could not register printers — " + Describe(ex), ex);
			return false;
		}
	}

	/// <summary>
	/// User-facing explanation of a connection failure. A refusal by the
	/// server switches to the slow retry cadence; the reason for an early
	/// close is read from <c>_lastCloseReason</c>.
	/// </summary>
	private string Describe(Exception ex)
	{
		// Describe has a side effect: a HubException sets _rejected, which switches to the slow
		// retry interval.
		if (ex is HubException)
		{
			_rejected = true;
			return "Server refused the connection: " + ex.Message;
		}

		if (ex is TaskCanceledException or OperationCanceledException)
		{
			// A cancellation that follows a server close reason is treated as a refusal.
			if (!string.IsNullOrWhiteSpace(_lastCloseReason))
			{
				_rejected = true;
				return "Server closed the connection: " + _lastCloseReason;
			}

			return "Connection closed by the server before the request completed — check the company ID and API key, and the CloudBridge server log for the reason.";
		}
		if (ex is HttpRequestException)
		{
			return "Cannot reach the server: " + ex.Message;
		}
		return ex.Message;
	}

	/// <summary>
	/// Hands a received action to the local print service. Exceptions are
	/// contained: a failure is logged rather than allowed to take down the
	/// connection.
	/// </summary>
	private void OnCloudAction(CloudActionMessage message)
	{
		try
		{
			FileLogger.Info($"Received {message.CloudAction} for '{message.PrinterName}'");
			_printService.Handle(message);
		}
		catch (Exception ex)
		{
			FileLogger.Error($"Failed to handle {message.CloudAction} for '{message.PrinterName}'", ex);
		}
	}

	public async Task StopAsync()
	{
		var connection = _connection;
		// Cleared before stopping, so a concurrent StartAsync or RegisterPrintersAsync finds no
		// connection.
		_connection = null;

		try { _lifetime.Cancel(); } catch { }

		if (connection is null)
		{
			return;
		}

		try { await connection.StopAsync().ConfigureAwait(false); } catch { }
		try { await connection.DisposeAsync().ConfigureAwait(false); } catch { }
		SetState(ConnectionState.Disconnected, "Stopped");
	}

	public async ValueTask DisposeAsync()
	{
		await StopAsync().ConfigureAwait(false);
		_lifetime.Dispose();
	}

	/// <summary>Reconnect forever, with a growing delay capped at 30 seconds.</summary>
	private class InfiniteRetryPolicy : IRetryPolicy
	{
		/// <summary>
		/// Retry count to delay: 0 → immediately, 1 → 2 s, 2 → 5 s, 3 → 10 s, then 30 s forever;
		/// never returns null, so it never gives up.
		/// </summary>
		public TimeSpan? NextRetryDelay(RetryContext retryContext) =>
			retryContext.PreviousRetryCount switch
			{
				0 => TimeSpan.Zero,
				1 => TimeSpan.FromSeconds(2),
				2 => TimeSpan.FromSeconds(5),
				3 => TimeSpan.FromSeconds(10),
				_ => TimeSpan.FromSeconds(30)
			};
	}
}
