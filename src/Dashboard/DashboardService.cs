/*
 * Manages per-user dashboards through the EF Core context: boards, the widgets placed on them,
 * sharing of published widgets, JSON export and import, a widget catalog and server-side
 * rendering. Most methods filter rows by owner, sometimes widened by an admin flag. They change
 * tracked entities and call SaveChangesAsync once, so flags cleared by ClearOtherDefaultsAsync are
 * written together with the caller's own change. Widget configs pass through WidgetScriptStorage:
 * ProcessAndSaveScriptAsync on the way in and AttachScriptToConfig on the way out, both keyed by
 * an owner id and a widget id. Defaults for a kind come from the WidgetRegistry provider
 * registered for it.
 */
using System.Text.Json;
using DbTools.Auth;
using DbTools.Hub;
using Microsoft.EntityFrameworkCore;

namespace DbTools.Dashboard;

public class DashboardService
{
    /// <summary>
    /// The single context for every query and save. Entities changed by a helper stay tracked here
    /// until the calling method saves.
    /// </summary>
    private readonly AppDbContext _db;

    public DashboardService(AppDbContext db)
    {
        _db = db;
    }

    // ===== Boards =====

    public async Task<List<DashboardBoardListItem>> ListBoardsAsync(string userId, CancellationToken ct)
    {
        // The widget count is projected inside the query, so widget rows are never loaded. Boards
        // with equal Order fall back to alphabetical by Name.
        var rows = await _db.DashboardBoards
            .AsNoTracking()
            .Where(b => b.OwnerUserId == userId)
            .OrderBy(b => b.Order)
            .ThenBy(b => b.Name)
            .Select(b => new
            {
                b.Id,
                b.Name,
                b.Order,
                b.IsDefault,
                b.CreatedAt,
                b.UpdatedAt,
                WidgetCount = b.Widgets.Count,
            })
            .ToListAsync(ct);

        // Records are built only after materialization, from the anonymous projection.
        return rows.Select(b => new DashboardBoardListItem(
            b.Id, b.Name, b.Order, b.IsDefault, b.WidgetCount, b.CreatedAt, b.UpdatedAt)).ToList();
    }

    public async Task<DashboardBoardDetail?> GetBoardAsync(Guid id, string userId, CancellationToken ct)
    {
        // The filtered Include returns widgets sorted by Order. A board owned by someone else
        // gives null, exactly like a missing id.
        var b = await _db.DashboardBoards
            .AsNoTracking()
            .Include(x => x.Widgets.OrderBy(w => w.Order))
            .FirstOrDefaultAsync(x => x.Id == id && x.OwnerUserId == userId, ct);

        if (b is null) return null;

        // Distinct means several copies of one published widget cost a single lookup.
        var pubIds = b.Widgets
            .Where(w => w.PublishedWidgetId.HasValue)
            .Select(w => w.PublishedWidgetId!.Value)
            .Distinct()
            .ToList();

        // The query is skipped entirely when no widget links to a published source.
        var pubs = pubIds.Count == 0
            ? new Dictionary<Guid, DashboardWidget>()
            : await _db.DashboardWidgets
                .AsNoTracking()
                .Where(p => pubIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, ct);

        var dtos = b.Widgets.Select(w =>
        {
            DateTime? pubUpdatedAt = null;
            // If the linked source widget no longer exists, pubUpdatedAt stays null for that
            // widget.
            if (w.PublishedWidgetId.HasValue && pubs.TryGetValue(w.PublishedWidgetId.Value, out var pub))
                pubUpdatedAt = pub.UpdatedAt;
            // No override is passed, so HasOverride and IsOverrideOwner are always false in this
            // result.
            return MapDto(w, null, userId, pubUpdatedAt);
        }).ToList();

        return new DashboardBoardDetail(
            b.Id, b.Name, b.Order, b.IsDefault, b.CreatedAt, b.UpdatedAt, dtos);
    }

    public async Task<DashboardBoard> CreateBoardAsync(string userId, CreateBoardRequest req, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(req.Name)) throw new InvalidOperationException("Name is required.");
        // The new board goes after the user's highest Order. For existing orders 1, 2 and 5 it
        // gets 6; for a user with no boards the null max becomes 0, so it gets 1.
        var maxOrder = await _db.DashboardBoards
            .Where(b => b.OwnerUserId == userId)
            .MaxAsync(b => (int?)b.Order, ct) ?? 0;

        var hasAny = await _db.DashboardBoards.AnyAsync(b => b.OwnerUserId == userId, ct);

        // An explicit IsDefault from the request wins. Otherwise the board is default only when it
        // is the user's first.
        var board = new DashboardBoard
        {
            Name = req.Name.Trim(),
            Order = maxOrder + 1,
            IsDefault = req.IsDefault ?? !hasAny,
            OwnerUserId = userId,
        };

        // This only marks the other boards as not default. The SaveChangesAsync below writes those
        // flags in the same save as the new board.
        if (board.IsDefault)
            await ClearOtherDefaultsAsync(userId, board.Id, ct);

        _db.DashboardBoards.Add(board);
        await _db.SaveChangesAsync(ct);
        return board;
    }

    public async Task<DashboardBoard?> UpdateBoardAsync(Guid id, string userId, UpdateBoardRequest req, CancellationToken ct)
    {
        var b = await _db.DashboardBoards.FirstOrDefaultAsync(x => x.Id == id && x.OwnerUserId == userId, ct);
        if (b is null) return null;
        // A null Name leaves the name untouched; a given one is trimmed.
        if (req.Name is not null) b.Name = req.Name.Trim();
        // IsDefault has three states. True sets this board and clears every other board of the
        // user. False clears only this board and picks no replacement. Null changes nothing.
        if (req.IsDefault == true)
        {
            b.IsDefault = true;
            await ClearOtherDefaultsAsync(userId, b.Id, ct);
        }
        else if (req.IsDefault == false)
        {
            b.IsDefault = false;
        }
        // UpdatedAt moves even when the request changed no field.
        b.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);
        return b;
    }

    public async Task<bool> DeleteBoardAsync(Guid id, string userId, CancellationToken ct)
    {
        var b = await _db.DashboardBoards.FirstOrDefaultAsync(x => x.Id == id && x.OwnerUserId == userId, ct);
        // False covers both a missing board and one owned by another user.
        if (b is null) return false;
        _db.DashboardBoards.Remove(b);
        await _db.SaveChangesAsync(ct);
        return true;
    }

    public async Task ReorderBoardsAsync(string userId, List<Guid> order, CancellationToken ct)
    {
        var boards = await _db.DashboardBoards.Where(b => b.OwnerUserId == userId).ToListAsync(ct);
        // Positions in the list become 1-based Order values. For [B, A], B gets 1 and A gets 2.
        // Ids not among the user's boards are skipped, and boards left out of the list keep their
        // old Order.
        for (var i = 0; i < order.Count; i++)
        {
            var b = boards.FirstOrDefault(x => x.Id == order[i]);
            if (b != null) b.Order = i + 1;
        }
        await _db.SaveChangesAsync(ct);
    }

    // ===== Widgets =====

    public async Task<DashboardWidget?> CreateWidgetAsync(Guid boardId, string userId, bool isAdmin, CreateWidgetRequest req, CancellationToken ct)
    {
        // The board must belong to the caller; otherwise null is returned and nothing is written.
        var board = await _db.DashboardBoards.FirstOrDefaultAsync(x => x.Id == boardId && x.OwnerUserId == userId, ct);
        if (board is null) return null;

        var provider = WidgetRegistry.Get(req.Kind);
        var type = WidgetType.User;
        if (provider != null)
        {
            // Registered kinds in this list become Builtin; every other kind, registered or not,
            // is User.
            type = provider.Kind switch
            {
                "datetime" or "calendar" or "ssl-cert" or "weather" or "ics-calendar" or "uptime" or "reddit" or "timer" or "news" => WidgetType.Builtin,
                _ => WidgetType.User
            };
        }

        DashboardWidget? existing = null;
        string? pTitle = req.Title;
        string? pConfig = req.ConfigJson;

        // The id may name a widget that is published or owned by the caller. When no such widget
        // exists, the id is tried as one of the caller's UserAssets instead, which is how asset
        // entries from GetCatalog are resolved.
        if (req.PublishedWidgetId.HasValue)
        {
            existing = await _db.DashboardWidgets
                .AsNoTracking()
                .FirstOrDefaultAsync(x =>
                    x.Id == req.PublishedWidgetId.Value &&
                    (x.IsPublished || x.OwnerUserId == userId), ct);

            if (existing is null)
            {
                var asset = await _db.UserAssets
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == req.PublishedWidgetId.Value && x.UserId == userId, ct);

                if (asset != null)
                {
                    // An asset supplies the title only when the request gave a blank one, and the
                    // config only when the request gave none.
                    pTitle = string.IsNullOrWhiteSpace(pTitle) ? asset.DisplayName : pTitle;
                    pConfig ??= asset.MetadataJson;
                }
            }
        }

        // A null max means an empty board, so the first widget gets Order 1.
        var maxOrder = await _db.DashboardWidgets
            .Where(w => w.BoardId == boardId)
            .MaxAsync(w => (int?)w.Order, ct) ?? 0;

        // Precedence differs by field. A source widget's Type, Kind, Title, Subtitle, Tone and
        // Icon override the request. For size, refresh and Borderless the request wins over the
        // source, then the provider, then a constant. Col and Row come only from the request,
        // defaulting to 0. Example: with no W in the request, no source and a provider DefaultW of
        // 6, W is 6; with no provider either, it is 4. PublishedWidgetId stays null when the id
        // resolved to an asset.
        var w = new DashboardWidget
        {
            BoardId = boardId,
            Type = existing?.Type ?? type,
            Kind = existing?.Kind ?? req.Kind,
            Title = existing?.Title ?? (string.IsNullOrWhiteSpace(pTitle) ? provider?.Title ?? req.Kind : pTitle.Trim()),
            Subtitle = existing?.Subtitle ?? req.Subtitle,
            Tone = existing?.Tone ?? (string.IsNullOrWhiteSpace(req.Tone) ? provider?.Tone ?? "indigo" : req.Tone!),
            Icon = existing?.Icon ?? (string.IsNullOrWhiteSpace(req.Icon) ? provider?.Icon ?? "fa-solid fa-gauge" : req.Icon!),
            Col = req.Col ?? 0,
            Row = req.Row ?? 0,
            W = req.W ?? existing?.W ?? provider?.DefaultW ?? 4,
            H = req.H ?? existing?.H ?? provider?.DefaultH ?? 3,
            ConfigJson = (existing is null ? null : WidgetScriptStorage.AttachScriptToConfig(existing.OwnerUserId, existing.Id, existing.ConfigJson)) ?? pConfig,
            RefreshSeconds = req.RefreshSeconds ?? existing?.RefreshSeconds ?? provider?.DefaultRefreshSeconds ?? 0,
            Borderless = req.Borderless ?? existing?.Borderless ?? true,
            OwnerUserId = userId,
            PublishedWidgetId = existing?.Id,
            Order = maxOrder + 1,
        };

        // The script is processed under the caller and the new widget's own id before the row is
        // added, so the stored config is the returned value.
        w.ConfigJson = await WidgetScriptStorage.ProcessAndSaveScriptAsync(userId, w.Id, w.ConfigJson, ct);

        _db.DashboardWidgets.Add(w);
        await _db.SaveChangesAsync(ct);
        return w;
    }

    public async Task<bool> ResetToPublishedAsync(Guid boardId, Guid widgetId, string userId, CancellationToken ct)
    {
        // Only the caller's own widget on this board can be reset.
        var dashboardItem = await _db.DashboardWidgets
            .FirstOrDefaultAsync(x => x.Id == widgetId && x.BoardId == boardId && x.OwnerUserId == userId, ct);
        // False when the widget is not linked to a published source or the source is gone.
        if (dashboardItem is null || dashboardItem.PublishedWidgetId == null) return false;

        var pub = await _db.DashboardWidgets
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == dashboardItem.PublishedWidgetId.Value, ct);
        if (pub is null) return false;

        // Display fields, config and refresh interval are copied from the source. Position, size,
        // Borderless and Order stay as the user set them.
        dashboardItem.Title = pub.Title;
        dashboardItem.Subtitle = pub.Subtitle;
        dashboardItem.Tone = pub.Tone;
        dashboardItem.Icon = pub.Icon;
        // The source config is read under the source's owner and id, then processed and saved
        // under this widget's owner and id.
        dashboardItem.ConfigJson = await WidgetScriptStorage.ProcessAndSaveScriptAsync(dashboardItem.OwnerUserId, dashboardItem.Id,
            WidgetScriptStorage.AttachScriptToConfig(pub.OwnerUserId, pub.Id, pub.ConfigJson), ct);
        dashboardItem.RefreshSeconds = pub.RefreshSeconds;
        dashboardItem.UpdatedAt = DateTime.UtcNow;

        await _db.SaveChangesAsync(ct);
        return true;
    }

    public async Task<DashboardWidget?> UpdateWidgetAsync(
        Guid boardId, Guid widgetId, string userId, bool isAdmin, UpdateWidgetRequest req, CancellationToken ct)
    {
        var w = await _db.DashboardWidgets
            .Include(x => x.Board)
            .FirstOrDefaultAsync(x => x.Id == widgetId && x.BoardId == boardId, ct);
        if (w is null) return null;
        // Access goes to an admin, the board owner or the widget owner. Denial returns null, just
        // like a missing widget.
        if (!isAdmin && w.Board.OwnerUserId != userId && w.OwnerUserId != userId) return null;

        // Each field changes only when the request sends it. Title is trimmed; the other strings
        // are stored as sent, so an empty string clears them.
        if (req.Title is not null) w.Title = req.Title.Trim();
        if (req.Subtitle is not null) w.Subtitle = req.Subtitle;
        if (req.Tone is not null) w.Tone = req.Tone;
        if (req.Icon is not null) w.Icon = req.Icon;
        if (req.Col.HasValue) w.Col = req.Col.Value;
        if (req.Row.HasValue) w.Row = req.Row.Value;
        if (req.W.HasValue) w.W = req.W.Value;
        if (req.H.HasValue) w.H = req.H.Value;
        if (req.ConfigJson is not null)
        {
            // The script is saved under the widget's owner, not the caller, so an admin edit stays
            // keyed to the owner.
            w.ConfigJson = await WidgetScriptStorage.ProcessAndSaveScriptAsync(w.OwnerUserId, widgetId, req.ConfigJson, ct);
        }
        if (req.RefreshSeconds.HasValue) w.RefreshSeconds = req.RefreshSeconds.Value;
        if (req.Borderless.HasValue) w.Borderless = req.Borderless.Value;

        w.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);
        return w;
    }

    public async Task<bool> UpdateWidgetLayoutAsync(
        Guid boardId, Guid widgetId, string userId, bool isAdmin, UpdateWidgetLayoutRequest req, CancellationToken ct)
    {
        var w = await _db.DashboardWidgets
            .Include(x => x.Board)
            .FirstOrDefaultAsync(x => x.Id == widgetId && x.BoardId == boardId, ct);
        if (w is null) return false;
        // Only an admin or the board owner may move a widget. Owning the widget alone is not
        // enough here.
        if (!isAdmin && w.Board.OwnerUserId != userId) return false;

        // All four values are overwritten with no clamping or overlap check.
        w.Col = req.Col;
        w.Row = req.Row;
        w.W = req.W;
        w.H = req.H;
        w.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);
        return true;
    }

    public async Task<bool> DeleteWidgetAsync(Guid boardId, Guid widgetId, string userId, bool isAdmin, CancellationToken ct)
    {
        var w = await _db.DashboardWidgets
            .Include(x => x.Board)
            .FirstOrDefaultAsync(x => x.Id == widgetId && x.BoardId == boardId, ct);
        if (w is null) return false;
        // Same access rule as UpdateWidgetAsync.
        if (!isAdmin && w.Board.OwnerUserId != userId && w.OwnerUserId != userId) return false;
        _db.DashboardWidgets.Remove(w);
        await _db.SaveChangesAsync(ct);
        // The script is removed only after the row delete has been saved, so a failing save leaves
        // the script in place.
        WidgetScriptStorage.DeleteScript(w.OwnerUserId, widgetId);
        return true;
    }

    public async Task<bool> PublishWidgetAsync(Guid widgetId, string adminId, PublishWidgetRequest req, CancellationToken ct)
    {
        // This method checks no ownership; it loads any widget by id.
        var w = await _db.DashboardWidgets.FirstOrDefaultAsync(x => x.Id == widgetId, ct);
        if (w is null) return false;

        w.IsPublished = req.IsPublished;
        // Unpublishing clears the recorded admin id.
        w.PublishedByAdminId = req.IsPublished ? adminId : null;
        w.UpdatedAt = DateTime.UtcNow;

        await _db.SaveChangesAsync(ct);
        return true;
    }

    public async Task<Guid?> DuplicateWidgetAsync(Guid boardId, Guid widgetId, string userId, bool isAdmin, CancellationToken ct)
    {
        var w = await _db.DashboardWidgets
            .Include(x => x.Board)
            .FirstOrDefaultAsync(x => x.Id == widgetId && x.BoardId == boardId, ct);
        if (w is null) return null;
        // The source needs the same access as an edit, but the copy is owned by the caller, not
        // the source's owner.
        if (!isAdmin && w.Board.OwnerUserId != userId && w.OwnerUserId != userId) return null;

        // The copy is appended after the board's highest Order.
        var maxOrder = await _db.DashboardWidgets.Where(x => x.BoardId == boardId).MaxAsync(x => (int?)x.Order, ct) ?? 0;

        // The copy sits one row below the source with " (copy)" appended to its title. It starts
        // unpublished and does not carry the source's PublishedWidgetId.
        var copy = new DashboardWidget
        {
            BoardId = boardId,
            Type = w.Type,
            Kind = w.Kind,
            Title = w.Title + " (copy)",
            Subtitle = w.Subtitle,
            Tone = w.Tone,
            Icon = w.Icon,
            Col = w.Col,
            Row = w.Row + 1,
            W = w.W,
            H = w.H,
            ConfigJson = WidgetScriptStorage.AttachScriptToConfig(w.OwnerUserId, w.Id, w.ConfigJson),
            RefreshSeconds = w.RefreshSeconds,
            Borderless = w.Borderless,
            OwnerUserId = userId,
            IsPublished = false,
            PublishedByAdminId = null,
            Order = maxOrder + 1,
        };
        // The config read from the source is then processed under the caller and the copy's id.
        copy.ConfigJson = await WidgetScriptStorage.ProcessAndSaveScriptAsync(userId, copy.Id, copy.ConfigJson, ct);
        _db.DashboardWidgets.Add(copy);
        await _db.SaveChangesAsync(ct);
        return copy.Id;
    }

    // ===== Export / Import =====

    public async Task<ExportBoardResponse?> ExportBoardAsync(Guid boardId, string userId, CancellationToken ct)
    {
        // Only the owner can export, and widgets come out in Order. Each config is passed through
        // AttachScriptToConfig under its widget's owner and id.
        var b = await _db.DashboardBoards
            .AsNoTracking()
            .Include(x => x.Widgets.OrderBy(w => w.Order))
            .FirstOrDefaultAsync(x => x.Id == boardId && x.OwnerUserId == userId, ct);
        if (b is null) return null;

        // SchemaVersion is a fixed string here; ImportBoardAsync does not read it.
        return new ExportBoardResponse(
            SchemaVersion: "1",
            Name: b.Name,
            IsDefault: b.IsDefault,
            Widgets: b.Widgets.Select(w => new ExportWidgetDto(
                (int)w.Type, w.Kind, w.Title, w.Subtitle, w.Tone, w.Icon,
                w.Col, w.Row, w.W, w.H, WidgetScriptStorage.AttachScriptToConfig(w.OwnerUserId, w.Id, w.ConfigJson), w.RefreshSeconds, w.Borderless, w.Order)).ToList());
    }

    public async Task<ImportBoardResponse> ImportBoardAsync(string userId, ImportBoardRequest req, CancellationToken ct)
    {
        // Board naming, ordering and default rules match CreateBoardAsync.
        if (string.IsNullOrWhiteSpace(req.Name)) throw new InvalidOperationException("Name is required.");

        var maxOrder = await _db.DashboardBoards.Where(b => b.OwnerUserId == userId).MaxAsync(b => (int?)b.Order, ct) ?? 0;
        var hasAny = await _db.DashboardBoards.AnyAsync(b => b.OwnerUserId == userId, ct);

        var board = new DashboardBoard
        {
            Name = req.Name.Trim(),
            Order = maxOrder + 1,
            IsDefault = req.IsDefault ?? !hasAny,
            OwnerUserId = userId,
        };

        if (board.IsDefault)
            await ClearOtherDefaultsAsync(userId, board.Id, ct);

        // Widgets are attached through the board's collection, so the single save below inserts
        // the board and all its widgets together.
        _db.DashboardBoards.Add(board);

        // Imported widgets are numbered 0, 1, 2… in list order; the exported Order values are
        // ignored.
        var order = 0;
        // A null widget list imports an empty board.
        foreach (var wdto in req.Widgets ?? new List<ExportWidgetDto>())
        {
            var provider = WidgetRegistry.Get(wdto.Kind);
            // The exported numeric type is used only for kinds with no registered provider.
            // Otherwise the kind list below decides.
            var type = (WidgetType)wdto.Type;
            if (provider != null)
            {
                type = provider.Kind switch
                {
                    "datetime" or "calendar" or "ssl-cert" or "weather" or "ics-calendar" or "uptime" or "reddit" or "timer" or "news" => WidgetType.Builtin,
                    _ => WidgetType.User
                };
            }
            // W and H are raised to at least 1, so an exported W of 0 or -3 becomes 1. Blank
            // title, tone or icon fall back to the provider, then to the kind or a constant.
            // ConfigJson is stored exactly as in the DTO.
            board.Widgets.Add(new DashboardWidget
            {
                BoardId = board.Id,
                Type = type,
                Kind = wdto.Kind,
                Title = string.IsNullOrWhiteSpace(wdto.Title) ? provider?.Title ?? wdto.Kind : wdto.Title,
                Subtitle = wdto.Subtitle,
                Tone = string.IsNullOrWhiteSpace(wdto.Tone) ? provider?.Tone ?? "indigo" : wdto.Tone,
                Icon = string.IsNullOrWhiteSpace(wdto.Icon) ? provider?.Icon ?? "fa-solid fa-gauge" : wdto.Icon,
                Col = wdto.Col,
                Row = wdto.Row,
                W = Math.Max(1, wdto.W),
                H = Math.Max(1, wdto.H),
                ConfigJson = wdto.ConfigJson,
                RefreshSeconds = wdto.RefreshSeconds,
                Borderless = wdto.Borderless,
                OwnerUserId = userId,
                IsPublished = false,
                Order = order++,
            });
        }

        await _db.SaveChangesAsync(ct);
        // The count is the number of widgets actually added from the request.
        return new ImportBoardResponse(board.Id, board.Widgets.Count);
    }

    // ===== Catalog / Render =====

    public List<WidgetCatalogResponse> GetCatalog(string? userId, bool isAdmin)
    {
        // The catalog is built in four passes: registered providers, fixed custom kinds, stored
        // widgets, then the caller's widget assets. Entries appear in that order.
        var table = new List<WidgetCatalogResponse>();

        foreach (var p in WidgetRegistry.All)
        {
            // This list also marks india-stock as Builtin, which the kind lists in
            // CreateWidgetAsync and ImportBoardAsync do not.
            var builtin = p.Kind switch
            {
                "datetime" or "calendar" or "ssl-cert" or "weather" or "ics-calendar" or "uptime" or "reddit" or "timer" or "news" or "india-stock" => true,
                _ => false
            };
            table.Add(new WidgetCatalogResponse(
                Kind: p.Kind,
                Type: builtin ? (int)WidgetType.Builtin : (int)WidgetType.User,
                Title: p.Title,
                Description: p.Description,
                Tone: p.Tone,
                Icon: p.Icon,
                DefaultW: p.DefaultW,
                DefaultH: p.DefaultH,
                DefaultRefreshSeconds: p.DefaultRefreshSeconds,
                ConfigSchema: p.ConfigSchema,
                IsPublished: false,
                PublishedWidgetId: null,
                IsOwnedByCaller: false));
        }

        // Tuple fields map in order to kind, type, title, description, tone, icon, default width,
        // default height, refresh seconds and config schema.
        var customBuiltIns = new[] {
            ("sql", WidgetType.Custom, "SQL Query & Chart", "Run SQL against a connector and chart the result.", "indigo", "fa-solid fa-database", 6, 3, 0, "{\"connectorId\":\"guid\",\"sql\":\"SELECT ...\",\"chartType\":\"bar|line|pie|doughnut|stat\"}"),
            ("html-embed", WidgetType.Custom, "HTML / Markdown Embed", "Embed custom HTML or Markdown in a sandboxed iframe.", "violet", "fa-solid fa-code", 6, 3, 0, "{\"mode\":\"html|markdown\",\"content\":\"...\"}"),
            ("url-embed", WidgetType.Custom, "Web URL Embed", "Embed an external page in a sandboxed iframe.", "sky", "fa-solid fa-window-restore", 6, 3, 0, "{\"url\":\"https://...\"}"),
            ("js", WidgetType.Custom, "Custom PolyWidget (JS)", "Author your own JS rendered in a sandboxed iframe via postMessage.", "fuchsia", "fa-solid fa-code-branch", 6, 3, 0, "{\"source\":\"// js here\"}")
        };

        foreach (var cb in customBuiltIns)
        {
            // A fixed entry is added only when no registered provider already supplies that kind.
            if (!table.Any(x => x.Kind == cb.Item1))
            {
                table.Add(new WidgetCatalogResponse(
                    Kind: cb.Item1,
                    Type: (int)cb.Item2,
                    Title: cb.Item3,
                    Description: cb.Item4,
                    Tone: cb.Item5,
                    Icon: cb.Item6,
                    DefaultW: cb.Item7,
                    DefaultH: cb.Item8,
                    DefaultRefreshSeconds: cb.Item9,
                    ConfigSchema: cb.Item10,
                    IsPublished: false,
                    PublishedWidgetId: null,
                    IsOwnedByCaller: false));
            }
        }

        // Published widgets from any owner are listed, plus the caller's own widgets of User or
        // Custom type or of the listed kinds. This query and the asset query run synchronously.
        var custom = _db.DashboardWidgets.AsNoTracking()
            .Where(w => w.IsPublished ||
                        (w.OwnerUserId == userId && (w.Type == WidgetType.User || w.Type == WidgetType.Custom || w.Kind == "js" || w.Kind == "html-embed" || w.Kind == "sql" || w.Kind == "ics-calendar")))
            .ToList();

        foreach (var w in custom)
        {
            // IsOwnedByCaller needs a non-empty user id, so anonymous callers never get edit rights.
            var isMine = !string.IsNullOrEmpty(userId) && w.OwnerUserId == userId;
            // For stored widgets, the catalog's default size, refresh interval and schema are that
            // widget's own values and config.
            table.Add(new WidgetCatalogResponse(
                Kind: w.Kind,
                Type: (int)w.Type,
                Title: w.Title,
                Description: isMine ? "Your custom widget" : "Published widget",
                Tone: w.Tone,
                Icon: w.Icon,
                DefaultW: w.W,
                DefaultH: w.H,
                DefaultRefreshSeconds: w.RefreshSeconds,
                ConfigSchema: w.ConfigJson,
                IsPublished: w.IsPublished,
                PublishedWidgetId: w.Id,
                IsOwnedByCaller: isMine));
        }

        // Only the caller's assets of kind Widget are offered.
        var assets = _db.UserAssets.AsNoTracking()
            .Where(a => a.UserId == userId && a.Kind == AssetKind.Widget)
            .ToList();

        foreach (var asset in assets)
        {
            // PublishedWidgetId holds the asset id here. CreateWidgetAsync resolves it through its
            // asset fallback rather than as a widget id.
            table.Add(new WidgetCatalogResponse(
                Kind: "js",
                Type: (int)WidgetType.Custom,
                Title: asset.DisplayName,
                Description: "Hub PolyWidget asset",
                Tone: "violet",
                Icon: "fa-solid fa-box-archive",
                DefaultW: 4, DefaultH: 3, DefaultRefreshSeconds: 0,
                ConfigSchema: asset.MetadataJson,
                IsPublished: false,
                PublishedWidgetId: asset.Id,
                IsOwnedByCaller: true));
        }

        return table;
    }

    public async Task<WidgetRenderResponse?> RenderAsync(Guid widgetId, string? userId, bool isAdmin, CancellationToken ct, bool forceRefresh = false)
    {
        // The board is included so its owner can be checked.
        var widget = await _db.DashboardWidgets
            .AsNoTracking()
            .Include(w => w.Board)
            .FirstOrDefaultAsync(x => x.Id == widgetId, ct);

        if (widget is null) return null;
        // Rendering is allowed for an admin, the board owner or any published widget. Owning the
        // widget on someone else's board is not enough.
        if (!isAdmin && widget.Board.OwnerUserId != userId && !widget.IsPublished)
            return null;

        var provider = WidgetRegistry.Get(widget.Kind);
        Dictionary<string, object?> payload;

        // A registered provider builds the payload from the stored config. An unregistered kind
        // gets the raw config back under the "config" key.
        if (provider != null)
        {
            payload = await provider.RenderAsync(_db, userId, isAdmin, widget.ConfigJson, ct, forceRefresh);
        }
        else
        {
            payload = new Dictionary<string, object?>
            {
                ["config"] = widget.ConfigJson
            };
        }

        // The timestamp is the render time, not the widget's UpdatedAt.
        return new WidgetRenderResponse(widget.Kind, payload, DateTime.UtcNow);
    }

    public async Task EnsureDefaultBoardAsync(string userId, CancellationToken ct)
    {
        // Seeds run only for a user with no boards at all, so calling this repeatedly is harmless.
        if (await _db.DashboardBoards.AnyAsync(b => b.OwnerUserId == userId, ct)) return;

        var board = new DashboardBoard
        {
            Name = "My Dashboard",
            Order = 1,
            IsDefault = true,
            OwnerUserId = userId,
        };
        _db.DashboardBoards.Add(board);

        // Each seed row gives kind, title, tone, icon, column, row, width and height.
        var seeds = new (string kind, string title, string tone, string icon, int col, int row, int w, int h)[]
        {
            ("datetime", "Local Time", "sky",    "fa-solid fa-clock",  0, 0, 5, 4),
        };

        var order = 0;
        foreach (var (kind, title, tone, icon, col, row, w, h) in seeds)
        {
            var p = WidgetRegistry.Get(kind);
            // Seeds use their own kind list for Builtin. The refresh interval comes from the
            // provider, or 0 when the kind is unregistered.
            board.Widgets.Add(new DashboardWidget
            {
                Type = kind is "datetime" or "weather" or "ics-calendar" ? WidgetType.Builtin : WidgetType.User,
                Kind = kind,
                Title = title,
                Tone = tone,
                Icon = icon,
                Col = col, Row = row, W = w, H = h,
                RefreshSeconds = p?.DefaultRefreshSeconds ?? 0,
                OwnerUserId = userId,
                Order = order++,
            });
        }

        await _db.SaveChangesAsync(ct);
    }

    // ===== helpers =====

    private async Task ClearOtherDefaultsAsync(string userId, Guid keepId, CancellationToken ct)
    {
        // The board being kept is excluded. When it is new and unsaved, this simply loads every
        // current default board.
        var other = await _db.DashboardBoards
            .Where(b => b.OwnerUserId == userId && b.Id != keepId && b.IsDefault)
            .ToListAsync(ct);
        // The changes stay pending; each caller saves them with its own change.
        foreach (var b in other) b.IsDefault = false;
        // caller saves
    }

    /// <summary>
    /// Projects a widget to its DTO. The config is passed through AttachScriptToConfig under the
    /// widget's owner and id. The override flags depend only on the optional override and the
    /// current user id.
    /// </summary>
    private static DashboardWidgetDto MapDto(DashboardWidget w, WidgetOverride? o = null, string? currentUserId = null, DateTime? publishedUpdatedAt = null)
        => new(
            w.Id, w.BoardId, (int)w.Type, w.Kind, w.Title, w.Subtitle, w.Tone, w.Icon,
            w.Col, w.Row, w.W, w.H,
            WidgetScriptStorage.AttachScriptToConfig(w.OwnerUserId, w.Id, w.ConfigJson),
            w.RefreshSeconds, w.IsPublished, w.Borderless, w.Order,
            w.CreatedAt, w.UpdatedAt,
            HasOverride: o != null,
            IsOverrideOwner: o != null && o.UserId == currentUserId,
            w.PublishedWidgetId,
            PublishedUpdatedAt: publishedUpdatedAt);

    public async Task CleanupPlaceholderColorsAsync(CancellationToken ct)
    {
        // Scans every widget with a non-empty config, not only one user's.
        var widgets = await _db.DashboardWidgets.Where(w => w.ConfigJson != null && w.ConfigJson != "").ToListAsync(ct);
        bool changed = false;
        foreach (var w in widgets)
        {
            // Whitespace-only configs pass the query filter, so they are skipped here.
            if (string.IsNullOrWhiteSpace(w.ConfigJson)) continue;
            try
            {
                using var doc = JsonDocument.Parse(w.ConfigJson);
                var root = doc.RootElement;
                var updates = new Dictionary<string, object?>();

                // A string bgColor of "#ffffff", "#fff" or "white" is blanked. The bgTextTheme
                // branch runs only when bgColor is missing or not a string; then both keys are
                // blanked.
                if (root.TryGetProperty("bgColor", out var bgCol) && bgCol.ValueKind == JsonValueKind.String)
                {
                    var val = bgCol.GetString();
                    if (val == "#ffffff" || val == "#fff" || val == "white")
                    {
                        updates["bgColor"] = "";
                    }
                }
                else if (root.TryGetProperty("bgTextTheme", out _))
                {
                    updates["bgColor"] = "";
                    updates["bgTextTheme"] = "";
                }

                // Only this exact timeColor string is blanked; any other value is kept.
                if (root.TryGetProperty("timeColor", out var timeCol) && timeCol.ValueKind == JsonValueKind.String)
                {
                    var val = timeCol.GetString();
                    if (val == "#94a3b8")
                    {
                        updates["timeColor"] = "";
                    }
                }

                if (updates.Count > 0)
                {
                    // Rewriting through a dictionary keeps every other key and overwrites only the
                    // ones found. A config that fails to parse or deserialize is left unchanged,
                    // and the loop continues.
                    var dict = JsonSerializer.Deserialize<Dictionary<string, object?>>(w.ConfigJson) ?? new();
                    foreach (var kvp in updates) dict[kvp.Key] = kvp.Value;
                    w.ConfigJson = JsonSerializer.Serialize(dict);
                    changed = true;
                }
            }
            catch { }
        }
        // One save covers every rewritten widget, and it runs only if something changed.
        if (changed) await _db.SaveChangesAsync(ct);
    }

    public async Task EnsureAllWidgetsBorderlessAsync(CancellationToken ct = default)
    {
        // Every widget in every board with Borderless false is switched on, and nothing is saved
        // when none match.
        var widgetsToUpdate = await _db.DashboardWidgets
            .Where(w => !w.Borderless)
            .ToListAsync(ct);

        if (widgetsToUpdate.Count > 0)
        {
            foreach (var w in widgetsToUpdate)
            {
                w.Borderless = true;
            }
            await _db.SaveChangesAsync(ct);
        }
    }
}
