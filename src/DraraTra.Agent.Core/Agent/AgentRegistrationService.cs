/*
 * Keeps this agent registered with a backend API and reports that it is alive. Start runs a
 * background loop that loads a keypair, derives the agent ID from the public key, restores any
 * persisted pending ID and posts to /agent/pending. If the server returns a pending ID, the loop
 * polls its status until it is claimed or expires. If the server reports the agent as already
 * registered, the state becomes Active. Once Active, the loop makes ECDSA-signed GETs to
 * /agent/hello and /agent/appconfig, then holds a SignalR connection that publishes heartbeats and
 * can also write a heartbeat timestamp file. State, IDs, app config and API connectivity reach
 * callers through lock-guarded properties and change events, and only the pending ID is written to
 * the state file.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;

namespace DraraTra.Agent.Core.Agent;

public sealed class AgentRegistrationService : IDisposable
{
    private readonly AgentClientOptions _options;
    private readonly IAgentKeyProvider _keyProvider;
    private readonly ILogger<AgentRegistrationService> _logger;
    private readonly HttpClient _httpClient;

    /// <summary>
    /// Writes to _state, _agentId and _accountId take this lock, and the public properties read
    /// those fields under it.
    /// </summary>
    private readonly object _stateLock = new();
    private AgentClientState _state = new(RegistrationState.Unregistered);
    private string _agentId = string.Empty;
    private string? _accountId;

    private readonly CancellationTokenSource _cts = new();
    private readonly object _configLock = new();
    private readonly object _heartbeatFileLock = new();
    /// <summary>
    /// Starts at MinValue so the first heartbeat always passes the interval check and writes the
    /// file.
    /// </summary>
    private DateTimeOffset _lastHeartbeatFileUtc = DateTimeOffset.MinValue;
    private readonly object _appConfigFetchLock = new();
    /// <summary>
    /// Starts at MinValue so the first refresh request is never throttled.
    /// </summary>
    private DateTimeOffset _lastAppConfigFetchUtc = DateTimeOffset.MinValue;
    private readonly object _apiConnectivityLock = new();

    /// <summary>
    /// Set by the first Start call; while it is non-null, later Start calls return without
    /// launching a second loop.
    /// </summary>
    private Task? _runTask;
    /// <summary>
    /// Assigned in InitializeKeysAndState on the background loop; the signing methods dereference
    /// it and so need that step to have run.
    /// </summary>
    private ECDsa? _ecdsa;
    private byte[]? _publicKeySpki;
    private AgentAppConfig? _latestAppConfig;
    private bool _isApiConnected;
    private DateTimeOffset? _lastApiSuccessUtc;
    private DateTimeOffset? _lastApiFailureUtc;
    private string? _lastApiFailure;

    public AgentRegistrationService(
        AgentClientOptions options,
        IAgentKeyProvider keyProvider,
        ILogger<AgentRegistrationService> logger)
    {
        _options = options;
        _keyProvider = keyProvider;
        _logger = logger;
        // The trailing slash is trimmed from the base address; every request path below starts
        // with "/".
        _httpClient = new HttpClient
        {
            BaseAddress = new Uri(options.ApiBaseUrl.TrimEnd('/'))
        };
    }

    public event EventHandler<AgentStateChangedEventArgs>? StateChanged;
    public event EventHandler<AgentAppConfigChangedEventArgs>? AppConfigChanged;
    public event EventHandler? ApiConnectivityChanged;

    public bool IsApiConnected
    {
        get
        {
            lock (_apiConnectivityLock)
            {
                return _isApiConnected;
            }
        }
    }

    public DateTimeOffset? LastApiSuccessUtc
    {
        get
        {
            lock (_apiConnectivityLock)
            {
                return _lastApiSuccessUtc;
            }
        }
    }

    public DateTimeOffset? LastApiFailureUtc
    {
        get
        {
            lock (_apiConnectivityLock)
            {
                return _lastApiFailureUtc;
            }
        }
    }

    public string? LastApiFailure
    {
        get
        {
            lock (_apiConnectivityLock)
            {
                return _lastApiFailure;
            }
        }
    }

    public AgentAppConfig? LatestAppConfig
    {
        get
        {
            lock (_configLock)
            {
                return _latestAppConfig;
            }
        }
    }

    public AgentClientState CurrentState
    {
        get
        {
            lock (_stateLock)
            {
                return _state;
            }
        }
    }

    public string AgentId
    {
        get
        {
            lock (_stateLock)
            {
                return _agentId;
            }
        }
    }

    public string? AccountId
    {
        get
        {
            lock (_stateLock)
            {
                return _accountId;
            }
        }
    }

    public void Start()
    {
        if (_runTask is not null)
        {
            return;
        }

        // The loop runs on the thread pool with the service's own token, which Dispose cancels.
        _runTask = Task.Run(() => RunAsync(_cts.Token));
    }

    public string? GetPendingClaimUrl()
    {
        var state = CurrentState;
        // A URL is built only while Pending with a non-blank pending ID; in every other state this
        // returns null.
        if (state.State != RegistrationState.Pending || string.IsNullOrWhiteSpace(state.PendingId))
        {
            return null;
        }

        // The ID is escaped into the query, so a pending ID "a b" becomes "a%20b", and a UI base
        // URL ending in "/" does not give a double slash.
        return $"{_options.UiBaseUrl.TrimEnd('/')}/#/register?pendingId={Uri.EscapeDataString(state.PendingId!)}";
    }

    public async Task TryRefreshAppConfigAsync(CancellationToken cancellationToken)
    {
        if (CurrentState.State != RegistrationState.Active)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        // Throttle of 30 seconds: with a fetch at t=0s, a call at t=20s returns early and a call
        // at t=31s proceeds. The time is recorded before the request, so a failed request also
        // blocks retries for 30 seconds.
        lock (_appConfigFetchLock)
        {
            if (now - _lastAppConfigFetchUtc < TimeSpan.FromSeconds(30))
            {
                return;
            }

            _lastAppConfigFetchUtc = now;
        }

        try
        {
            // Goes through SignedGetAsync, which stores the parsed config and raises
            // AppConfigChanged when the request succeeds.
            await SignedGetAsync("/agent/appconfig", cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Other failures are logged at debug level only, so callers never see them, while
            // cancellation still propagates.
            _logger.LogDebug(ex, "App config refresh failed.");
        }
    }

    /// <summary>
    /// Each pass registers (or confirms registration), polls while Pending, then stays in the
    /// heartbeat loop while Active. Any non-cancellation failure is logged and the pass restarts
    /// after 5 seconds.
    /// </summary>
    private async Task RunAsync(CancellationToken cancellationToken)
    {
        try
        {
            // If key loading or state restoring throws here, the outer catch logs an error and the
            // loop never starts.
            InitializeKeysAndState();

            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Runs on every pass, so an already-registered agent is moved back to Active
                    // by the server's reply instead of by the state file.
                    await CreatePendingAsync(cancellationToken).ConfigureAwait(false);

                    // Pending can come from this pass's response or, when the POST failed, from
                    // the pending ID restored at startup.
                    if (_state.State == RegistrationState.Pending)
                    {
                        await PollForActivationAsync(cancellationToken).ConfigureAwait(false);
                    }

                    if (_state.State == RegistrationState.Active)
                    {
                        await CallSignedEndpointsAsync(cancellationToken).ConfigureAwait(false);
                        // The heartbeat loop returns only on cancellation, so once Active the pass
                        // stays here; exceptions from the signed calls above restart the pass
                        // instead.
                        await RunHeartbeatLoopAsync(cancellationToken).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Registration reconciliation failed.");
                }

                // This delay also ends the loop after cancellation, because it throws
                // OperationCanceledException into the outer catch.
                await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Reached only by failures outside the per-pass handler, such as errors during
            // initialization.
            _logger.LogError(ex, "Agent registration service failed.");
        }
    }

    private void InitializeKeysAndState()
    {
        // Creates the state file's directory before any SaveState call writes there; a bare file
        // name resolves to the current directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_options.StateFilePath)) ?? ".");

        (_ecdsa, _publicKeySpki) = _keyProvider.LoadOrCreateKeypair();
        // The agent ID is the lowercase hex SHA-256 of the public key's SPKI bytes, so it stays
        // the same for as long as the key provider returns the same key.
        var agentId = Sha256Hex(_publicKeySpki);

        lock (_stateLock)
        {
            _agentId = agentId;
        }

        var persisted = LoadState(_options.StateFilePath);
        // Only a pending ID is ever persisted, so a restart resumes Pending or starts
        // Unregistered, and never starts in Active.
        var state = string.IsNullOrWhiteSpace(persisted?.PendingId)
            ? new AgentClientState(RegistrationState.Unregistered)
            : new AgentClientState(RegistrationState.Pending, persisted.PendingId);

        lock (_stateLock)
        {
            _state = state;
        }

        _logger.LogDebug("Agent ID: {AgentId}", agentId);
        _logger.LogDebug("Agent registration state: {State}", state.State);
    }

    private async Task CreatePendingAsync(CancellationToken cancellationToken)
    {
        _logger.LogDebug("Creating pending registration...");
        var payload = new
        {
            agentId = AgentId,
            publicKey = Convert.ToBase64String(_publicKeySpki!),
            agentName = _options.AgentName,
            agentVersion = _options.AgentVersion,
            metadata = _options.RegistrationMetadata
        };

        using var response = await _httpClient.PostAsync(
            "/agent/pending",
            JsonContent(payload),
            cancellationToken).ConfigureAwait(false);

        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        // A failed POST leaves the state unchanged; the pass then polls with any restored pending
        // ID or falls through to the 5-second retry.
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning("Pending registration failed: {Status}. {Payload}", response.StatusCode, responseBody);
            return;
        }

        using var doc = JsonDocument.Parse(responseBody);
        var root = doc.RootElement;

        // A non-blank pendingId means a new or existing pending registration; any other success
        // body is read as an already-registered agent.
        if (root.TryGetProperty("pendingId", out var pendingIdElement))
        {
            var pendingId = pendingIdElement.GetString();
            if (!string.IsNullOrWhiteSpace(pendingId))
            {
                var nextState = _state with
                {
                    State = RegistrationState.Pending,
                    PendingId = pendingId
                };
                SetState(nextState);
                _logger.LogDebug("Pending registration created: {PendingId}", pendingId);
                return;
            }
        }

        // GetProperty throws when "status" is missing, and RunAsync logs that as a failed pass.
        var status = root.GetProperty("status").GetString() ?? "Unknown";
        _logger.LogDebug("Agent already registered: {Status}", status);

        // A missing accountId clears any account ID stored earlier.
        var accountId = root.TryGetProperty("accountId", out var accountIdElement)
            ? accountIdElement.GetString()
            : null;

        lock (_stateLock)
        {
            _accountId = accountId;
        }

        // Moving to Active clears the pending ID, so SetState persists a null and the next start
        // begins Unregistered.
        var activeState = _state with
        {
            State = RegistrationState.Active,
            PendingId = null
        };
        SetState(activeState);
    }

    private async Task PollForActivationAsync(CancellationToken cancellationToken)
    {
        // Without a pending ID there is nothing to poll, and the state stays Pending until the
        // next pass posts again.
        if (string.IsNullOrWhiteSpace(_state.PendingId))
        {
            return;
        }

        _logger.LogDebug("Polling for activation every {Seconds} seconds...", _options.PendingPollInterval.TotalSeconds);

        while (!cancellationToken.IsCancellationRequested)
        {
            // Each iteration re-reads _state.PendingId when building the status path.
            using var response = await _httpClient.GetAsync(
                $"/agent/pending/{_state.PendingId}/status",
                cancellationToken).ConfigureAwait(false);

            // A 404 is taken to mean the pending entry was claimed, so the state becomes Active
            // and RunAsync goes on to the signed calls.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                // After claim, pending entry is removed and state should be re-synced via /agent/hello.
                _logger.LogDebug("Pending registration claimed.");
                var nextState = _state with
                {
                    State = RegistrationState.Active,
                    PendingId = null
                };
                SetState(nextState);
                break;
            }

            var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

            // Error statuses other than 404, and status values other than Expired, keep the loop
            // polling at the configured interval.
            if (response.IsSuccessStatusCode)
            {
                using var doc = JsonDocument.Parse(responseBody);
                var status = doc.RootElement.GetProperty("status").GetString();
                if (string.Equals(status, "Expired", StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogWarning("Pending registration expired.");
                    var nextState = _state with
                    {
                        State = RegistrationState.Unregistered,
                        PendingId = null
                    };
                    // Going back to Unregistered makes the next RunAsync pass post a fresh pending
                    // registration.
                    SetState(nextState);
                    break;
                }
            }

            await Task.Delay(_options.PendingPollInterval, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task CallSignedEndpointsAsync(CancellationToken cancellationToken)
    {
        _logger.LogDebug("Calling signed /agent/hello ...");
        // The hello call runs before the appconfig call; an exception from either one propagates
        // and restarts the pass.
        await SignedGetAsync("/agent/hello", cancellationToken).ConfigureAwait(false);

        _logger.LogDebug("Calling signed /agent/appconfig ...");
        await SignedGetAsync("/agent/appconfig", cancellationToken).ConfigureAwait(false);
    }

    private async Task SignedGetAsync(string path, CancellationToken cancellationToken)
    {
        var agentId = AgentId;
        // Each request uses a new ISO 8601 timestamp and a new GUID nonce, so every signature
        // covers different input.
        var timestamp = DateTimeOffset.UtcNow.ToString("o");
        var nonce = Guid.NewGuid().ToString("n");
        // GET requests have no body, so this is the hash of zero bytes and is the same on every
        // call.
        var bodyHash = Sha256Hex(Array.Empty<byte>());
        var canonical = CanonicalToSign("GET", path, timestamp, nonce, bodyHash);
        // Signs the UTF-8 canonical string with ECDSA over SHA-256; the headers below carry each
        // signed field so the server can rebuild the same string.
        var signature = Convert.ToBase64String(_ecdsa!.SignData(Encoding.UTF8.GetBytes(canonical), HashAlgorithmName.SHA256));

        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        request.Headers.Add("X-Agent-Id", agentId);
        request.Headers.Add("X-Agent-Version", _options.AgentVersion);
        request.Headers.Add("X-Timestamp", timestamp);
        request.Headers.Add("X-Nonce", nonce);
        request.Headers.Add("X-Body-Hash", bodyHash);
        request.Headers.Add("X-Signature", signature);

        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var payload = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

            // Error statuses do not throw; they only mark the API as disconnected with text such
            // as "401 Unauthorized".
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Signed request failed: {Status}. {Payload}", response.StatusCode, payload);
                UpdateApiConnectivity(false, $"{(int)response.StatusCode} {response.StatusCode}");
                return;
            }

            UpdateApiConnectivity(true, null);
            _logger.LogDebug("Signed request success: {Path}", path);
            if (_logger.IsEnabled(LogLevel.Trace))
            {
                // The payload is passed through MaskJsonPayload before it is logged, and only when
                // trace logging is enabled.
                _logger.LogTrace("Signed response payload: {Payload}", MaskJsonPayload(payload));
            }

            // Only the appconfig path updates the stored config; hello responses are logged and
            // otherwise dropped.
            if (string.Equals(path, "/agent/appconfig", StringComparison.OrdinalIgnoreCase))
            {
                TryUpdateAppConfig(payload);
            }
        }
        catch
        {
            // Transport errors and cancellation both mark the API as disconnected before the
            // exception is rethrown to the caller.
            UpdateApiConnectivity(false, "Request failed");
            throw;
        }
    }

    private async Task RunHeartbeatLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // The URL is signed again on every connect, so each reconnect carries a new
                // timestamp and nonce.
                var hubUrl = BuildSignedHubUrl();
                await using var connection = new HubConnectionBuilder()
                    .WithUrl(hubUrl)
                    .Build();

                await connection.StartAsync(cancellationToken).ConfigureAwait(false);
                _logger.LogDebug("SignalR connected.");

                // The inner loop ends when the connection drops; the code then waits 5 seconds and
                // builds a new connection.
                while (connection.State == HubConnectionState.Connected && !cancellationToken.IsCancellationRequested)
                {
                    var timestampUtc = DateTimeOffset.UtcNow;
                    var timestampText = timestampUtc.ToString("o");

                    await connection.InvokeAsync("PublishHeartbeat", AgentId, timestampText, cancellationToken)
                        .ConfigureAwait(false);

                    _logger.LogDebug("Heartbeat sent at {Timestamp}", timestampText);
                    // The heartbeat file is written only after InvokeAsync succeeds, so its
                    // timestamp reflects a delivered heartbeat.
                    TryWriteHeartbeatFile(timestampUtc);

                    await Task.Delay(_options.HeartbeatInterval, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the heartbeat loop; every other exception is logged and
                // followed by a reconnect.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "SignalR connection error.");
            }

            await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
        }
    }

    private string BuildSignedHubUrl()
    {
        var agentId = AgentId;
        var timestamp = DateTimeOffset.UtcNow.ToString("o");
        var nonce = Guid.NewGuid().ToString("n");
        var bodyHash = Sha256Hex(Array.Empty<byte>());
        var canonical = CanonicalToSign("GET", "/hubs/agent", timestamp, nonce, bodyHash);

        var signature = Convert.ToBase64String(
            _ecdsa!.SignData(Encoding.UTF8.GetBytes(canonical), HashAlgorithmName.SHA256));

        // Signed over the path /hubs/agent and sent as query parameters; each value is escaped
        // because base64 signatures and timestamps contain characters such as '+', '/' and ':'.
        return $"{_options.ApiBaseUrl.TrimEnd('/')}/hubs/agent?clientType=agent" +
               $"&xAgentId={Uri.EscapeDataString(agentId)}&xAgentVersion={Uri.EscapeDataString(_options.AgentVersion)}&xTimestamp={Uri.EscapeDataString(timestamp)}&xNonce={Uri.EscapeDataString(nonce)}&xBodyHash={Uri.EscapeDataString(bodyHash)}&xSignature={Uri.EscapeDataString(signature)}";
    }

    private static HttpContent JsonContent<T>(T value)
    {
        var json = JsonSerializer.Serialize(value);
        return new StringContent(json, Encoding.UTF8, "application/json");
    }

    private static string CanonicalToSign(
        string method,
        string path,
        string timestamp,
        string nonce,
        string bodyHash)
    {
        // Fields are joined by newlines in a fixed order, for example
        // "GET\n/agent/hello\n{timestamp}\n{nonce}\n{bodyHash}"; changing the order or the
        // separator changes the signature.
        return $"{method}\n{path}\n{timestamp}\n{nonce}\n{bodyHash}";
    }

    private static string Sha256Hex(byte[] bytes)
    {
        var hash = SHA256.HashData(bytes);
        // The hex output is lowercased so agent IDs and body hashes have a single spelling.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static PersistedAgentState? LoadState(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        // File read errors are outside the try blocks, so they propagate to RunAsync's outer
        // catch.
        var json = File.ReadAllText(path);
        try
        {
            return JsonSerializer.Deserialize<PersistedAgentState>(json);
        }
        catch
        {
            // If the text does not fit the current shape, it is read as a full AgentClientState
            // and only its PendingId is kept; if that also fails, there is no persisted state.
            try
            {
                var state = JsonSerializer.Deserialize<AgentClientState>(json);
                return new PersistedAgentState(state?.PendingId);
            }
            catch
            {
                return null;
            }
        }
    }

    private static void SaveState(string path, PersistedAgentState state)
    {
        // The whole file is overwritten on each state change.
        var json = JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(path, json);
    }

    private void UpdateApiConnectivity(bool connected, string? failure)
    {
        var changed = false;

        lock (_apiConnectivityLock)
        {
            // The event fires only when the connected flag flips; the timestamps below are
            // refreshed on every call.
            if (_isApiConnected != connected)
            {
                _isApiConnected = connected;
                changed = true;
            }

            if (connected)
            {
                _lastApiSuccessUtc = DateTimeOffset.UtcNow;
                // A success clears the failure text but keeps the last failure time.
                _lastApiFailure = null;
            }
            else
            {
                _lastApiFailureUtc = DateTimeOffset.UtcNow;
                _lastApiFailure = failure;
            }
        }

        // The event is raised after the lock is released.
        if (changed)
        {
            ApiConnectivityChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void TryUpdateAppConfig(string payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
        {
            return;
        }

        try
        {
            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;
            // A body without a "config" object leaves the current config and account ID unchanged.
            if (!root.TryGetProperty("config", out var configElement))
            {
                return;
            }

            var accountId = root.TryGetProperty("accountId", out var accountIdElement)
                ? accountIdElement.GetString()
                : null;

            // GetProperty throws when any of the five fields is missing; the catch logs it and the
            // previous config is kept.
            var config = new AgentAppConfig
            {
                AdxCluster = configElement.GetProperty("adxCluster").GetString() ?? string.Empty,
                AdxDatabase = configElement.GetProperty("adxDatabase").GetString() ?? string.Empty,
                TenantId = configElement.GetProperty("tenantId").GetString() ?? string.Empty,
                ClientId = configElement.GetProperty("clientId").GetString() ?? string.Empty,
                ClientSecret = configElement.GetProperty("clientSecret").GetString() ?? string.Empty
            };

            lock (_configLock)
            {
                _latestAppConfig = config;
            }

            // Only a non-blank account ID overwrites the stored one.
            if (!string.IsNullOrWhiteSpace(accountId))
            {
                lock (_stateLock)
                {
                    _accountId = accountId;
                }
            }

            // Handlers receive the new config after it is stored, so LatestAppConfig already
            // returns it.
            AppConfigChanged?.Invoke(this, new AgentAppConfigChangedEventArgs(config));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to parse app config response.");
        }
    }

    private static string MaskJsonPayload(string payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
        {
            return payload;
        }

        try
        {
            // Rebuilds the JSON element by element so that every string value is masked and the
            // structure is kept.
            using var document = JsonDocument.Parse(payload);
            using var stream = new MemoryStream();
            using var writer = new Utf8JsonWriter(stream);
            WriteMaskedJson(document.RootElement, writer);
            writer.Flush();
            return Encoding.UTF8.GetString(stream.ToArray());
        }
        catch
        {
            // Text that is not valid JSON is masked as one whole string.
            return MaskValue(payload);
        }
    }

    private static void WriteMaskedJson(JsonElement element, Utf8JsonWriter writer)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var property in element.EnumerateObject())
                {
                    // Property names are written unchanged; only string values are masked.
                    writer.WritePropertyName(property.Name);
                    WriteMaskedJson(property.Value, writer);
                }
                writer.WriteEndObject();
                break;

            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in element.EnumerateArray())
                {
                    WriteMaskedJson(item, writer);
                }
                writer.WriteEndArray();
                break;

            case JsonValueKind.String:
                writer.WriteStringValue(MaskValue(element.GetString() ?? string.Empty));
                break;

            case JsonValueKind.Number:
                // Numbers are kept as Int64 when they fit, otherwise as double, and otherwise as
                // their raw text.
                if (element.TryGetInt64(out var longValue))
                {
                    writer.WriteNumberValue(longValue);
                    break;
                }

                if (element.TryGetDouble(out var doubleValue))
                {
                    writer.WriteNumberValue(doubleValue);
                    break;
                }

                writer.WriteRawValue(element.GetRawText());
                break;

            case JsonValueKind.True:
                writer.WriteBooleanValue(true);
                break;
            case JsonValueKind.False:
                writer.WriteBooleanValue(false);
                break;
            case JsonValueKind.Null:
            case JsonValueKind.Undefined:
                writer.WriteNullValue();
                break;
            default:
                writer.WriteRawValue(element.GetRawText());
                break;
        }
    }

    private static string MaskValue(string value)
    {
        // Values of 8 characters or fewer are returned unchanged; "abcdefghij" (10 characters)
        // becomes "abc...hij".
        if (string.IsNullOrEmpty(value) || value.Length <= 8)
        {
            return value;
        }

        return $"{value[..3]}...{value[^3..]}";
    }

    private void SetState(AgentClientState state)
    {
        // The state and its persisted pending ID are updated under one lock, so file writes follow
        // the same order as the state changes.
        lock (_stateLock)
        {
            _state = state;
            SaveState(_options.StateFilePath, new PersistedAgentState(state.PendingId));
        }

        // Handlers run after the lock is released.
        StateChanged?.Invoke(this, new AgentStateChangedEventArgs(state));
    }

    private void TryWriteHeartbeatFile(DateTimeOffset timestampUtc)
    {
        var path = _options.HeartbeatFilePath;
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // A zero or negative interval turns the heartbeat file off, just as an empty path does.
        if (_options.HeartbeatFileInterval <= TimeSpan.Zero)
        {
            return;
        }

        // Checked once without the lock for the common early return, and again inside the lock
        // before writing.
        if (timestampUtc - _lastHeartbeatFileUtc < _options.HeartbeatFileInterval)
        {
            return;
        }

        lock (_heartbeatFileLock)
        {
            if (timestampUtc - _lastHeartbeatFileUtc < _options.HeartbeatFileInterval)
            {
                return;
            }

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".");
                File.WriteAllText(path, timestampUtc.ToString("O"));
                // The last-write time is set only after a successful write, so a failed write is
                // tried again on the next heartbeat.
                _lastHeartbeatFileUtc = timestampUtc;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to write heartbeat file.");
            }
        }
    }

    public void Dispose()
    {
        // The background loop is cancelled before the key and HTTP client are disposed.
        _cts.Cancel();
        _ecdsa?.Dispose();
        _httpClient.Dispose();
        _cts.Dispose();
    }

    /// <summary>
    /// The state file's shape: only the pending ID is stored.
    /// </summary>
    private sealed record PersistedAgentState(string? PendingId);
}
