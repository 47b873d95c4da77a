/*
 * Serves a browser terminal for SSH tunnels stored in the database, plus a per-user command
 * history for that terminal. The WebSocket handler opens a shell on the tunnel and runs two loops
 * until either one ends. One loop relays shell output to the socket and watches it for password
 * prompts. The other relays keystrokes to the shell and rebuilds them into lines, which are
 * checked against policy and written to the audit log. The prompt flag set by the output loop
 * decides whether the input loop logs the next line as a command or as a redacted password.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Renci.SshNet;
using System.Net.WebSockets;
using System.Text;
using Microsoft.EntityFrameworkCore;
using DbTools.Auth;

namespace DbTools.Connectors;

/// <summary>
/// Registers the SSH console HTTP and WebSocket routes on the application's endpoint builder.
/// </summary>
public static class SshConsoleEndpoints
{
    /// <summary>
    /// Adds a history route to an authorized group and a WebSocket route mapped directly on the
    /// app.
    /// </summary>
    public static void Map(IEndpointRouteBuilder app)
    {
        // Routes in this group get the shared prefix and need the "ApiPolicy" authorization
        // policy.
        var group = app.MapGroup("/api/ssh-tunnels")
                       .WithTags("SshConsole")
                       .RequireAuthorization("ApiPolicy");

        // ★ REST Endpoint to retrieve persistent autocomplete search history for a particular server
        group.MapGet("/{id:guid}/history", async (Guid id, AppDbContext db, HttpContext http) =>
        {
            // With no name-identifier claim the id is empty, so the query only matches audit rows
            // whose UserId is empty.
            string userId = http.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "";

            // Drops redacted password entries and groups by command text, so each distinct command
            // appears once with its latest run time. The 20 most recent distinct commands are
            // kept.
            var commands = await db.SecurityAuditLogs
                .AsNoTracking()
                .Where(l => l.Category == "SshCommand" &&
                            l.TargetId == id &&
                            l.UserId == userId &&
                            l.ActionText != "[REDACTED_PASSWORD]")
                .GroupBy(l => l.ActionText)
                .Select(g => new
                {
                    ActionText = g.Key,
                    LastExecuted = g.Max(l => l.ExecutedAt)
                })
                .OrderByDescending(x => x.LastExecuted)
                .Take(20)
                .Select(x => x.ActionText)
                .ToListAsync();

            // The query yields newest first; reversing puts the newest command last.
            commands.Reverse();

            return Results.Ok(commands);
        });

        // Mapped on the app rather than on the group, so the group's policy does not cover it; the
        // handler checks authentication itself below.
        app.Map("/api/ssh-tunnels/{id:guid}/ws", async (Guid id, HttpContext http, AppDbContext db, SshTunnelService sshService, SecurityPolicyService policyService) =>
        {
            // Plain HTTP requests get 400 and nothing is opened.
            if (!http.WebSockets.IsWebSocketRequest)
            {
                http.Response.StatusCode = 400;
                return;
            }

            // ★ PROACTIVELY RETRIEVE SECURE TOKEN CLAIMS EXPLICITLY
            var user = http.User;
            // The 401, and the 404 below, are sent before the socket is accepted, while a plain
            // status code can still reach the client.
            if (user?.Identity?.IsAuthenticated != true)
            {
                http.Response.StatusCode = 401;
                return;
            }

            string userId = user.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "";
            string userName = user.Identity.Name ?? "User";

            // Reads the tunnel without tracking; its Id, Label and Host go into every audit entry.
            var tunnel = await db.SshTunnels.AsNoTracking().FirstOrDefaultAsync(t => t.Id == id);
            if (tunnel == null)
            {
                http.Response.StatusCode = 404;
                return;
            }

            using var webSocket = await http.WebSockets.AcceptWebSocketAsync();
            // Falls back to the loopback address text when the connection reports no remote
            // address.
            string clientIp = http.Connection.RemoteIpAddress?.ToString() ?? "127.0.0.1";

            SshClient? client = null;
            ShellStream? stream = null;

            try
            {
                // ★ SPIN UP SSH.NET ShellStream ON A HIGH-FIDELITY PTY IN 80x24 STANDARD
                var session = sshService.CreateShellStream(tunnel, 80, 24);
                // The tuple gives the connected client first and its shell stream second; both are
                // released in the finally block.
                client = session.Item1;
                stream = session.Item2;

                // One token is shared by both loops, so cancelling it after either loop ends stops
                // the other.
                var cts = new CancellationTokenSource();

                // ★ Password prompt state guard
                bool awaitingPasswordPrompt = false;
                // Rolling tail of recent shell output, used only for the password-prompt check.
                var terminalOutputBuffer = new StringBuilder();

                // ★ BUILD ASYNCHRONOUS DATA PIPELINES
                var readTask = Task.Run(async () =>
                {
                    var buffer = new byte[4096];
                    // Keeps the bytes of a character cut at the end of one read for the next read.
                    var decoder = Encoding.UTF8.GetDecoder();
                    // Sized for the most characters one read can give, with bytes held from the last one.
                    var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];

                    // Also stops when the SSH client drops, even if the socket is still open.
                    while (!cts.Token.IsCancellationRequested && webSocket.State == WebSocketState.Open && client.IsConnected)
                    {
                        // Polls the stream and reads only when data is waiting, so Read does not
                        // block the loop.
                        if (stream.DataAvailable)
                        {
                            int bytesRead = stream.Read(buffer, 0, buffer.Length);
                            if (bytesRead > 0)
                            {
                                // GetChars returns how many chars it wrote. If a read ends with
                                // two of a character's three UTF-8 bytes, those bytes stay in the
                                // decoder and are emitted with the next read.
                                string chunk = new string(chars, 0, decoder.GetChars(buffer, 0, bytesRead, chars, 0));
                                await webSocket.SendAsync(Encoding.UTF8.GetBytes(chunk), WebSocketMessageType.Text, true, cts.Token);

                                // ★ Scan output for text indicating the server is prompting for a password
                                terminalOutputBuffer.Append(chunk);
                                // Once the tail passes 2000 chars it is cut to its last 1000. For
                                // example, at 2100 chars the first 1100 are removed.
                                if (terminalOutputBuffer.Length > 2000)
                                    terminalOutputBuffer.Remove(0, terminalOutputBuffer.Length - 1000);

                                string latest = terminalOutputBuffer.ToString();
                                // Case-insensitive; matches when the output ends with a prompt
                                // word such as "Password:" followed only by colons or whitespace.
                                // Any later output that does not end this way stops the match.
                                if (System.Text.RegularExpressions.Regex.IsMatch(latest, @"(?i)(password|passphrase|verification code|secret|enter pin|\[sudo\] password for.*)[:\s]*$", System.Text.RegularExpressions.RegexOptions.CultureInvariant))
                                {
                                    // Read and cleared by the input loop when the next line is
                                    // submitted.
                                    awaitingPasswordPrompt = true;
                                }
                            }
                        }
                        else
                        {
                            // Waits 10 ms between polls. Cancelling the token makes the delay
                            // throw, which ends this loop.
                            await Task.Delay(10, cts.Token);
                        }
                    }
                });

                var writeTask = Task.Run(async () =>
                {
                    // Each text message is read in chunks of at most 4096 bytes. Longer messages
                    // arrive over several receives, with EndOfMessage false on all but the last.
                    var receiveBuffer = new byte[4096];
                    // Holds the line typed so far; it is cleared at each Enter.
                    var inputLineBuffer = new StringBuilder();
                    // Keeps the bytes of a character cut at the end of one fragment for the next one.
                    var inputDecoder = Encoding.UTF8.GetDecoder();
                    // Sized for the most chars one chunk can decode to.
                    var inputChars = new char[Encoding.UTF8.GetMaxCharCount(receiveBuffer.Length)];

                    while (!cts.Token.IsCancellationRequested && webSocket.State == WebSocketState.Open)
                    {
                        var result = await webSocket.ReceiveAsync(new ArraySegment<byte>(receiveBuffer), cts.Token);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            // Answers the client's close handshake, then leaves the loop.
                            await webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", cts.Token);
                            break;
                        }

                        // Binary and empty messages are ignored and nothing is sent to the shell.
                        if (result.MessageType == WebSocketMessageType.Text && result.Count > 0)
                        {
                            // Passing EndOfMessage as flush makes the decoder hand out any held
                            // bytes on the last fragment of a message.
                            var incomingStr = new string(inputChars, 0, inputDecoder.GetChars(receiveBuffer, 0, result.Count, inputChars, 0, result.EndOfMessage));
                            var outgoing = new StringBuilder(incomingStr.Length);

                            // ★ CAPTURE KEYSTROKES LINE BY LINE TO ENFORCE SECURITY AUDIT PROTOCOLS
                            foreach (char c in incomingStr)
                            {
                                // For "\r\n" the \r submits the line. The \n then finds an empty
                                // buffer, skips all checks, and is passed through.
                                if (c == '\r' || c == '\n')
                                {
                                    string cmd = inputLineBuffer.ToString().Trim();
                                    inputLineBuffer.Clear();

                                    if (!string.IsNullOrWhiteSpace(cmd))
                                    {
                                        // ★ PASS THROUGH PASSWORD SCRUBBER: Do NOT evaluate or log plaintext passwords.
                                        bool isPasswordAnswer = awaitingPasswordPrompt;
                                        awaitingPasswordPrompt = false; // Clear prompt flag immediately after entry

                                        // Only the sanitized text is logged; the policy check
                                        // below still uses the raw command.
                                        string sanitizedCmd = SecurityPolicyService.SanitizeSshCommand(cmd, isPasswordAnswer);

                                        if (isPasswordAnswer)
                                        {
                                            await policyService.LogAuditAsync(
                                                category: "SshCommand",
                                                userId: userId,
                                                userName: userName,
                                                targetId: tunnel.Id,
                                                targetLabel: tunnel.Label,
                                                host: tunnel.Host,
                                                actionText: "[REDACTED_PASSWORD]",
                                                status: "Allowed",
                                                clientIp: clientIp
                                            );
                                            // The newline still goes to the shell so the password
                                            // is submitted. Continue skips the append at the end
                                            // of the loop, so the newline is not sent twice.
                                            outgoing.Append(c);
                                            continue;
                                        }

                                        // ★ EVALUATE INSTRUCTIONS AGAINST ACTIVE TUNNEL POLICIES
                                        var policyResult = await policyService.EvaluateSshCommandAsync(userId, tunnel.Id, cmd);

                                        if (!policyResult.Allowed)
                                        {
                                            // ★ INJECT LIVE WARNING OUTPUT DIRECTLY INTO XTERM TERMINAL SCREEN
                                            var warningMsg = $"\r\n\x1b[1;31m[SECURITY ALERT] {policyResult.Reason}\x1b[0m\r\n";
                                            // The alert is sent only to the browser, not to the
                                            // shell; the codes show it in bold red and then reset.
                                            var warningBytes = Encoding.UTF8.GetBytes(warningMsg);
                                            await webSocket.SendAsync(new ArraySegment<byte>(warningBytes), WebSocketMessageType.Text, true, cts.Token);

                                            await policyService.LogAuditAsync(
                                                category: "SshCommand",
                                                userId: userId,
                                                userName: userName,
                                                targetId: tunnel.Id,
                                                targetLabel: tunnel.Label,
                                                host: tunnel.Host,
                                                actionText: sanitizedCmd,
                                                status: "DeniedByPolicy",
                                                clientIp: clientIp
                                            );

                                            // Discard the pending line on the remote shell instead of submitting it
                                            outgoing.Append('\x03');
                                            // Skips appending the newline, so the shell receives
                                            // Ctrl+C instead of Enter.
                                            continue;
                                        }
                                        else
                                        {
                                            // Authorized single command
                                            await policyService.LogAuditAsync(
                                                category: "SshCommand",
                                                userId: userId,
                                                userName: userName,
                                                targetId: tunnel.Id,
                                                targetLabel: tunnel.Label,
                                                host: tunnel.Host,
                                                actionText: sanitizedCmd,
                                                status: "Allowed",
                                                clientIp: clientIp
                                            );
                                        }
                                    }
                                }
                                else if (c == '\b' || c == 127) // Backspace pressed
                                {
                                    // A backspace on an empty line changes nothing here but is
                                    // still forwarded to the shell.
                                    if (inputLineBuffer.Length > 0)
                                        inputLineBuffer.Remove(inputLineBuffer.Length - 1, 1);
                                }
                                else if (!char.IsControl(c))
                                {
                                    // Other control characters are forwarded but not recorded in
                                    // the line.
                                    inputLineBuffer.Append(c);
                                }

                                // Every character reaches the shell except the newline on a denied
                                // line, which becomes Ctrl+C.
                                outgoing.Append(c);
                            }

                            // Write keystrokes directly to SSH remote PTY
                            stream.Write(outgoing.ToString());
                            // Flushing sends the whole chunk to the remote PTY at once.
                            stream.Flush();
                        }
                    }
                });

                // Returns as soon as either loop finishes, whether it ends normally or faults.
                await Task.WhenAny(readTask, writeTask);
                cts.Cancel();
            }
            catch (Exception ex)
            {
                // Shows the exception message in red inside the terminal, but only if the socket
                // can still take it.
                var errorMsg = Encoding.UTF8.GetBytes($"\r\n\x1b[1;31m[SSH Error]: {ex.Message}\x1b[0m\r\n");
                if (webSocket.State == WebSocketState.Open)
                    await webSocket.SendAsync(new ArraySegment<byte>(errorMsg), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                try { stream?.Dispose(); } catch { }
                // Each cleanup step catches its own errors, so a failed stream dispose still lets
                // the client disconnect.
                try { client?.Disconnect(); client?.Dispose(); } catch { }
            }
        });
    }
}
