/*
 * Drives the SSH console WebSocket from end to end. Each test creates a password tunnel through
 * the REST API and opens a Term, which logs in with a cookie and streams the socket. The test then
 * types shell commands and waits for expected text in the output. Term's background pump strictly
 * decodes each complete message as UTF-8 and appends it to a locked buffer. WaitForAsync polls
 * that buffer and rethrows any pump failure. Once the socket is closed, tests read the audit log
 * and the tunnel history to check what the server recorded.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;

namespace DbTools.Tests;

/// <summary>The console WebSocket against sshd, read as a browser reads it: each text frame decoded on its own.</summary>
public class SshConsoleTests(AppFixture fx) : IClassFixture<AppFixture>
{
    /// <summary>
    /// One console connection. Text holds every message decoded so far and is shared between the
    /// pump task and the test thread under a lock on the builder.
    /// </summary>
    private sealed class Term : IAsyncDisposable
    {
        private readonly ClientWebSocket _ws = new();
        private readonly StringBuilder _text = new();
        /// <summary>
        /// Set by the pump when a receive or a decode throws, so WaitForAsync fails at once instead
        /// of waiting out its timeout.
        /// </summary>
        private Exception? _error;
        /// <summary>
        /// Each read copies the whole buffer, so callers get a snapshot that may have grown by the
        /// next read.
        /// </summary>
        public string Text { get { lock (_text) return _text.ToString(); } }

        /// <summary>
        /// The jar is created before login so the session cookie from the login response is the one
        /// ConnectAsync sends. The pump starts before the prompt wait because nothing else fills
        /// Text.
        /// </summary>
        public static async Task<Term> OpenAsync(AppInstance app, Guid tunnel)
        {
            var t = new Term();
            t._ws.Options.Cookies = new CookieContainer();
            using var login = new HttpClient(new HttpClientHandler { CookieContainer = t._ws.Options.Cookies }) { BaseAddress = new Uri(app.BaseUrl) };
            (await login.PostAsJsonAsync("/api/auth/login", new { userName = "admin", password = "admin123" })).EnsureSuccessStatusCode();
            // Replace turns an http base URL into ws, and https into wss.
            await t._ws.ConnectAsync(new Uri(app.BaseUrl.Replace("http", "ws") + $"/api/ssh-tunnels/{tunnel}/ws"), default);
            // The task is not awaited; its failures surface only through _error.
            _ = Task.Run(t.PumpAsync);
            // Returns only after the shell prompt has arrived.
            await t.WaitForAsync("$ ");
            return t;
        }

        /// <summary>
        /// Gathers every fragment of a message before decoding, so a character split between two
        /// receive calls of one message still decodes. A character cut across two messages makes
        /// the strict decoder throw, which ends the pump with _error set.
        /// </summary>
        private async Task PumpAsync()
        {
            // throwOnInvalidBytes is true, so bad bytes throw rather than becoming U+FFFD; any
            // U+FFFD in Text was sent by the server as valid UTF-8.
            var strict = new UTF8Encoding(false, true);
            var buf = new byte[65536];
            try
            {
                while (_ws.State == WebSocketState.Open)
                {
                    using var msg = new MemoryStream();
                    WebSocketReceiveResult r;
                    do { r = await _ws.ReceiveAsync(buf, default); msg.Write(buf, 0, r.Count); } while (!r.EndOfMessage);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    var s = strict.GetString(msg.ToArray());
                    lock (_text) _text.Append(s);
                }
            }
            catch (Exception ex) { _error = ex; }
        }

        /// <summary>
        /// Each call is one complete text message; tests end a command line with "\r".
        /// </summary>
        public Task SendAsync(string keys) => _ws.SendAsync(Encoding.UTF8.GetBytes(keys), WebSocketMessageType.Text, true, default);

        /// <summary>
        /// Text is cumulative, so a needle that appeared before the call returns at once. _error is
        /// checked first, so a dead socket fails fast with the output so far. The 20 seconds count
        /// from this call.
        /// </summary>
        public async Task WaitForAsync(string needle)
        {
            for (var end = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < end; await Task.Delay(50))
            {
                if (_error != null) throw new InvalidOperationException("console socket failed; output so far: " + Text, _error);
                if (Text.Contains(needle)) return;
            }
            throw new TimeoutException($"'{needle}' not in console output: {Text}");
        }

        public async ValueTask DisposeAsync()
        {
            // The close gets at most 2 seconds, and its errors are swallowed, so teardown cannot
            // fail a test whose checks passed.
            try { await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", new CancellationTokenSource(2000).Token); } catch { }
            _ws.Dispose();
        }
    }

    /// <summary>
    /// Reads up to 500 SshCommand entries and keeps those whose targetId equals the tunnel id in
    /// Guid.ToString() form, as (actionText, status) pairs.
    /// </summary>
    private static async Task<List<(string Action, string Status)>> AuditAsync(HttpClient c, Guid tunnel) =>
        (await AppInstance.JsonAsync(await c.GetAsync("/api/settings/audit-logs?category=SshCommand&limit=500"))).EnumerateArray()
            .Where(l => l.GetProperty("targetId").GetString() == tunnel.ToString())
            .Select(l => (l.GetProperty("actionText").GetString()!, l.GetProperty("status").GetString()!)).ToList();

    /// <summary>
    /// The returned client stays logged in for the later audit and history reads.
    /// </summary>
    private async Task<(HttpClient, Guid)> TunnelAsync(string label)
    {
        var c = await fx.App.LoginAsync();
        return (c, await Ssh.CreateAsync(c, Ssh.PasswordTunnel(label)));
    }

    [Fact]
    public async Task Command_OutputComesBack_IsAudited_AndInHistory()
    {
        var (c, id) = await TunnelAsync("console");
        await using (var t = await Term.OpenAsync(fx.App, id))
        {
            // Arithmetic expansion makes the output read out-42 while the echoed keystrokes read
            // out-$((6*7)), so the wait matches only real shell output.
            await t.SendAsync("echo out-$((6*7))\r");
            await t.WaitForAsync("out-42");
        }
        // Audit and history both store the command as typed, not expanded.
        Assert.Contains(("echo out-$((6*7))", "Allowed"), await AuditAsync(c, id));
        var history = await AppInstance.JsonAsync(await c.GetAsync($"/api/ssh-tunnels/{id}/history"));
        Assert.Contains("echo out-$((6*7))", history.EnumerateArray().Select(h => h.GetString()));
    }

    [Fact]
    public async Task StrictGlobalAllowlist_DeniesCommand_WithBannerAndCtrlC()
    {
        var (c, id) = await TunnelAsync("strict");
        // A global SshCommand policy allowing only commands that match "echo allowed*". The
        // finally block posts it with strict off, so later tests on the shared fixture are not
        // denied.
        object Policy(bool strict) => new { category = "SshCommand", scope = "Global", allowedRules = new[] { "echo allowed*" }, enforceStrictAllowlist = strict };
        Assert.Equal(HttpStatusCode.OK, (await c.PostAsJsonAsync("/api/settings/policies", Policy(true))).StatusCode);
        try
        {
            await using var t = await Term.OpenAsync(fx.App, id);
            await t.SendAsync("echo denied-$((6*7))\r");
            await t.WaitForAsync("[SECURITY ALERT]");
            await t.WaitForAsync("^C");
            // The quotes make the typed line differ from the output allowed-ok, while the command
            // still starts with "echo allowed" and matches the rule.
            await t.SendAsync("echo allowed-'o'k\r");
            await t.WaitForAsync("allowed-ok");
            // Text covers everything since the socket opened, so this shows the denied command
            // never ran.
            Assert.DoesNotContain("denied-42", t.Text);
        }
        finally { await c.PostAsJsonAsync("/api/settings/policies", Policy(false)); }
        Assert.Contains(("echo denied-$((6*7))", "DeniedByPolicy"), await AuditAsync(c, id));
    }

    [Fact]
    public async Task PasswordPromptAnswer_IsStoredRedacted()
    {
        var (c, id) = await TunnelAsync("prompt");
        await using (var t = await Term.OpenAsync(fx.App, id))
        {
            // read -s takes the answer unseen, and len-${#x} prints its length: "hunter2-secret"
            // has 14 characters, so len-14 proves the whole answer reached the shell.
            await t.SendAsync("read -s -p 'Password: ' x; echo; echo len-${#x}\r");
            // Polls for up to 200 × 50 ms = 10 s without failing. A prompt that never appears
            // shows up later as a failed wait for len-14.
            for (var i = 0; i < 200 && !t.Text.TrimEnd().EndsWith("Password:"); i++) await Task.Delay(50);
            await Task.Delay(300);
            await t.SendAsync("hunter2-secret\r");
            await t.WaitForAsync("len-14");
        }
        var audit = await AuditAsync(c, id);
        Assert.Contains(("[REDACTED_PASSWORD]", "Allowed"), audit);
        Assert.DoesNotContain(audit, a => a.Action.Contains("hunter2"));
        // Checked as raw JSON text: neither the answer nor the redaction marker may appear, so the
        // prompt answer is kept out of history in any form.
        var history = (await AppInstance.JsonAsync(await c.GetAsync($"/api/ssh-tunnels/{id}/history"))).ToString();
        Assert.DoesNotContain("hunter2", history);
        Assert.DoesNotContain("REDACTED", history);
    }

    [Fact]
    public async Task MultibyteOutput_ArrivesWhole()
    {
        var (_, id) = await TunnelAsync("utf8");
        await using var t = await Term.OpenAsync(fx.App, id);
        // 6000 three-byte characters, then 4096 four-byte ones and 4095 bytes: frames of up to 4096
        // bytes must not cut one in two.
        await t.SendAsync("printf 'x'; printf '\\342\\202\\254%.0s' {1..6000}; printf '\\360\\237\\230\\200%.0s' {1..4096}; printf 'a%.0s' {1..4095}; echo; echo end-$((6*7))\r");
        await t.WaitForAsync("end-42");
        Assert.Equal(6000, t.Text.Count(ch => ch == '€'));
        // 😀 is a surrogate pair in UTF-16, so it is counted by splitting: 4096 occurrences give
        // 4097 pieces.
        Assert.Equal(4096, t.Text.Split("😀").Length - 1);
        Assert.DoesNotContain('\uFFFD', t.Text);
        // Latin-1 é is no UTF-8: it arrives as U+FFFD, and the socket stays open.
        await t.SendAsync("printf 'caf\\351 %.0s' {1..40000}; echo latin-$((6*7))\r");
        await t.WaitForAsync("latin-42");
        // Each repeat is 5 bytes, 200,000 in all. Splitting on the replaced text gives 40001
        // pieces for 40000 matches. The echoed command line shows \351 as literal backslash text,
        // which never matches.
        Assert.Equal(40000, t.Text.Split("caf\uFFFD ").Length - 1);
    }
}
