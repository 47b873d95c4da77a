/*
 * Gathers a user's stored files and successful backup runs into one asset list, keeps uploaded or
 * saved files on disk under a per-user folder with a database row for each, and moves dashboard
 * widgets to and from portable packages. Listing and stats merge UserAssets rows with BackupRuns
 * rows that pass a connector-ownership filter, and tag each backup with the "backups" subfolder
 * and a download route. Uploads and text saves write the file first, then read it back through
 * ExtractMetadataAsync, and only then save the row. Delete and download look up the id in
 * UserAssets first and fall back to BackupRuns with the same id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DbTools.Auth;
using DbTools.Dashboard;
using DbTools.Backups;
using DbTools.Connectors;

namespace DbTools.Hub;

/// <summary>
/// Uses one AppDbContext for all reads and writes and a single storage root for every user's files.
/// </summary>
public class HubService
{
    private readonly AppDbContext _db;
    /// <summary>
    /// Files go under storage root, then user id, then subfolder, each with a GUID-prefixed name.
    /// </summary>
    private readonly string _storageRoot;

    public HubService(AppDbContext db)
    {
        _db = db;
        // The asset folder sits under the application data root; CreateDirectory does nothing when
        // the folder already exists, so building the service repeatedly is harmless.
        _storageRoot = Path.Combine(PolyStudio.AppData.Root, "App_Data", "Assets");
        Directory.CreateDirectory(_storageRoot);
    }

    // ── Asset Listing ───────────────────────────────────

    public async Task<List<UserAssetDto>> GetAssetsAsync(string userId, AssetKind? filterKind, string? search, CancellationToken ct, bool isAdmin = false)
    {
        // Collects uploaded assets and backup-run entries in one list, then sorts the merged list
        // once at the end.
        var result = new List<UserAssetDto>();

        // 1. Fetch local filesystem assets (Calendars, Widgets, Scripts, etc.)
        var queryLocal = _db.UserAssets.AsQueryable();
        // Admins skip the owner filter and see every user's rows.
        if (!isAdmin)
            queryLocal = queryLocal.Where(a => a.UserId == userId);

        // AssetKind.None is treated the same as no kind filter.
        if (filterKind.HasValue && filterKind.Value != AssetKind.None)
            queryLocal = queryLocal.Where(a => a.Kind == filterKind.Value);

        if (!string.IsNullOrWhiteSpace(search))
        {
            // Both sides are lowercased so the match ignores case; for example, "Cal" matches a
            // file named "team_calendar.ics".
            var s = search.Trim().ToLower();
            queryLocal = queryLocal.Where(a =>
                a.FileName.ToLower().Contains(s) ||
                a.DisplayName.ToLower().Contains(s) ||
                a.SubFolder.ToLower().Contains(s));
        }

        // The query runs here; the backup section below does not touch these rows.
        var localFiles = await queryLocal.ToListAsync(ct);
        result.AddRange(localFiles.Select(a => new UserAssetDto(
            a.Id, a.FileName, a.DisplayName, a.SubFolder, a.Kind, a.ContentType, a.SizeBytes, a.RemoteUrl, a.MetadataJson, a.CreatedAt, a.UpdatedAt
        )));

        // 2. Fetch automated successful backup runs dynamically as "Backup" assets
        if (!filterKind.HasValue || filterKind.Value == AssetKind.None || filterKind.Value == AssetKind.Backup)
        {
            // Only runs with Succeeded status become assets; failed or running runs never appear.
            var backupQuery = _db.BackupRuns.AsNoTracking()
                .Where(r => r.Status == BackupRunStatus.Succeeded);

            if (!isAdmin)
            {
                // A connector counts as the user's if they created it or if it has no creator
                // recorded. A run is visible if the user triggered it or it belongs to one of
                // these connectors. The id list is loaded first so the run query can use a
                // Contains test.
                var userConnectorIds = await _db.Connectors.AsNoTracking()
                    .Where(c => c.CreatedById == userId || string.IsNullOrEmpty(c.CreatedById))
                    .Select(c => c.Id)
                    .ToListAsync(ct);

                backupQuery = backupQuery.Where(r =>
                    r.TriggeredById == userId ||
                    userConnectorIds.Contains(r.ConnectorId));
            }

            // This ordering is overridden by the final sort on CreatedAt.
            var backupRuns = await backupQuery.OrderByDescending(r => r.StartedAt).ToListAsync(ct);
            foreach (var run in backupRuns)
            {
                // Runs without a stored file name get one built from the connector label, the
                // start time formatted as yyyyMMdd_HHmmss, and ".sql.gz".
                var fileName = !string.IsNullOrWhiteSpace(run.FileName)
                    ? run.FileName
                    : $"{run.ConnectorLabel}_backup_{run.StartedAt:yyyyMMdd_HHmmss}.sql.gz";
                var displayName = !string.IsNullOrWhiteSpace(run.ConnectorLabel)
                    ? run.ConnectorLabel
                    : fileName;

                // The search on backups runs in memory after loading. Any substring of the word
                // "backups", such as "back" or "ups", keeps every run.
                if (!string.IsNullOrWhiteSpace(search))
                {
                    var s = search.Trim().ToLower();
                    if (!fileName.ToLower().Contains(s) &&
                        !displayName.ToLower().Contains(s) &&
                        !run.ConnectorLabel.ToLower().Contains(s) &&
                        !"backups".Contains(s))
                        continue;
                }

                // BytesWritten is used when positive; otherwise the file's length on disk is read,
                // and a failed read leaves the size at its recorded value.
                long size = run.BytesWritten;
                if (size <= 0 && !string.IsNullOrEmpty(run.FilePath) && File.Exists(run.FilePath))
                {
                    try { size = new FileInfo(run.FilePath).Length; } catch { }
                }

                // Run details go into the metadata JSON with isBackup set to true, since backup
                // entries have no UserAssets row of their own.
                var meta = JsonSerializer.Serialize(new
                {
                    connectorId = run.ConnectorId,
                    connectorLabel = run.ConnectorLabel,
                    dbKind = run.DbKind,
                    mode = run.Mode.ToString(),
                    compression = run.Compression.ToString(),
                    sha256 = run.Sha256,
                    startedAt = run.StartedAt,
                    finishedAt = run.FinishedAt,
                    isBackup = true
                });

                // The entry's id is the run id; delete and download fall back to BackupRuns when
                // no UserAssets row has that id.
                result.Add(new UserAssetDto(
                    run.Id,
                    fileName,
                    displayName,
                    "backups",
                    AssetKind.Backup,
                    !string.IsNullOrWhiteSpace(run.ContentType) ? run.ContentType : "application/octet-stream",
                    size,
                    $"/api/backups/runs/{run.Id}/download",
                    meta,
                    run.StartedAt,
                    run.FinishedAt ?? run.StartedAt
                ));
            }
        }

        // Newest first. Backups use StartedAt as their CreatedAt, so they interleave with uploads
        // by time.
        return result.OrderByDescending(a => a.CreatedAt).ToList();
    }

    /// <summary>
    /// Applies the same owner and connector rules as GetAssetsAsync, but with no kind or search
    /// filter.
    /// </summary>
    public async Task<HubStatsDto> GetStatsAsync(string userId, CancellationToken ct, bool isAdmin = false)
    {
        var query = _db.UserAssets.AsQueryable();
        if (!isAdmin)
            query = query.Where(a => a.UserId == userId);

        // All matching rows are loaded so the per-kind counts below run in memory.
        var all = await query.ToListAsync(ct);

        var backupQuery = _db.BackupRuns.AsNoTracking()
            .Where(r => r.Status == BackupRunStatus.Succeeded);

        if (!isAdmin)
        {
            var userConnectorIds = await _db.Connectors.AsNoTracking()
                .Where(c => c.CreatedById == userId || string.IsNullOrEmpty(c.CreatedById))
                .Select(c => c.Id)
                .ToListAsync(ct);

            backupQuery = backupQuery.Where(r =>
                r.TriggeredById == userId ||
                userConnectorIds.Contains(r.ConnectorId));
        }

        // Only succeeded runs are counted, matching what the listing shows.
        var backupRuns = await backupQuery.ToListAsync(ct);

        int totalBackups = backupRuns.Count;
        // Sums the recorded BytesWritten only, with no fallback to the file on disk, so a run
        // recorded with 0 bytes adds 0 here even when the listing shows its file size.
        long totalBackupSize = backupRuns.Sum(r => r.BytesWritten);

        // Backup runs add to both the total and the backup count. For example, 2 uploaded .bak
        // files plus 3 runs gives BackupCount 5.
        return new HubStatsDto(
            TotalAssets: all.Count + totalBackups,
            TotalSizeBytes: all.Sum(a => a.SizeBytes) + totalBackupSize,
            CalendarCount: all.Count(a => a.Kind == AssetKind.Calendar),
            WidgetCount: all.Count(a => a.Kind == AssetKind.Widget),
            BackupCount: all.Count(a => a.Kind == AssetKind.Backup) + totalBackups,
            ScriptCount: all.Count(a => a.Kind == AssetKind.SqlScript)
        );
    }

    // ── Upload & Import ─────────────────────────────────

    public async Task<UserAssetDto> UploadAssetAsync(string userId, Microsoft.AspNetCore.Http.IFormFile file, string? customSubFolder, CancellationToken ct)
    {
        // An empty upload is rejected before any folder or file is created.
        if (file.Length == 0)
            throw new InvalidOperationException("File is empty");

        // GetFileName keeps only the last segment of the client-supplied name, dropping any
        // directory part.
        var originalName = Path.GetFileName(file.FileName);
        var ext = Path.GetExtension(originalName).ToLowerInvariant();

        // Auto-detect kind based on extension
        var kind = DetectKind(ext, originalName);

        // Determine sub-folder
        var subFolder = !string.IsNullOrWhiteSpace(customSubFolder)
            ? SanitizeSubFolder(customSubFolder)
            : GetDefaultSubFolder(kind);

        // An explicit subfolder is sanitized; otherwise the subfolder follows the detected kind.
        var userDir = Path.Combine(_storageRoot, userId, subFolder);
        Directory.CreateDirectory(userDir);

        // The "N" GUID format (32 hex digits) keeps same-named uploads from overwriting each
        // other, while FileName below keeps the original name.
        var safeFileName = $"{Guid.NewGuid():N}_{originalName}";
        var targetPath = Path.Combine(userDir, safeFileName);

        // The file must be fully written and closed before ExtractMetadataAsync reads it back.
        using (var stream = new FileStream(targetPath, FileMode.Create))
        {
            await file.CopyToAsync(stream, ct);
        }

        string? metadataJson = await ExtractMetadataAsync(kind, targetPath, ct);
        // A double extension is stripped in two steps: "sales.polywidget.json" becomes
        // "sales.polywidget", then "sales"; underscores then become spaces.
        string displayName = Path.GetFileNameWithoutExtension(originalName);
        if (displayName.EndsWith(".polywidget", StringComparison.OrdinalIgnoreCase))
            displayName = Path.GetFileNameWithoutExtension(displayName);
        displayName = displayName.Replace('_', ' ').Trim();

        // If metadata contains a title, override display name
        if (!string.IsNullOrWhiteSpace(metadataJson))
        {
            // Only widget metadata is the raw file, so a widget JSON with a non-empty "title"
            // renames the asset. Unparseable content leaves the name derived from the file.
            try
            {
                using var doc = JsonDocument.Parse(metadataJson);
                if (doc.RootElement.TryGetProperty("title", out var titleEl) && !string.IsNullOrWhiteSpace(titleEl.GetString()))
                {
                    displayName = titleEl.GetString()!.Trim();
                }
            }
            catch { }
        }

        // SizeBytes is the uploaded length, and the content type falls back to a generic binary
        // type when the client sent none.
        var asset = new UserAsset
        {
            UserId = userId,
            FileName = originalName,
            DisplayName = displayName,
            SubFolder = subFolder,
            Kind = kind,
            ContentType = file.ContentType ?? "application/octet-stream",
            SizeBytes = file.Length,
            FilePath = targetPath,
            MetadataJson = metadataJson,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };

        _db.UserAssets.Add(asset);
        // The row is saved only after the file exists on disk; a failed save leaves the file in
        // place.
        await _db.SaveChangesAsync(ct);

        return new UserAssetDto(asset.Id, asset.FileName, asset.DisplayName, asset.SubFolder, asset.Kind, asset.ContentType, asset.SizeBytes, asset.RemoteUrl, asset.MetadataJson, asset.CreatedAt, asset.UpdatedAt);
    }

    public async Task<UserAssetDto> AddCalendarFeedAsync(string userId, AddCalendarFeedRequest req, CancellationToken ct)
    {
        // Only presence is checked here; the URL is stored trimmed and not fetched.
        if (string.IsNullOrWhiteSpace(req.FeedUrl))
            throw new InvalidOperationException("Feed URL is required");

        // The tone defaults to "indigo", and syncedAt records the moment of creation.
        var meta = JsonSerializer.Serialize(new
        {
            tone = string.IsNullOrWhiteSpace(req.Tone) ? "indigo" : req.Tone,
            description = req.Description ?? "",
            isSubscription = true,
            syncedAt = DateTime.UtcNow
        });

        // Without a display name the feed is named after its URL: the file name, else the host.
        var name = req.DisplayName;
        // A feed whose path ends in "team.ics" is named "team". A path of just "/" trims to empty,
        // so the host name is used. Text that is not an absolute URI is used as given, trimmed.
        if (string.IsNullOrWhiteSpace(name))
        {
            var isUri = Uri.TryCreate(req.FeedUrl.Trim(), UriKind.Absolute, out var uri);
            name = isUri ? Path.GetFileNameWithoutExtension(uri!.AbsolutePath.TrimEnd('/')) : "";
            if (name.Length == 0) name = isUri ? uri!.Host : req.FeedUrl.Trim();
        }

        // A remote feed gets an empty FilePath and size 0, so delete skips disk removal and
        // GetTextAssetContentAsync throws for it.
        var asset = new UserAsset
        {
            UserId = userId,
            FileName = $"{name}.ics",
            DisplayName = name,
            SubFolder = "calendars",
            Kind = AssetKind.Calendar,
            ContentType = "text/calendar",
            SizeBytes = 0,
            FilePath = "", // Remote link, no local disk file
            RemoteUrl = req.FeedUrl.Trim(),
            MetadataJson = meta,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };

        _db.UserAssets.Add(asset);
        await _db.SaveChangesAsync(ct);

        return new UserAssetDto(asset.Id, asset.FileName, asset.DisplayName, asset.SubFolder, asset.Kind, asset.ContentType, asset.SizeBytes, asset.RemoteUrl, asset.MetadataJson, asset.CreatedAt, asset.UpdatedAt);
    }

    /// <summary>
    /// The kind comes from the caller rather than from the extension, and the subfolder is always
    /// sanitized, so an empty value becomes "general".
    /// </summary>
    public async Task<UserAssetDto> SaveTextAssetAsync(string userId, string fileName, string displayName, string textContent, AssetKind kind, string subFolder, CancellationToken ct)
    {
        var safeSubFolder = SanitizeSubFolder(subFolder);
        var userDir = Path.Combine(_storageRoot, userId, safeSubFolder);
        Directory.CreateDirectory(userDir);

        // Only the last segment of fileName names the disk file, while the row stores fileName as
        // given.
        var safeFileName = $"{Guid.NewGuid():N}_{Path.GetFileName(fileName)}";
        var targetPath = Path.Combine(userDir, safeFileName);

        // The text is written first because the size and metadata below are read from the file.
        await File.WriteAllTextAsync(targetPath, textContent, ct);

        // Length is the encoded byte count on disk, not the number of characters.
        var fileInfo = new FileInfo(targetPath);
        string? metadataJson = await ExtractMetadataAsync(kind, targetPath, ct);

        // The content type is "text/calendar" for calendars and "text/plain" for every other kind.
        var asset = new UserAsset
        {
            UserId = userId,
            FileName = fileName,
            DisplayName = !string.IsNullOrWhiteSpace(displayName) ? displayName : Path.GetFileNameWithoutExtension(fileName),
            SubFolder = safeSubFolder,
            Kind = kind,
            ContentType = kind == AssetKind.Calendar ? "text/calendar" : "text/plain",
            SizeBytes = fileInfo.Length,
            FilePath = targetPath,
            MetadataJson = metadataJson,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };

        _db.UserAssets.Add(asset);
        await _db.SaveChangesAsync(ct);

        return new UserAssetDto(asset.Id, asset.FileName, asset.DisplayName, asset.SubFolder, asset.Kind, asset.ContentType, asset.SizeBytes, asset.RemoteUrl, asset.MetadataJson, asset.CreatedAt, asset.UpdatedAt);
    }

    /// <summary>
    /// Only the owning user can update; there is no admin path here.
    /// </summary>
    public async Task<UserAssetDto> UpdateTextAssetAsync(string userId, Guid assetId, string? displayName, string textContent, CancellationToken ct)
    {
        var asset = await _db.UserAssets.FirstOrDefaultAsync(a => a.Id == assetId && a.UserId == userId, ct)
            ?? throw new InvalidOperationException("Asset not found.");

        // An empty path (such as a remote feed) or a missing file gets a new GUID-named path in
        // the asset's subfolder, so a remote feed gains a local file here.
        if (string.IsNullOrEmpty(asset.FilePath) || !File.Exists(asset.FilePath))
        {
            // Re-create file on disk if removed
            var userDir = Path.Combine(_storageRoot, userId, asset.SubFolder);
            Directory.CreateDirectory(userDir);
            asset.FilePath = Path.Combine(userDir, $"{Guid.NewGuid():N}_{Path.GetFileName(asset.FileName)}");
        }

        // Overwrites the whole file with the new text.
        await File.WriteAllTextAsync(asset.FilePath, textContent, ct);

        var fileInfo = new FileInfo(asset.FilePath);
        if (!string.IsNullOrWhiteSpace(displayName))
            asset.DisplayName = displayName;
        
        // Size and metadata are recomputed from the rewritten file, and the previous MetadataJson
        // is replaced entirely; a feed's tone and description are lost, for example.
        asset.SizeBytes = fileInfo.Length;
        asset.MetadataJson = await ExtractMetadataAsync(asset.Kind, asset.FilePath, ct);
        asset.UpdatedAt = DateTime.UtcNow;

        await _db.SaveChangesAsync(ct);
        return new UserAssetDto(asset.Id, asset.FileName, asset.DisplayName, asset.SubFolder, asset.Kind, asset.ContentType, asset.SizeBytes, asset.RemoteUrl, asset.MetadataJson, asset.CreatedAt, asset.UpdatedAt);
    }

    /// <summary>
    /// Owner-only read that throws when the row or its file is missing.
    /// </summary>
    public async Task<string> GetTextAssetContentAsync(string userId, Guid assetId, CancellationToken ct)
    {
        var asset = await _db.UserAssets.FirstOrDefaultAsync(a => a.Id == assetId && a.UserId == userId, ct)
            ?? throw new InvalidOperationException("Asset not found.");

        // Remote feeds with an empty FilePath end up here.
        if (!File.Exists(asset.FilePath))
            throw new InvalidOperationException("Asset file not found on disk.");

        return await File.ReadAllTextAsync(asset.FilePath, ct);
    }

    // ── Remove / Download ───────────────────────────────

    public Task<bool> DeleteAssetAsync(string userId, Guid id, CancellationToken ct) =>
        DeleteAssetAsync(userId, isAdmin: false, id, ct);

    /// <summary>
    /// The isAdmin flag inside the query skips the owner check, so admins can delete any user's
    /// asset.
    /// </summary>
    public async Task<bool> DeleteAssetAsync(string userId, bool isAdmin, Guid id, CancellationToken ct)
    {
        var asset = await _db.UserAssets.FirstOrDefaultAsync(a => a.Id == id && (isAdmin || a.UserId == userId), ct);
        if (asset is not null)
        {
            // A failed file delete is ignored, and the row is removed anyway.
            if (!string.IsNullOrEmpty(asset.FilePath) && File.Exists(asset.FilePath))
            {
                try { File.Delete(asset.FilePath); } catch { }
            }
            _db.UserAssets.Remove(asset);
            await _db.SaveChangesAsync(ct);
            return true;
        }

        // Check if it is an automated Backup Run asset
        var userConnectorIds = await _db.Connectors.AsNoTracking()
            .Where(c => c.CreatedById == userId)
            .Select(c => c.Id)
            .ToListAsync(ct);

        // Any run status can be deleted here, while download requires Succeeded. Connector
        // ownership here counts only connectors whose CreatedById equals userId.
        var run = await _db.BackupRuns.FirstOrDefaultAsync(r => r.Id == id && (isAdmin || r.TriggeredById == userId || userConnectorIds.Contains(r.ConnectorId)), ct);
        if (run is not null)
        {
            if (!string.IsNullOrEmpty(run.FilePath) && File.Exists(run.FilePath))
            {
                try { File.Delete(run.FilePath); } catch { }
            }
            _db.BackupRuns.Remove(run);
            await _db.SaveChangesAsync(ct);
            return true;
        }

        // False means neither table has a row with this id that the caller may access.
        return false;
    }

    public Task<(Stream? Stream, string ContentType, string FileName)> GetAssetForDownloadAsync(string userId, Guid id, CancellationToken ct) =>
        GetAssetForDownloadAsync(userId, isAdmin: false, id, ct);

    /// <summary>
    /// Returns (null, "", "") when nothing can be served. The caller owns the returned stream and
    /// must dispose it.
    /// </summary>
    public async Task<(Stream? Stream, string ContentType, string FileName)> GetAssetForDownloadAsync(string userId, bool isAdmin, Guid id, CancellationToken ct)
    {
        var asset = await _db.UserAssets.FirstOrDefaultAsync(a => a.Id == id && (isAdmin || a.UserId == userId), ct);
        if (asset is not null)
        {
            // An empty resolved path means there is no file to serve.
            var resolved = BackupPathHelper.ResolveFilePath(asset.FilePath);
            if (!string.IsNullOrEmpty(resolved))
            {
                // The file is opened read-only with FileShare.Read, so other readers can open the
                // same file at the same time.
                var stream = new FileStream(resolved, FileMode.Open, FileAccess.Read, FileShare.Read);
                return (stream, asset.ContentType, asset.FileName);
            }
            // When an asset row matches but has no file, the method returns here without checking
            // BackupRuns.
            return (null, "", "");
        }

        // Check if it is an automated Backup Run asset
        var userConnectorIds = await _db.Connectors.AsNoTracking()
            .Where(c => c.CreatedById == userId)
            .Select(c => c.Id)
            .ToListAsync(ct);

        // Unlike deletion, only succeeded runs can be downloaded.
        var run = await _db.BackupRuns.FirstOrDefaultAsync(r => r.Id == id
            && r.Status == BackupRunStatus.Succeeded
            && (isAdmin || r.TriggeredById == userId || userConnectorIds.Contains(r.ConnectorId)), ct);

        if (run is not null)
        {
            var resolved = BackupPathHelper.ResolveFilePath(run.FilePath);
            if (!string.IsNullOrEmpty(resolved))
            {
                var stream = new FileStream(resolved, FileMode.Open, FileAccess.Read, FileShare.Read);
                // Without a stored name, the download takes the name of the resolved file.
                var fileName = !string.IsNullOrWhiteSpace(run.FileName) ? run.FileName : Path.GetFileName(resolved);
                var contentType = !string.IsNullOrWhiteSpace(run.ContentType) ? run.ContentType : "application/octet-stream";
                return (stream, contentType, fileName);
            }
        }

        return (null, "", "");
    }

    // ── Widget Market/Import ────────────────────────────

    public async Task<PolyWidgetPackage?> ExportWidgetAsync(string userId, Guid widgetId, CancellationToken ct)
    {
        // A widget can be exported by its owner or by anyone once it is published; null means no
        // such widget.
        var widget = await _db.DashboardWidgets.FirstOrDefaultAsync(w => (w.Id == widgetId) && (w.OwnerUserId == userId || w.IsPublished), ct);
        if (widget is null) return null;
        // A long config keeps its source in the script file; the package takes it back.
        var config = WidgetScriptStorage.AttachScriptToConfig(widget.OwnerUserId, widget.Id, widget.ConfigJson);

        // SourceCode and ConfigJson both carry the same config string. The version is fixed, and
        // the description includes the export date.
        return new PolyWidgetPackage
        {
            Schema = "polywidget/v1",
            Title = widget.Title,
            Subtitle = widget.Subtitle,
            Tone = widget.Tone,
            Icon = widget.Icon,
            W = widget.W,
            H = widget.H,
            SourceCode = config,
            ConfigJson = config,
            RefreshSeconds = widget.RefreshSeconds,
            Borderless = widget.Borderless,
            Version = "1.0.0",
            Description = $"Exported from Poly Studio on {DateTime.UtcNow:yyyy-MM-dd}"
        };
    }

    /// <summary>
    /// Adds the widget to the requested board, or to the user's default board, creating one if
    /// needed.
    /// </summary>
    public async Task<DashboardWidget> ImportWidgetToBoardAsync(string userId, ImportWidgetRequest req, CancellationToken ct)
    {
        if (req.Package is null)
            throw new InvalidOperationException("PolyWidget package payload is required");

        // A given BoardId must belong to the user. Without one, sorting IsDefault descending puts
        // the default board first, otherwise any of the user's boards is used.
        var board = req.BoardId.HasValue
            ? await _db.DashboardBoards.FirstOrDefaultAsync(b => b.Id == req.BoardId.Value && b.OwnerUserId == userId, ct)
            : await _db.DashboardBoards.Where(b => b.OwnerUserId == userId).OrderByDescending(b => b.IsDefault).FirstOrDefaultAsync(ct);

        // This also runs when a requested BoardId does not match. The new board is saved first so
        // its Id exists for the widget.
        if (board is null)
        {
            board = new DashboardBoard { Name = "My Dashboard", OwnerUserId = userId, IsDefault = true };
            _db.DashboardBoards.Add(board);
            await _db.SaveChangesAsync(ct);
        }

        // The request title wins over the package title, and "Custom Widget" is used when both are
        // blank.
        var finalTitle = !string.IsNullOrWhiteSpace(req.Title) ? req.Title : req.Package.Title;
        if (string.IsNullOrWhiteSpace(finalTitle))
            finalTitle = "Custom Widget";

        // Imported widgets are always custom "js" widgets owned by the importer. A W or H of 0 or
        // less becomes 4 or 3, and ConfigJson falls back to SourceCode.
        var widget = new DashboardWidget
        {
            BoardId = board.Id,
            Type = WidgetType.Custom,
            Kind = "js",
            Title = finalTitle,
            Subtitle = req.Package.Subtitle,
            Tone = string.IsNullOrWhiteSpace(req.Package.Tone) ? "indigo" : req.Package.Tone,
            Icon = string.IsNullOrWhiteSpace(req.Package.Icon) ? "fa-solid fa-cube" : req.Package.Icon,
            W = req.Package.W > 0 ? req.Package.W : 4,
            H = req.Package.H > 0 ? req.Package.H : 3,
            ConfigJson = req.Package.ConfigJson ?? req.Package.SourceCode,
            RefreshSeconds = req.Package.RefreshSeconds,
            Borderless = req.Package.Borderless,
            OwnerUserId = userId,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };

        _db.DashboardWidgets.Add(widget);
        await _db.SaveChangesAsync(ct);
        // Returns the tracked entity with its saved Id.
        return widget;
    }

    // ── Helpers ─────────────────────────────────────────

    private static AssetKind DetectKind(string ext, string fileName)
    {
        // The caller passes a lowercased extension, so these comparisons need no case handling.
        if (ext == ".ics" || ext == ".ical") return AssetKind.Calendar;
        if (ext == ".polywidget") return AssetKind.Widget;
        if (ext == ".bak" || ext == ".dump") return AssetKind.Backup;
        if (ext == ".sql") return AssetKind.SqlScript;
        // A .json file counts as a widget only if its name contains "widget", as in
        // "sales-widget.json".
        if (ext == ".json" && fileName.Contains("widget", StringComparison.OrdinalIgnoreCase)) return AssetKind.Widget;
        return AssetKind.Generic;
    }

    /// <summary>
    /// Any exception gives "{}", as do kinds without a branch, so the result is never null.
    /// </summary>
    private static async Task<string?> ExtractMetadataAsync(AssetKind kind, string filePath, CancellationToken ct)
    {
        try
        {
            if (kind == AssetKind.Calendar)
            {
                var content = await File.ReadAllTextAsync(filePath, ct);
                // Counts every BEGIN:VEVENT occurrence in the text, ignoring case.
                var matches = Regex.Matches(content, @"BEGIN:VEVENT", RegexOptions.IgnoreCase);
                // The first X-WR-CALNAME value is taken; "." stops before "\n", and Trim removes a
                // trailing "\r".
                var calNameMatch = Regex.Match(content, @"X-WR-CALNAME:(.*)", RegexOptions.IgnoreCase);
                var calName = calNameMatch.Success ? calNameMatch.Groups[1].Value.Trim() : null;
                return JsonSerializer.Serialize(new { eventCount = matches.Count, calendarName = calName, type = "RFC 5545 iCalendar" });
            }
            if (kind == AssetKind.Widget)
            {
                // Widget metadata is the raw file text; UploadAssetAsync reads its "title" from
                // here.
                return await File.ReadAllTextAsync(filePath, ct);
            }
            if (kind == AssetKind.SqlScript)
            {
                var content = await File.ReadAllTextAsync(filePath, ct);
                // A trailing newline adds an empty segment: "a;\nb;\n" counts 3 lines.
                int lines = content.Split('\n').Length;
                // Counts lines that end in ";" plus optional whitespace. Non-blank text with no
                // such line counts as 1 statement.
                int statements = Regex.Matches(content, @";\s*$", RegexOptions.Multiline).Count;
                if (statements == 0 && content.Trim().Length > 0) statements = 1;
                return JsonSerializer.Serialize(new { lineCount = lines, statementCount = statements });
            }
            if (kind == AssetKind.Backup)
            {
                var info = new FileInfo(filePath);
                // Size in megabytes with two decimals: 5,242,880 bytes gives "5.00 MB".
                return JsonSerializer.Serialize(new { sizeReadable = $"{info.Length / 1024.0 / 1024.0:F2} MB", type = "Database Dump Archive" });
            }
        }
        catch { }
        return "{}";
    }

    /// <summary>
    /// Default subfolder per kind, with "general" for everything else.
    /// </summary>
    private static string GetDefaultSubFolder(AssetKind kind) => kind switch
    {
        AssetKind.Calendar => "calendars",
        AssetKind.Widget => "widgets",
        AssetKind.Backup => "backups",
        AssetKind.SqlScript => "scripts",
        _ => "general"
    };

    private static string SanitizeSubFolder(string path)
    {
        var invalid = Path.GetInvalidPathChars();
        // Removes invalid path characters, dots, colons and backslashes, then trims spaces and
        // slashes; inner forward slashes stay, so " ../Team/Q1/ " becomes "team/q1".
        var clean = new string(path.Where(c => !invalid.Contains(c) && c != '.' && c != ':' && c != '\\').ToArray()).Trim().Trim('/');
        // Lowercased so folder names stay the same whatever case the caller used; empty input
        // becomes "general".
        return string.IsNullOrWhiteSpace(clean) ? "general" : clean.ToLowerInvariant();
    }
}
