using DbTools.Auth;
using DbTools.Dashboard.Builtins;
using Microsoft.EntityFrameworkCore;

namespace DbTools.Dashboard;

/// <summary>
/// While Reddit:Enabled, fetches every preset feed whose cache row is missing or expired into
/// RedditFeedCaches, DelayMs apart and with retries, and repeats every RefreshIntervalMinutes.
/// </summary>
public class RedditFeedWarmupService : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly RedditFeedOptions _options;

    public RedditFeedWarmupService(IServiceScopeFactory scopeFactory, RedditFeedOptions options)
    {
        _scopeFactory = scopeFactory;
        _options = options;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_options.Enabled) return;
        while (!stoppingToken.IsCancellationRequested)
        {
            // Nothing is logged (logging is off) and no failure may stop the host.
            try { await WarmAsync(stoppingToken); }
            catch (Exception) when (!stoppingToken.IsCancellationRequested) { }
            try { await Task.Delay(TimeSpan.FromMinutes(Math.Max(1, _options.RefreshIntervalMinutes)), stoppingToken); }
            catch (OperationCanceledException) { return; }
        }
    }

    private async Task WarmAsync(CancellationToken ct)
    {
        var first = true;
        foreach (var (name, url) in RedditWidget.GetEffectivePresets().Values)
        {
            await using var scope = _scopeFactory.CreateAsyncScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            var row = await db.RedditFeedCaches.AsNoTracking().FirstOrDefaultAsync(r => r.FeedUrl == url, ct);
            if (row != null && row.ExpiresAt > DateTime.UtcNow) continue;

            if (!first) await Task.Delay(Math.Max(0, _options.DelayMs), ct);
            first = false;
            for (var attempt = 0; !await RedditWidget.RefreshFeedAsync(db, name, url, ct) && attempt < _options.MaxRetries; attempt++)
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(0, _options.RetryDelaySeconds)), ct);
        }
    }
}
