// Stand-in, for running and testing the agent on one machine, for the programs it talks to: the
// backend API (registration, signed calls, the SignalR heartbeat hub), the web UI's claim page,
// Microsoft Entra client-credential sign-in and Azure Data Explorer's streaming ingest.
// Registrations, nonces and tokens live in memory; ingested rows go to one JSON-lines file per table.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSignalR();
builder.Services.AddSingleton<Registry>();
var app = builder.Build();
var settings = app.Configuration;
var logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("DraraTra.Backend.Stub");
var registry = app.Services.GetRequiredService<Registry>();
var dataFolder = Path.GetFullPath(settings["DataFolder"] ?? "data");

app.MapPost("/agent/pending", (PendingRequest request) =>
{
    byte[] publicKey;
    try
    {
        publicKey = Convert.FromBase64String(request.PublicKey ?? string.Empty);
    }
    catch (FormatException)
    {
        return Results.BadRequest("publicKey is not base64.");
    }

    if (request.AgentId != Registry.Sha256Hex(publicKey))
    {
        return Results.BadRequest("agentId is not the SHA-256 of publicKey.");
    }

    var (pendingId, accountId) = registry.Register(request.AgentId, publicKey, settings.GetValue("PendingExpiryMinutes", 10.0));
    logger.LogInformation("Agent {AgentId} ({AgentName}) registered: {Result}", request.AgentId, request.AgentName, pendingId ?? "Active");
    return pendingId is null
        ? Results.Ok(new { status = "Active", accountId })
        : Results.Ok(new { pendingId });
});

app.MapGet("/agent/pending/{id}/status", (string id) => registry.PendingStatus(id) switch
{
    null => Results.NotFound(),
    var status => Results.Ok(new { status })
});

app.MapPost("/agent/pending/{id}/claim", (string id, string? accountId) =>
{
    var claimed = registry.Claim(id, string.IsNullOrWhiteSpace(accountId) ? Guid.NewGuid().ToString() : accountId);
    if (claimed is null)
    {
        return Results.NotFound();
    }

    logger.LogInformation("Agent {AgentId} claimed by account {AccountId}", claimed.Value.AgentId, claimed.Value.AccountId);
    return Results.Ok(new { agentId = claimed.Value.AgentId, accountId = claimed.Value.AccountId });
});

app.MapGet("/agent/hello", (HttpRequest request) => SignedCall(request) is { } agent
    ? Results.Ok(new { agentId = agent.AgentId, accountId = agent.AccountId })
    : Results.Unauthorized());

app.MapGet("/agent/appconfig", (HttpRequest request) => SignedCall(request) is { } agent
    ? Results.Ok(new
    {
        accountId = agent.AccountId,
        config = new
        {
            adxCluster = $"{request.Scheme}://{request.Host}",
            adxDatabase = settings["AdxDatabase"],
            tenantId = settings["TenantId"],
            clientId = settings["ClientId"],
            clientSecret = settings["ClientSecret"]
        }
    })
    : Results.Unauthorized());

app.MapPost("/{tenantId}/oauth2/v2.0/token", async (string tenantId, HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (tenantId != settings["TenantId"] || form["grant_type"] != "client_credentials"
        || form["client_id"] != settings["ClientId"] || form["client_secret"] != settings["ClientSecret"])
    {
        return Results.Unauthorized();
    }

    return Results.Ok(new { token_type = "Bearer", access_token = registry.IssueToken(TimeSpan.FromHours(1)), expires_in = 3600 });
});

app.MapPost("/v1/rest/ingest/{database}/{table}", async (string database, string table, HttpRequest request) =>
{
    var authorization = request.Headers.Authorization.ToString();
    if (!authorization.StartsWith("Bearer ", StringComparison.Ordinal) || !registry.IsValidToken(authorization["Bearer ".Length..]))
    {
        return Results.Unauthorized();
    }

    if (database != settings["AdxDatabase"] || table.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
    {
        return Results.NotFound();
    }

    using var reader = new StreamReader(request.Body, Encoding.UTF8);
    var rows = (await reader.ReadToEndAsync()).Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).ToList();
    Directory.CreateDirectory(dataFolder);
    lock (registry)
    {
        File.AppendAllLines(Path.Combine(dataFolder, $"{table}.jsonl"), rows);
    }

    logger.LogInformation("Ingested {Count} row(s) into {Database}.{Table}", rows.Count, database, table);
    return Results.Ok(new { rows = rows.Count });
});

app.MapHub<AgentHub>("/hubs/agent");
app.Run();

AgentEntry? SignedCall(HttpRequest request) => registry.Verify(
    request.Headers["X-Agent-Id"], "GET", request.Path, request.Headers["X-Timestamp"],
    request.Headers["X-Nonce"], request.Headers["X-Body-Hash"], request.Headers["X-Signature"]);

record PendingRequest(string AgentId, string? PublicKey, string? AgentName, string? AgentVersion, JsonElement? Metadata);

record AgentEntry(string AgentId, byte[] PublicKey, string? AccountId);

record PendingEntry(string AgentId, DateTimeOffset ExpiresUtc);

sealed class Registry
{
    private readonly Dictionary<string, AgentEntry> _agents = new();
    private readonly Dictionary<string, PendingEntry> _pending = new();
    private readonly Dictionary<string, DateTimeOffset> _nonces = new();
    private readonly Dictionary<string, DateTimeOffset> _tokens = new();

    public static string Sha256Hex(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>
    /// Returns the pending ID, or null with the account ID when the agent is claimed already.
    /// </summary>
    public (string? PendingId, string? AccountId) Register(string agentId, byte[] publicKey, double expiryMinutes)
    {
        lock (this)
        {
            if (_agents.TryGetValue(agentId, out var agent) && agent.AccountId is not null)
            {
                return (null, agent.AccountId);
            }

            _agents[agentId] = new AgentEntry(agentId, publicKey, null);
            var now = DateTimeOffset.UtcNow;
            var existing = _pending.FirstOrDefault(p => p.Value.AgentId == agentId && p.Value.ExpiresUtc > now).Key;
            if (existing is not null)
            {
                return (existing, null);
            }

            var pendingId = Guid.NewGuid().ToString("n");
            _pending[pendingId] = new PendingEntry(agentId, now.AddMinutes(expiryMinutes));
            return (pendingId, null);
        }
    }

    public string? PendingStatus(string pendingId)
    {
        lock (this)
        {
            return !_pending.TryGetValue(pendingId, out var pending) ? null
                : pending.ExpiresUtc <= DateTimeOffset.UtcNow ? "Expired" : "Pending";
        }
    }

    public (string AgentId, string AccountId)? Claim(string pendingId, string accountId)
    {
        lock (this)
        {
            if (!_pending.TryGetValue(pendingId, out var pending) || pending.ExpiresUtc <= DateTimeOffset.UtcNow)
            {
                return null;
            }

            _pending.Remove(pendingId);
            _agents[pending.AgentId] = _agents[pending.AgentId] with { AccountId = accountId };
            return (pending.AgentId, accountId);
        }
    }

    /// <summary>
    /// The claimed agent whose P-256 signature over the canonical request checks out, else null.
    /// </summary>
    public AgentEntry? Verify(string? agentId, string method, string path, string? timestamp, string? nonce, string? bodyHash, string? signature)
    {
        AgentEntry? agent;
        lock (this)
        {
            if (agentId is null || !_agents.TryGetValue(agentId, out agent) || agent.AccountId is null
                || bodyHash != Sha256Hex([])
                || !DateTimeOffset.TryParse(timestamp, out var time) || (DateTimeOffset.UtcNow - time).Duration() > TimeSpan.FromMinutes(5)
                || string.IsNullOrEmpty(nonce) || !_nonces.TryAdd(nonce, DateTimeOffset.UtcNow))
            {
                return null;
            }
        }

        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(agent.PublicKey, out _);
            var canonical = Encoding.UTF8.GetBytes($"{method}\n{path}\n{timestamp}\n{nonce}\n{bodyHash}");
            return key.VerifyData(canonical, Convert.FromBase64String(signature ?? string.Empty), HashAlgorithmName.SHA256) ? agent : null;
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException)
        {
            return null;
        }
    }

    public string IssueToken(TimeSpan lifetime)
    {
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        lock (this)
        {
            _tokens[token] = DateTimeOffset.UtcNow + lifetime;
        }

        return token;
    }

    public bool IsValidToken(string token)
    {
        lock (this)
        {
            return _tokens.TryGetValue(token, out var expires) && expires > DateTimeOffset.UtcNow;
        }
    }
}

sealed class AgentHub(Registry registry, ILogger<AgentHub> logger) : Hub
{
    public override Task OnConnectedAsync()
    {
        var query = Context.GetHttpContext()!.Request.Query;
        var agent = registry.Verify(query["xAgentId"], "GET", "/hubs/agent", query["xTimestamp"], query["xNonce"], query["xBodyHash"], query["xSignature"]);
        if (agent is null)
        {
            logger.LogWarning("Refused a hub connection with a bad signature.");
            throw new HubException("Unauthorized");
        }

        Context.Items["agentId"] = agent.AgentId;
        return base.OnConnectedAsync();
    }

    public void PublishHeartbeat(string agentId, string timestamp)
    {
        if (!Equals(Context.Items["agentId"], agentId))
        {
            throw new HubException("Heartbeat for another agent.");
        }

        logger.LogInformation("Heartbeat from {AgentId} at {Timestamp}", agentId, timestamp);
    }
}
