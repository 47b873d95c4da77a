/*
 * Stores and edits query-lab pages and the chart cards inside them through the EF Core context.
 * Every method that takes both userId and isAdmin applies one ownership rule: an administrator
 * reaches any page, anyone else only pages whose CreatedById matches userId. Reads, updates and
 * deletes give null or false alike for a missing row and for someone else's row, while
 * CreateCardAsync throws instead. Each card create, update and delete also stamps the parent
 * page's UpdatedAt in the same save.
 */
using DbTools.Auth;
using Microsoft.EntityFrameworkCore;

namespace DbTools.QueryLab;

public class QueryLabService
{
    /// <summary>
    /// Updates and deletes load rows without AsNoTracking, so the assignments they make are written
    /// by the following SaveChangesAsync.
    /// </summary>
    private readonly AppDbContext _db;
    public QueryLabService(AppDbContext db) { _db = db; }

    public async Task<List<QueryLabPageListItem>> ListPagesAsync(string userId, bool isAdmin, CancellationToken ct)
    {
        // The ownership filter and the card count both run in the database, so the list never
        // loads cards; the records are built in memory after ToListAsync.
        var list = await (from p in _db.QueryLabPages.AsNoTracking()
                          where isAdmin || p.CreatedById == userId
                          orderby p.Order, p.Name
                          select new
                          {
                              p.Id,
                              p.Name,
                              p.Description,
                              p.Order,
                              p.UpdatedAt,
                              p.CreatedAt,
                              CardCount = p.Cards.Count
                          }).ToListAsync(ct);

        return list.Select(p => new QueryLabPageListItem(
            p.Id, p.Name, p.Description, p.Order, p.CardCount, p.UpdatedAt, p.CreatedAt)).ToList();
    }

    public async Task<QueryLabPageDetail?> GetPageAsync(Guid id, string userId, bool isAdmin, CancellationToken ct)
    {
        // The filtered Include returns cards already sorted by Order. The owner check runs after
        // the load, so a missing page and another user's page both return null.
        var page = await _db.QueryLabPages.AsNoTracking()
            .Include(p => p.Cards.OrderBy(c => c.Order))
            .FirstOrDefaultAsync(p => p.Id == id, ct);
        if (page == null) return null;
        if (!isAdmin && page.CreatedById != userId) return null;

        // Distinct connector ids are resolved in one query instead of one lookup per card.
        var connectorIds = page.Cards.Where(c => c.ConnectorId.HasValue).Select(c => c.ConnectorId!.Value).Distinct().ToList();
        var connectors = await _db.Connectors.AsNoTracking()
            .Where(c => connectorIds.Contains(c.Id))
            .Select(c => new { c.Id, c.Label, c.DbKind })
            .ToDictionaryAsync(c => c.Id, ct);

        // A card with no connector, or one whose connector is absent from the lookup, gets null
        // for both label and kind. A null AggMode is shown as "raw", the same default that
        // creation uses.
        var cards = page.Cards.Select(c => new QueryLabCardDto(
            c.Id, c.PageId, c.Title, c.ConnectorId,
            c.ConnectorId.HasValue && connectors.TryGetValue(c.ConnectorId.Value, out var ci) ? ci.Label : null,
            c.ConnectorId.HasValue && connectors.TryGetValue(c.ConnectorId.Value, out var ci2) ? ci2.DbKind.ToString() : null,
            c.Sql, c.ChartType, c.ShowLabels, c.ShowTitle, c.ChartColor,
            c.AggMode ?? "raw", c.LabelColumn,            c.CacheSeconds, c.Order, c.CreatedAt, c.UpdatedAt)).ToList();

        return new QueryLabPageDetail(page.Id, page.Name, page.Description, page.Order, page.CreatedAt, page.UpdatedAt, cards);
    }

    public async Task<QueryLabPage> CreatePageAsync(string userId, CreateQueryLabPageRequest req, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(req.Name)) throw new InvalidOperationException("Name is required.");
        // The cast to int? makes MaxAsync return null rather than throw when the user has no
        // pages, so the first page gets Order 1; with existing orders 1, 2 and 5 the new page gets
        // 6.
        var order = await _db.QueryLabPages.Where(p => p.CreatedById == userId).MaxAsync(p => (int?)p.Order, ct) ?? 0;
        var page = new QueryLabPage
        {
            Name = req.Name.Trim(),
            Description = string.IsNullOrWhiteSpace(req.Description) ? null : req.Description.Trim(),
            Order = order + 1,
            CreatedById = userId
        };
        _db.QueryLabPages.Add(page);
        await _db.SaveChangesAsync(ct);
        return page;
    }

    public async Task<QueryLabPage?> UpdatePageAsync(Guid id, string userId, bool isAdmin, UpdateQueryLabPageRequest req, CancellationToken ct)
    {
        // This load is tracked so that the field changes below are saved.
        var page = await _db.QueryLabPages.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (page == null) return null;
        if (!isAdmin && page.CreatedById != userId) return null;
        // A null field means "leave unchanged". For Description, an empty or whitespace string
        // clears it to null.
        if (req.Name != null) page.Name = req.Name.Trim();
        if (req.Description != null) page.Description = string.IsNullOrWhiteSpace(req.Description) ? null : req.Description.Trim();
        page.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);
        return page;
    }

    public async Task<bool> DeletePageAsync(Guid id, string userId, bool isAdmin, CancellationToken ct)
    {
        var page = await _db.QueryLabPages.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (page == null) return false;
        if (!isAdmin && page.CreatedById != userId) return false;
        _db.QueryLabPages.Remove(page);
        await _db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>
    /// Applies the caller's order to their pages, or to every page for an administrator. Listed ids
    /// come first as 1, 2, 3…; unlisted pages follow in their current order. With pages A, B, C and
    /// ids [C], the result is C=1, A=2, B=3.
    /// </summary>
    public async Task<bool> ReorderPagesAsync(string userId, bool isAdmin, List<Guid> ids, CancellationToken ct)
    {
        // Either every listed id is applied or none is; any rejection returns false before a
        // single Order changes.
        if (ids == null) return false;
        var q = _db.QueryLabPages.AsQueryable();
        if (!isAdmin) q = q.Where(p => p.CreatedById == userId);
        // Loading in the current Order, then Name, is what keeps unlisted pages in their relative
        // order once they are appended.
        var all = await q.OrderBy(p => p.Order).ThenBy(p => p.Name).ToListAsync(ct);
        if (all.Count == 0) return true;
        var allIds = new HashSet<Guid>(all.Select(p => p.Id));
        var seen = new HashSet<Guid>();
        foreach (var id in ids)
        {
            // An id outside the caller's scope, which for a non-admin includes another user's
            // page, rejects the whole request, as does a repeated id.
            if (!allIds.Contains(id)) return false;
            if (!seen.Add(id)) return false;
        }
        var byId = all.ToDictionary(p => p.Id);
        var ordered = new List<QueryLabPage>();
        foreach (var id in ids) ordered.Add(byId[id]);
        foreach (var p in all) if (!seen.Contains(p.Id)) ordered.Add(p);
        // Numbering is dense from 1, and every page in scope gets a new UpdatedAt even when its
        // position is unchanged. For an administrator, all users' pages share one sequence.
        for (var i = 0; i < ordered.Count; i++)
        {
            ordered[i].Order = i + 1;
            ordered[i].UpdatedAt = DateTime.UtcNow;
        }
        await _db.SaveChangesAsync(ct);
        return true;
    }

    public async Task<QueryLabCard> CreateCardAsync(Guid pageId, string userId, bool isAdmin, CreateQueryLabCardRequest req, CancellationToken ct)
    {
        var page = await _db.QueryLabPages.FirstOrDefaultAsync(p => p.Id == pageId, ct)
            ?? throw new InvalidOperationException("Page not found.");
        if (!isAdmin && page.CreatedById != userId) throw new UnauthorizedAccessException("Not your page.");
        if (string.IsNullOrWhiteSpace(req.Title)) throw new InvalidOperationException("Title is required.");
        // New cards go last on their page: the highest Order plus one, or 1 on an empty page.
        var order = (await _db.QueryLabCards.Where(c => c.PageId == pageId).MaxAsync(c => (int?)c.Order, ct)) ?? 0;
        var card = new QueryLabCard
        {
            PageId = pageId,
            Title = req.Title.Trim(),
            ConnectorId = req.ConnectorId,
            Sql = req.Sql ?? "",
            ChartType = string.IsNullOrWhiteSpace(req.ChartType) ? "bar" : req.ChartType!,
            ShowLabels = req.ShowLabels ?? true,
            ShowTitle = req.ShowTitle ?? true,
            ChartColor = string.IsNullOrWhiteSpace(req.ChartColor) ? null : req.ChartColor,
            AggMode = string.IsNullOrWhiteSpace(req.AggMode) ? "raw" : req.AggMode!,
            LabelColumn = string.IsNullOrWhiteSpace(req.LabelColumn) ? null : req.LabelColumn,
            CacheSeconds = req.CacheSeconds ?? 180,
            Order = order + 1
        };
        _db.QueryLabCards.Add(card);
        page.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);
        return card;
    }

    public async Task<QueryLabCard?> UpdateCardAsync(Guid pageId, Guid cardId, string userId, bool isAdmin, UpdateQueryLabCardRequest req, CancellationToken ct)
    {
        // The card must match both cardId and pageId, so a real card asked for under another page
        // returns null. Page is included for the owner check and the timestamp.
        var card = await _db.QueryLabCards.Include(c => c.Page).FirstOrDefaultAsync(c => c.Id == cardId && c.PageId == pageId, ct);
        if (card == null) return null;
        if (!isAdmin && card.Page.CreatedById != userId) return null;
        if (req.Title != null) card.Title = req.Title.Trim();
        // Null means "no change" here, so this request cannot clear a card's connector.
        if (req.ConnectorId.HasValue) card.ConnectorId = req.ConnectorId;
        if (req.Sql != null) card.Sql = req.Sql;
        // A blank ChartType or AggMode is ignored, so neither can be cleared. ChartColor and
        // LabelColumn do turn blank input into null.
        if (req.ChartType != null && !string.IsNullOrWhiteSpace(req.ChartType)) card.ChartType = req.ChartType!;
        if (req.ShowLabels.HasValue) card.ShowLabels = req.ShowLabels.Value;
        if (req.ShowTitle.HasValue) card.ShowTitle = req.ShowTitle.Value;
        if (req.ChartColor != null) card.ChartColor = string.IsNullOrWhiteSpace(req.ChartColor) ? null : req.ChartColor;
        if (req.AggMode != null && !string.IsNullOrWhiteSpace(req.AggMode)) card.AggMode = req.AggMode!;
        if (req.LabelColumn != null) card.LabelColumn = string.IsNullOrWhiteSpace(req.LabelColumn) ? null : req.LabelColumn;
        // Negative values are raised to zero, for example -30 becomes 0.
        if (req.CacheSeconds.HasValue) card.CacheSeconds = Math.Max(0, req.CacheSeconds.Value);
        card.UpdatedAt = DateTime.UtcNow;
        card.Page.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);
        return card;
    }

    public async Task<bool> DeleteCardAsync(Guid pageId, Guid cardId, string userId, bool isAdmin, CancellationToken ct)
    {
        var card = await _db.QueryLabCards.Include(c => c.Page).FirstOrDefaultAsync(c => c.Id == cardId && c.PageId == pageId, ct);
        if (card == null) return false;
        if (!isAdmin && card.Page.CreatedById != userId) return false;
        _db.QueryLabCards.Remove(card);
        // The page is tracked through the Include, so its new UpdatedAt is saved together with the
        // card's removal.
        card.Page.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);
        return true;
    }
}
