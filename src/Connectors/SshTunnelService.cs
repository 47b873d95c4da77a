using System.Collections.Concurrent;
using DbTools.Auth;
using Renci.SshNet;
using ConnectionInfo = Renci.SshNet.ConnectionInfo;

namespace DbTools.Connectors;

// Holds an active SSH session + forwarded local port for the lifetime of one
// connection / cursor. Dispose() closes the tunnel.
public sealed class SshTunnelHandle : IDisposable
{
    public SshClient Client { get; set; } = null!;
    public uint LocalPort { get; set; }
    public string? TargetHost { get; set; }
    public int? TargetPort { get; set; }

    public void Dispose()
    {
        try { Client?.Disconnect(); } catch { }
        Client?.Dispose();
    }
}

public class SshTunnelService
{
    // Cache of SFTP clients keyed by tunnel ID, together with the time each
    // was last handed out. At most one SSH session per tunnel is kept open.
    private readonly ConcurrentDictionary<string, (SftpClient client, DateTime lastUsed)> _sftpCache = new();
    private readonly object _sftpLock = new();

    public SshTunnelHandle Open(Connector c)
    {
        var t = c.SshTunnel ?? throw new InvalidOperationException("SSH not enabled on this connector.");
        if (string.IsNullOrWhiteSpace(t.Host) || string.IsNullOrWhiteSpace(t.Username))
            throw new InvalidOperationException("SSH host and username are required.");

        ConnectionInfo info;
        if (!string.IsNullOrWhiteSpace(t.PrivateKeyPath) && File.Exists(t.PrivateKeyPath))
        {
            var passphrase = Dpapi.Unprotect(t.PassphraseProtected);
            var keyFile = string.IsNullOrEmpty(passphrase)
                ? new PrivateKeyFile(t.PrivateKeyPath)
                : new PrivateKeyFile(t.PrivateKeyPath, passphrase);
            info = new ConnectionInfo(t.Host, t.Port, t.Username,
                new PrivateKeyAuthenticationMethod(t.Username, keyFile));
        }
        else
        {
            var password = Dpapi.Unprotect(t.PasswordProtected) ?? "";
            info = new ConnectionInfo(t.Host, t.Port, t.Username,
                new PasswordAuthenticationMethod(t.Username, password));
        }

        var client = new SshClient(info);
        try { client.Connect(); } catch { client.Dispose(); throw; }

        // Allocate an ephemeral local port for the DB driver to dial.
        var localPort = (uint)GetFreePort();
        // An empty host or a missing port means the database server's own machine and its
        // kind's default port.
        var forwarded = new ForwardedPortLocal("127.0.0.1", localPort, string.IsNullOrWhiteSpace(c.Host) ? "127.0.0.1" : c.Host,
            (uint)(c.Port ?? c.DbKind switch { DbTools.Providers.DbKind.SqlServer => 1433, DbTools.Providers.DbKind.Postgres => 5432, _ => 3306 }));
        client.AddForwardedPort(forwarded);
        try { forwarded.Start(); } catch { client.Dispose(); throw; }

        return new SshTunnelHandle
        {
            Client = client,
            LocalPort = forwarded.BoundPort,
            TargetHost = c.Host,
            TargetPort = c.Port
        };
    }

    private static int GetFreePort()
    {
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        var port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    // Shared helper to build a Renci.SshNet.ConnectionInfo from a saved
    // SshTunnel record. Used by the shell/SFTP paths and the reachability
    // probe below (they open their own SSH client).
    public ConnectionInfo GetConnectionInfo(SshTunnel tunnel)
    {
        if (string.IsNullOrWhiteSpace(tunnel.Host) || string.IsNullOrWhiteSpace(tunnel.Username))
            throw new InvalidOperationException("SSH host and username are required.");

        if (!string.IsNullOrWhiteSpace(tunnel.PrivateKeyPath) && File.Exists(tunnel.PrivateKeyPath))
        {
            var passphrase = Dpapi.Unprotect(tunnel.PassphraseProtected);
            var keyFile = string.IsNullOrEmpty(passphrase)
                ? new PrivateKeyFile(tunnel.PrivateKeyPath)
                : new PrivateKeyFile(tunnel.PrivateKeyPath, passphrase);
            return new ConnectionInfo(tunnel.Host, tunnel.Port, tunnel.Username,
                new PrivateKeyAuthenticationMethod(tunnel.Username, keyFile));
        }
        else
        {
            var password = Dpapi.Unprotect(tunnel.PasswordProtected) ?? "";
            return new ConnectionInfo(tunnel.Host, tunnel.Port, tunnel.Username,
                new PasswordAuthenticationMethod(tunnel.Username, password));
        }
    }

    /// <summary>
    /// Opens a new SSH session and creates an interactive shell stream (PTY)
    /// for the given terminal dimensions. Caller is responsible for disposing
    /// both the SshClient and the ShellStream.
    /// </summary>
    public (SshClient client, ShellStream stream) CreateShellStream(SshTunnel tunnel, uint columns = 80, uint rows = 24)
    {
        var info = GetConnectionInfo(tunnel);
        var client = new SshClient(info);
        ShellStream stream;
        try
        {
            client.Connect();
            stream = client.CreateShellStream("xterm", columns, rows, 800, 600, 4096);
        }
        catch { client.Dispose(); throw; }
        return (client, stream);
    }

    /// <summary>
    /// Returns a cached SFTP client for the given tunnel, creating one if none
    /// exists or the cached one is no longer connected. The pool keeps at most
    /// one SSH session per tunnel ID alive, reusing it for subsequent file
    /// operations.
    ///
    /// The returned SftpClient is shared — callers must NOT dispose it.
    /// File operations are not thread-safe per client instance, so callers
    /// should ensure only one operation runs at a time per tunnel.
    /// </summary>
    public SftpClient GetSftpClient(SshTunnel tunnel)
    {
        if (tunnel == null) throw new ArgumentNullException(nameof(tunnel));

        var key = tunnel.Id.ToString();

        lock (_sftpLock)
        {
            if (_sftpCache.TryGetValue(key, out var existing))
            {
                // Reuse if still connected
                if (existing.client != null && existing.client.IsConnected)
                {
                    _sftpCache[key] = (existing.client, DateTime.UtcNow);
                    return existing.client;
                }
                // Connection dropped — clean up and fall through to reconnect
                try { existing.client?.Dispose(); } catch { }
                _sftpCache.TryRemove(key, out _);
            }

            var info = GetConnectionInfo(tunnel);
            var client = new SftpClient(info);
            try { client.Connect(); } catch { client.Dispose(); throw; }

            _sftpCache[key] = (client, DateTime.UtcNow);
            return client;
        }
    }

    /// <summary>Preferred name – same pooled behaviour.</summary>
    public SftpClient CreateSftpClient(SshTunnel tunnel) => GetSftpClient(tunnel);

    /// <summary>
    /// Quick reachability probe - opens a short-lived SSH client with the
    /// stored identity, connects, and disconnects. Throws on auth/network
    /// failure so the caller can surface a message in the UI.
    /// </summary>
    public void TestConnection(SshTunnel tunnel)
    {
        var info = GetConnectionInfo(tunnel);
        using var client = new SshClient(info);
        client.Connect();
        client.Disconnect();
    }
}
