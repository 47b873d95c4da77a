using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using PolyStudio;

namespace DbTools.Auth;

/// <summary>Thrown when the licence tier does not allow an action; the middleware answers 402.</summary>
public class LicenseQuotaException(string message, string feature) : Exception(message)
{
    /// <summary>"connectors", "dashboards" or "ai".</summary>
    public string Feature { get; } = feature;
}

/// <summary>
/// Resolves the licence tier: Pro for a key in secrets/license.key signed by the vendor, else a
/// 14-day trial from the first normal start, else Free. The result is cached for the process.
/// </summary>
public class LicenseService
{
    /// <summary>The vendor's ECDSA P-256 public key (SubjectPublicKeyInfo, base64).</summary>
    private const string VendorPublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEhLur8x3MSDa6kGmtOdpixvRm6cDMJFBoGNBCKqCIPsmjC4HtsUBSU9jOLY9YmdmCJYKXu3MQlVx01YVyRBrhOQ==";
    private const int TrialDays = 14;

    private static readonly object Gate = new();
    private static LicenseInfo? _current;
    private static string _keySource = "none";

    private static string SecretsDir => Path.Combine(AppData.Root, "secrets");
    private static string KeyFile => Path.Combine(SecretsDir, "license.key");
    private static string TrialFile => Path.Combine(SecretsDir, "trial.json");

    public LicenseInfo Current
    {
        get
        {
            lock (Gate) return _current ??= Resolve();
        }
    }

    /// <summary>Where the tier comes from: "license.key", "trial" or "none".</summary>
    public string KeySource
    {
        get
        {
            lock (Gate) { _current ??= Resolve(); return _keySource; }
        }
    }

    /// <summary>A stable id of this machine and user, which a key may be bound to.</summary>
    public static string MachineId()
    {
        var raw = $"{Environment.MachineName}|{Environment.UserName}|{Environment.OSVersion.Platform}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)))[..16];
    }

    /// <summary>Forgets the cached tier so the next read resolves it again.</summary>
    public void Invalidate()
    {
        lock (Gate) _current = null;
    }

    /// <summary>Records the trial start on the first normal start; later calls keep it.</summary>
    public void EnsureInitialized()
    {
        lock (Gate)
        {
            if (!File.Exists(TrialFile))
            {
                Directory.CreateDirectory(SecretsDir);
                File.WriteAllText(TrialFile, JsonSerializer.Serialize(new TrialRecord(DateTime.UtcNow)));
            }
            _current = null;
        }
    }

    public void EnsureAiEnabled()
    {
        if (!Current.AiEnabled)
            throw new LicenseQuotaException("AI features need a Trial or Pro licence.", "ai");
    }

    /// <summary>count is the number of connectors that exist before the one being added.</summary>
    public void EnsureCanAddConnector(int count)
    {
        var max = Current.MaxConnectors;
        if (max >= 0 && count >= max)
            throw new LicenseQuotaException($"Your {Current.Tier} licence allows {max} connectors.", "connectors");
    }

    /// <summary>count is the number of the caller's boards before the one being added.</summary>
    public void EnsureCanAddDashboard(int count)
    {
        var max = Current.MaxDashboards;
        if (max >= 0 && count >= max)
            throw new LicenseQuotaException($"Your {Current.Tier} licence allows {max} dashboard(s).", "dashboards");
    }

    /// <summary>
    /// The connectors the licence lets be used: empty means no limit; otherwise the first
    /// MaxConnectors connectors in the order they were created.
    /// </summary>
    public HashSet<Guid> AllowedConnectorIds(AppDbContext db)
    {
        var max = Current.MaxConnectors;
        if (max < 0) return new HashSet<Guid>();
        var ids = db.Database
            .SqlQuery<Guid>($"SELECT \"Id\" AS \"Value\" FROM \"Connectors\" ORDER BY rowid LIMIT {max}")
            .ToList();
        // A set that is never empty, so "no connector allowed" is not read as "no limit".
        return ids.Count == 0 ? new HashSet<Guid> { Guid.Empty } : ids.ToHashSet();
    }

    public bool IsConnectorAllowed(AppDbContext db, Guid connectorId)
    {
        var allowed = AllowedConnectorIds(db);
        return allowed.Count == 0 || allowed.Contains(connectorId);
    }

    public void EnsureConnectorAllowed(AppDbContext db, Guid connectorId)
    {
        if (!IsConnectorAllowed(db, connectorId))
            throw new LicenseQuotaException(
                $"This connector is beyond the {Current.MaxConnectors} connectors your {Current.Tier} licence allows.", "connectors");
    }

    private static LicenseInfo Resolve()
    {
        var pro = ReadKey();
        if (pro is not null) { _keySource = "license.key"; return pro; }

        var started = ReadTrialStart();
        if (started is not null)
        {
            var elapsed = (int)Math.Floor((DateTime.UtcNow - started.Value).TotalDays);
            var left = Math.Clamp(TrialDays - elapsed, 0, TrialDays);
            if (left > 0) { _keySource = "trial"; return LicenseInfo.Trial(left); }
        }
        _keySource = "none";
        return LicenseInfo.Free;
    }

    private static DateTime? ReadTrialStart()
    {
        try
        {
            if (!File.Exists(TrialFile)) return null;
            return JsonSerializer.Deserialize<TrialRecord>(File.ReadAllText(TrialFile))?.FirstStartUtc.ToUniversalTime();
        }
        catch { return DateTime.MinValue; }   // an unreadable record counts as an expired trial
    }

    /// <summary>
    /// A key is "payload.signature", both base64url; the payload is JSON {licensedTo, expiresAt,
    /// machineId?} signed with the vendor's private key (ECDSA P-256, SHA-256).
    /// </summary>
    private static LicenseInfo? ReadKey()
    {
        try
        {
            if (!File.Exists(KeyFile)) return null;
            var parts = File.ReadAllText(KeyFile).Trim().Split('.');
            if (parts.Length != 2) return null;
            var payload = Base64UrlDecode(parts[0]);
            var signature = Base64UrlDecode(parts[1]);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(VendorPublicKey), out _);
            if (!ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256)) return null;

            var key = JsonSerializer.Deserialize<KeyPayload>(payload, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            if (key is null) return null;
            if (key.ExpiresAt is { } exp && exp.ToUniversalTime() < DateTime.UtcNow) return null;
            if (!string.IsNullOrEmpty(key.MachineId) && !string.Equals(key.MachineId, MachineId(), StringComparison.OrdinalIgnoreCase)) return null;
            return LicenseInfo.Pro(key.LicensedTo, key.ExpiresAt);
        }
        catch { return null; }
    }

    private static byte[] Base64UrlDecode(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    private record TrialRecord(DateTime FirstStartUtc);
    private record KeyPayload(string? LicensedTo, DateTime? ExpiresAt, string? MachineId);
}
