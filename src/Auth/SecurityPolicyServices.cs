using System.Text.Json;
using System.Text.RegularExpressions;
using DbTools.Auth;
using Microsoft.EntityFrameworkCore;
using PolyStudio;

namespace DbTools.Auth;

public class SecurityPolicy
{
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Category, e.g. "SshCommand". Default: "SshCommand"</summary>
    public string Category { get; set; } = "SshCommand";

    /// <summary>Scope: "Global", "User", "Target". Default: "Global"</summary>
    public string Scope { get; set; } = "Global";

    /// <summary>If scope is "User", this is the user's ID. If scope is "Target", this is the SSH tunnel Id string.</summary>
    public string? TargetId { get; set; }

    /// <summary>JSON array of allowed command patterns or regex rules (e.g. "systemctl status *", "docker ps").</summary>
    public string AllowedRulesJson { get; set; } = "[]";

    /// <summary>Whether command allowlist rules are strictly enforced (block all except allowed patterns).</summary>
    public bool EnforceStrictAllowlist { get; set; }

    /// <summary>The user ID who created this policy.</summary>
    public string CreatedById { get; set; } = "";

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

public class SecurityPolicyEvaluationResult
{
    public bool Allowed { get; set; }
    public string Reason { get; set; } = "";
    public string MatchingPattern { get; set; } = "";
}

public class SecurityPolicyService
{
    private readonly AppDbContext _db;

    public SecurityPolicyService(AppDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Check if an SSH command is allowed by security policies.
    /// Evaluates Target-scoped first, then User-scoped, then Global.
    /// If strict allowlist is enabled, the command must match at least one allowed rule.
    /// </summary>
    public async Task<SecurityPolicyEvaluationResult> EvaluateSshCommandAsync(string userId, Guid sshTunnelId, string commandText)
    {
        // The trimmed text is the one that is matched and quoted in the deny reason, so leading or
        // trailing spaces never affect a match.
        var cmd = commandText.Trim();
        if (string.IsNullOrWhiteSpace(cmd))
        {
            // An empty or whitespace-only command is allowed without loading any policy.
            return new SecurityPolicyEvaluationResult { Allowed = true, Reason = "Empty command" };
        }

        // Target-scoped policies store the tunnel Guid as a string, so it is compared in the same
        // string form.
        var targetIdStr = sshTunnelId.ToString();

        // 1. Fetch applicable policies: scoped to Target, User, or Global
        var policies = await _db.SecurityPolicies.AsNoTracking()
            .Where(p => p.Category == "SshCommand" &&
                       ((p.Scope == "Target" && p.TargetId == targetIdStr) ||
                        (p.Scope == "User" && p.TargetId == userId) ||
                        (p.Scope == "Global")))
            .ToListAsync();

        // Only the first policy of each scope is used; the query has no ordering, so if one scope
        // has several rows, which one wins is not fixed.
        var targetPolicy = policies.FirstOrDefault(p => p.Scope == "Target");
        var userPolicy = policies.FirstOrDefault(p => p.Scope == "User");
        var globalPolicy = policies.FirstOrDefault(p => p.Scope == "Global");

        // Order of precedence: Target > User > Global
        var activePolicy = targetPolicy ?? userPolicy ?? globalPolicy;

        // The most specific policy decides alone. A Target policy without strict mode allows
        // everything, even if a stricter User or Global policy exists.
        if (activePolicy == null || !activePolicy.EnforceStrictAllowlist)
        {
            return new SecurityPolicyEvaluationResult { Allowed = true, Reason = "Strict allowlist not enforced" };
        }

        // 2. Strict Allowlist is ENFORCED: parse allowed rules
        List<string> allowedRules;
        try
        {
            // A null JSON value or malformed JSON gives an empty rule list, and the check below
            // then denies every command.
            allowedRules = JsonSerializer.Deserialize<List<string>>(activePolicy.AllowedRulesJson) ?? new List<string>();
        }
        catch
        {
            allowedRules = new List<string>();
        }

        // When strict mode is on and there are no rules, everything is denied rather than allowed.
        if (allowedRules.Count == 0)
        {
            return new SecurityPolicyEvaluationResult
            {
                Allowed = false,
                Reason = $"Access Denied: Strict command allowlist is enforced on scope [{activePolicy.Scope}], but no allowed patterns are configured."
            };
        }

        // 3. Check if the command matches any allowed rule
        foreach (var rawPattern in allowedRules)
        {
            var pattern = rawPattern.Trim();
            // Blank entries are skipped, so they never match an empty command.
            if (string.IsNullOrWhiteSpace(pattern)) continue;

            // Rules are tried in stored order, and the first match is the one reported.
            if (IsCommandMatch(cmd, pattern))
            {
                return new SecurityPolicyEvaluationResult
                {
                    Allowed = true,
                    MatchingPattern = pattern,
                    Reason = $"Matched allowed pattern [{pattern}]"
                };
            }
        }

        return new SecurityPolicyEvaluationResult
        {
            Allowed = false,
            Reason = $"Access Denied: Command '{cmd}' is blocked by security allowlist policy [{activePolicy.Scope}]."
        };
    }

    private static bool IsCommandMatch(string command, string pattern)
    {
        // Supports two syntaxes:
        // 1. Wildcard patterns (default): * matches any sequence of characters except shell command
        //    separators, substitutions, redirections and line breaks; everything else is literal.
        // 2. Regex patterns (if prefixed with "regex:")
        if (pattern.StartsWith("regex:", StringComparison.OrdinalIgnoreCase))
        {
            // Six characters is the length of the "regex:" prefix. The rest is used as given,
            // without anchors, so it matches anywhere in the command unless it supplies ^ and $
            // itself.
            var regexPattern = pattern.Substring(6).Trim();
            try
            {
                // The 200 ms timeout limits slow patterns. An invalid pattern or a timeout throws,
                // and that is treated as no match.
                return Regex.IsMatch(command, regexPattern, RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(200));
            }
            catch
            {
                return false;
            }
        }

        // Standard match: direct match or wildcard match
        if (string.Equals(command, pattern, StringComparison.OrdinalIgnoreCase))
        {
            // An exact match ignoring case is accepted even when the pattern contains a literal *
            // or a metacharacter.
            return true;
        }

        // Convert wildcard pattern to regex: escape special characters, then replace \* with a class
        // that cannot span shell metacharacters (; & | ` $ < > and line breaks).
        // Example: "systemctl status *" -> ^systemctl\ status\ [^;&|`$<>\r\n]*$
        var wildcardRegex = "^" + Regex.Escape(pattern).Replace("\\*", "[^;&|`$<>\\r\\n]*") + "$";
        try
        {
            return Regex.IsMatch(command, wildcardRegex, RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(200));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Redact passwords/secrets from command text for safe storage in audit logs.
    /// </summary>
    public static string SanitizeSshCommand(string command, bool isExplicitPasswordPrompt = false)
    {
        // Null or blank input is returned unchanged, not as an empty string.
        if (string.IsNullOrWhiteSpace(command)) return command;
        // With a password prompt the whole text is replaced, because all of it is the secret.
        if (isExplicitPasswordPrompt) return "[REDACTED_PASSWORD]";

        var sanitized = command.Trim();

        // Redact standard CLI arguments: -p, --password, --pass, --secret
        sanitized = Regex.Replace(sanitized, @"(?i)(?<![\w-])(-p\s*)([^\s]+)", "$1********");
        // Each replacement keeps the flag or name in group 1 and masks only the value. For
        // example, "--password=abc" becomes "--password=********".
        sanitized = Regex.Replace(sanitized, @"(?i)(--password[=\s]+)([^\s]+)", "$1********");
        sanitized = Regex.Replace(sanitized, @"(?i)(--pass[=\s]+)([^\s]+)", "$1********");
        sanitized = Regex.Replace(sanitized, @"(?i)(--secret[=\s]+)([^\s]+)", "$1********");

        // Redact environment variable definitions: export TOKEN=..., export SECRET=..., export PASSWORD=...
        sanitized = Regex.Replace(sanitized, @"(?i)(export\s+[^=]*(password|pwd|secret|token|key)[^=]*=)([^\s;]+)", "$1********");

        // Redact inline password values: password=..., secret=..., token=...
        sanitized = Regex.Replace(sanitized, @"(?i)((password|pwd|secret|token|key)=)([^\s;]+)", "$1********");

        // Redact sshpass -p <password>
        sanitized = Regex.Replace(sanitized, @"(?i)(sshpass\s+-p\s*)([^\s]+)", "$1********");

        return sanitized;
    }

    /// <summary>
    /// Write a security audit record and automatically sanitize it.
    /// </summary>
    public async Task LogAuditAsync(string category, string userId, string userName, Guid? targetId, string targetLabel, string host, string actionText, string status, string? clientIp = null)
    {
        // The text is sanitized before it is truncated, so a cut can never expose a value that
        // masking would have hidden.
        var sanitizedActionText = SanitizeSshCommand(actionText, false);
        
        var log = new SecurityAuditLog
        {
            Category = category,
            UserId = userId,
            UserName = userName,
            TargetId = targetId,
            TargetLabel = targetLabel,
            Host = host,
            ActionText = sanitizedActionText.Length > 8000 ? sanitizedActionText.Substring(0, 7997) + "..." : sanitizedActionText,
            ExecutedAt = DateTime.UtcNow,
            Status = status,
            ClientIp = clientIp
        };

        _db.SecurityAuditLogs.Add(log);
        // Each call saves at once, so any other pending changes on the same context are saved with
        // it.
        await _db.SaveChangesAsync();
    }
}

public record UpdatePolicyRequest(
    string Category,
    string Scope,
    string? TargetId,
    List<string> AllowedRules,
    bool EnforceStrictAllowlist
);

public record BulkPasswordUpdateRequest(
    string NewPassword,
    bool TargetConnectors,
    bool TargetSshTunnels,
    string? UsernameFilter,
    string? HostFilter
);

public record OllamaTestRequest(string BaseUrl, string Model, string ApiKey, int? TimeoutSeconds);
