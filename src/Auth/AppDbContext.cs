/*
 * Defines the application's Entity Framework Core database model. It extends the ASP.NET Identity
 * context for AppUser, so the Identity tables and the application's own tables live in one
 * context. `OnModelCreating` lets the Identity base class map its tables first. It then configures
 * each application entity in turn: keys, column lengths, required fields, indexes, enum storage
 * and delete behaviour between related rows. User references such as CreatedById, UserId and
 * OwnerUserId are plain 450-character strings, and none of them is given a relationship to AppUser
 * here.
 */
using DbTools.Backups;
using DbTools.Connectors;
using DbTools.Dashboard;
using DbTools.Hub;
using DbTools.Providers;
using DbTools.QueryLab;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace DbTools.Auth;

/// <summary>
/// The primary constructor passes the options straight to IdentityDbContext. The provider and
/// connection are therefore chosen wherever this context is registered.
/// </summary>
public class AppDbContext(DbContextOptions<AppDbContext> options) : IdentityDbContext<AppUser>(options)
{
    /// <summary>
    /// Each set is an expression-bodied property that calls `Set&lt;T&gt;()` on every access
    /// instead of storing a field. Queries through `Connectors` and `Set&lt;Connector&gt;()` hit
    /// the same table.
    /// </summary>
    public DbSet<Connector> Connectors => Set<Connector>();
    public DbSet<SshTunnel> SshTunnels => Set<SshTunnel>();
    public DbSet<QueryHistoryEntry> QueryHistory => Set<QueryHistoryEntry>();
    public DbSet<BackupRun> BackupRuns => Set<BackupRun>();
    public DbSet<RestoreRun> RestoreRuns => Set<RestoreRun>();
    public DbSet<SyncSchedule> SyncSchedules => Set<SyncSchedule>();
    public DbSet<QueryLabPage> QueryLabPages => Set<QueryLabPage>();
    public DbSet<QueryLabCard> QueryLabCards => Set<QueryLabCard>();
    public DbSet<SecurityPolicy> SecurityPolicies => Set<SecurityPolicy>();
    public DbSet<SecurityAuditLog> SecurityAuditLogs => Set<SecurityAuditLog>();
    public DbSet<DashboardBoard> DashboardBoards => Set<DashboardBoard>();
    public DbSet<DashboardWidget> DashboardWidgets => Set<DashboardWidget>();
    public DbSet<WidgetOverride> WidgetOverrides => Set<WidgetOverride>();
    public DbSet<ChatMessage> ChatMessages => Set<ChatMessage>();
    public DbSet<ConnectorSchema> ConnectorSchemas => Set<ConnectorSchema>();
    public DbSet<UserAsset> UserAssets => Set<UserAsset>();
    public DbSet<RedditFeedCache> RedditFeedCaches => Set<RedditFeedCache>();
    public DbSet<AppSetting> AppSettings => Set<AppSetting>();

    protected override void OnModelCreating(ModelBuilder b)
    {
        // The base call must come first because it maps the Identity users, roles and claims. The
        // configuration below is applied on top of that mapping, and skipping the call leaves the
        // Identity entities without their keys.
        base.OnModelCreating(b);
        b.Entity<Connector>(e =>
        {
            e.HasKey(c => c.Id);
            // `HasMaxLength` only sizes the column. EF neither truncates nor checks the text, so a
            // value longer than the limit fails in the database at save time.
            e.Property(c => c.Label).HasMaxLength(200).IsRequired();
            e.Property(c => c.Host).HasMaxLength(500);
            e.Property(c => c.Database).HasMaxLength(500);
            e.Property(c => c.Username).HasMaxLength(200);
            e.Property(c => c.CreatedById).HasMaxLength(450);
            // Connector labels must be unique. Saving a second connector with an existing label
            // throws a DbUpdateException from SaveChanges.
            e.HasIndex(c => c.Label).IsUnique();
            // SetNull: deleting a tunnel clears SshTunnelId on the connectors that used it and
            // keeps the connectors themselves. `WithMany()` has no argument, so tunnels carry no
            // collection of their connectors.
            e.HasOne(c => c.SshTunnel).WithMany().HasForeignKey(c => c.SshTunnelId).OnDelete(DeleteBehavior.SetNull);
        });
        b.Entity<SshTunnel>(e =>
        {
            e.HasKey(s => s.Id);
            e.Property(s => s.Label).HasMaxLength(200).IsRequired();
            e.Property(s => s.Host).HasMaxLength(500).IsRequired();
            e.Property(s => s.Username).HasMaxLength(200);
            e.Property(s => s.PrivateKeyPath).HasMaxLength(1000);
            e.Property(s => s.CreatedById).HasMaxLength(450);
            // Tunnel labels are unique among tunnels only. A tunnel and a connector may share a
            // label.
            e.HasIndex(s => s.Label).IsUnique();
        });
        b.Entity<QueryHistoryEntry>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.UserId).HasMaxLength(450);
            e.Property(x => x.Sql).HasMaxLength(8000);
        });
        b.Entity<BackupRun>(e =>
        {
            e.HasKey(r => r.Id);
            e.Property(r => r.ConnectorLabel).HasMaxLength(200).IsRequired();
            e.Property(r => r.DbKind).HasMaxLength(50).IsRequired();
            // The converter stores the property as its integer value. Renumbering or reordering
            // members of the enum type silently changes the meaning of rows already saved.
            e.Property(r => r.Mode).HasConversion<int>();
            e.Property(r => r.Compression).HasConversion<int>();
            e.Property(r => r.Status).HasConversion<int>();
            e.Property(r => r.TriggeredBy).HasConversion<int>();
            e.Property(r => r.TriggeredById).HasMaxLength(450);
            e.Property(r => r.FileName).HasMaxLength(500);
            e.Property(r => r.FilePath).HasMaxLength(1000);
            e.Property(r => r.ContentType).HasMaxLength(200);
            // ConnectorId and StartedAt get plain, non-unique indexes. The run also keeps its own
            // required ConnectorLabel and DbKind text.
            e.HasIndex(r => r.ConnectorId);
            e.HasIndex(r => r.StartedAt);
        });
        b.Entity<RestoreRun>(e =>
        {
            e.HasKey(r => r.Id);
            e.Property(r => r.ConnectorLabel).HasMaxLength(200).IsRequired();
            e.Property(r => r.DbKind).HasMaxLength(50).IsRequired();
            e.Property(r => r.SourceFileName).HasMaxLength(500);
            e.Property(r => r.FilePath).HasMaxLength(1000);
            e.Property(r => r.Mode).HasConversion<int>();
            e.Property(r => r.Compression).HasConversion<int>();
            e.Property(r => r.Status).HasConversion<int>();
            e.Property(r => r.TriggeredById).HasMaxLength(450);
            e.HasIndex(r => r.ConnectorId);
            e.HasIndex(r => r.StartedAt);
            // RetryOfRestoreRunId is indexed so rows that refer to an earlier restore run can be
            // looked up by that run's id.
            e.HasIndex(r => r.RetryOfRestoreRunId);
        });
        b.Entity<SyncSchedule>(e =>
        {
            e.HasKey(s => s.Id);
            e.Property(s => s.Label).HasMaxLength(200).IsRequired();
            e.Property(s => s.Cron).HasMaxLength(100).IsRequired();
            e.Property(s => s.Mode).HasConversion<int>();
            e.Property(s => s.Compression).HasConversion<int>();
            e.Property(s => s.LastSyncStatus).HasMaxLength(50);
            e.Property(s => s.CreatedById).HasMaxLength(450);
            e.HasIndex(s => s.SourceConnectorId);
            e.HasIndex(s => s.TargetConnectorId);
            // Each schedule has two separate references into the connector table, one as source
            // and one as target. Restrict on both means a connector used by any schedule cannot be
            // deleted until that schedule is removed or repointed.
            e.HasOne(s => s.SourceConnector)
                .WithMany()
                .HasForeignKey(s => s.SourceConnectorId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasOne(s => s.TargetConnector)
                .WithMany()
                .HasForeignKey(s => s.TargetConnectorId)
                .OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<QueryLabPage>(e =>
        {
            e.HasKey(p => p.Id);
            e.Property(p => p.Name).HasMaxLength(200).IsRequired();
            e.Property(p => p.Description).HasMaxLength(2000);
            e.Property(p => p.CreatedById).HasMaxLength(450);
            e.HasIndex(p => p.CreatedById);
            e.HasIndex(p => p.UpdatedAt);
            // Cascade: deleting a page also deletes every card whose PageId points to it.
            e.HasMany(p => p.Cards).WithOne(c => c.Page).HasForeignKey(c => c.PageId).OnDelete(DeleteBehavior.Cascade);
        });
        b.Entity<QueryLabCard>(e =>
        {
            e.HasKey(c => c.Id);
            e.Property(c => c.Title).HasMaxLength(200).IsRequired();
            e.Property(c => c.Sql).HasMaxLength(16000);
            e.Property(c => c.ChartType).HasMaxLength(50);
            e.Property(c => c.ChartColor).HasMaxLength(20);
            e.Property(c => c.AggMode).HasMaxLength(20);
            e.Property(c => c.LabelColumn).HasMaxLength(200);
            e.HasIndex(c => c.PageId);
        });
        b.Entity<SecurityPolicy>(e =>
        {
            e.HasKey(sp => sp.Id);
            e.Property(sp => sp.Category).HasMaxLength(50).IsRequired();
            e.Property(sp => sp.Scope).HasMaxLength(50).IsRequired();
            e.Property(sp => sp.TargetId).HasMaxLength(450);
            e.Property(sp => sp.CreatedById).HasMaxLength(450);
            // At most one policy may exist for each combination of Category, Scope and TargetId.
            // How rows with a null TargetId compare under this unique index depends on the
            // database provider.
            e.HasIndex(sp => new { sp.Category, sp.Scope, sp.TargetId }).IsUnique();
        });
        b.Entity<SecurityAuditLog>(e =>
        {
            e.HasKey(al => al.Id);
            e.Property(al => al.Category).HasMaxLength(50).IsRequired();
            e.Property(al => al.UserId).HasMaxLength(450);
            e.Property(al => al.UserName).HasMaxLength(200);
            e.Property(al => al.TargetLabel).HasMaxLength(200);
            e.Property(al => al.Host).HasMaxLength(500);
            e.Property(al => al.ActionText).HasMaxLength(8000);
            e.Property(al => al.Status).HasMaxLength(50);
            e.Property(al => al.ClientIp).HasMaxLength(100);
            // The audit log is indexed on time, user and target. It has no foreign keys, so
            // entries do not depend on those rows still existing.
            e.HasIndex(al => al.ExecutedAt);
            e.HasIndex(al => al.UserId);
            e.HasIndex(al => al.TargetId);
        });
        b.Entity<DashboardBoard>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Name).HasMaxLength(200).IsRequired();
            // A board must have an owner. Deleting a board cascades to its widgets through the
            // relationship configured below.
            e.Property(x => x.OwnerUserId).HasMaxLength(450).IsRequired();
            e.HasIndex(x => x.OwnerUserId);
            e.HasMany(x => x.Widgets).WithOne(w => w.Board).HasForeignKey(w => w.BoardId).OnDelete(DeleteBehavior.Cascade);
        });
        b.Entity<DashboardWidget>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Kind).HasMaxLength(80).IsRequired();
            e.Property(x => x.Title).HasMaxLength(200).IsRequired();
            e.Property(x => x.Subtitle).HasMaxLength(400);
            e.Property(x => x.Tone).HasMaxLength(40);
            e.Property(x => x.Icon).HasMaxLength(200);
            e.Property(x => x.ConfigJson).HasMaxLength(16000);
            e.Property(x => x.OwnerUserId).HasMaxLength(450);
            e.Property(x => x.PublishedByAdminId).HasMaxLength(450);
            e.HasIndex(x => x.BoardId);
            e.HasIndex(x => x.IsPublished);
            // PublishedWidgetId on a widget is indexed but not configured as a relationship here.
            // The Overrides collection is configured separately, linking
            // WidgetOverride.PublishedWidgetId back to a DashboardWidget.
            e.HasIndex(x => x.PublishedWidgetId);
            // Cascade: deleting a widget removes every WidgetOverride row that points to it.
            e.HasMany(x => x.Overrides).WithOne(o => o.PublishedWidget).HasForeignKey(o => o.PublishedWidgetId).OnDelete(DeleteBehavior.Cascade);
        });
        b.Entity<WidgetOverride>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.UserId).HasMaxLength(450).IsRequired();
            e.Property(x => x.Title).HasMaxLength(200);
            e.Property(x => x.Subtitle).HasMaxLength(400);
            e.Property(x => x.Tone).HasMaxLength(40);
            e.Property(x => x.Icon).HasMaxLength(200);
            e.Property(x => x.ConfigJson).HasMaxLength(16000);
            e.HasIndex(x => x.PublishedWidgetId);
            // One override per user per published widget.
            e.HasIndex(x => new { x.PublishedWidgetId, x.UserId }).IsUnique();
        });
        b.Entity<ChatMessage>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.UserId).HasMaxLength(450).IsRequired();
            e.Property(x => x.Role).HasMaxLength(20).IsRequired();
            e.Property(x => x.Content).HasMaxLength(32000);
            e.Property(x => x.Sql).HasMaxLength(16000);
            // The composite index serves lookups by UserId and ConnectorId together. Because
            // UserId is its leading column, it also serves lookups by UserId alone.
            e.HasIndex(x => new { x.UserId, x.ConnectorId });
            e.HasIndex(x => x.CreatedAt);
        });
        b.Entity<ConnectorSchema>(e =>
        {
            // ConnectorId is the primary key, so each connector has at most one schema row.
            // Inserting a second row for the same connector is a key conflict, and the existing
            // row has to be updated instead.
            e.HasKey(x => x.ConnectorId);
            e.Property(x => x.SchemaJson).HasMaxLength(256000);
            e.Property(x => x.ConnectorLabel).HasMaxLength(200);
        });
        b.Entity<UserAsset>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.UserId).HasMaxLength(450).IsRequired();
            e.Property(x => x.FileName).HasMaxLength(500).IsRequired();
            e.Property(x => x.DisplayName).HasMaxLength(500).IsRequired();
            // EF leaves out a property that holds its CLR default when inserting, so the database
            // default applies. For example, an asset saved with SubFolder null is stored with
            // SubFolder "general".
            e.Property(x => x.SubFolder).HasMaxLength(200).HasDefaultValue("general");
            e.Property(x => x.ContentType).HasMaxLength(200);
            e.Property(x => x.FilePath).HasMaxLength(1000);
            e.Property(x => x.RemoteUrl).HasMaxLength(2000);
            e.Property(x => x.MetadataJson).HasMaxLength(16000);
            e.HasIndex(x => x.UserId);
            e.HasIndex(x => x.Kind);
            e.HasIndex(x => x.SubFolder);
            e.HasIndex(x => x.CreatedAt);
        });
        b.Entity<RedditFeedCache>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.FeedUrl).HasMaxLength(2000).IsRequired();
            e.Property(x => x.FeedName).HasMaxLength(200);
            e.Property(x => x.ItemsJson).HasMaxLength(16000);
            e.Property(x => x.LastError).HasMaxLength(1000);
            // FeedUrl is unique, so each feed URL has one cache row. A second insert for the same
            // URL fails, and refreshed items must be written to the existing row.
            e.HasIndex(x => x.FeedUrl).IsUnique();
            e.HasIndex(x => x.FetchedAt);
        });
        b.Entity<AppSetting>(e =>
        {
            // The string Key is the primary key, so each setting name appears once. Values can
            // hold up to 16000 characters.
            e.HasKey(x => x.Key);
            e.Property(x => x.Key).HasMaxLength(250).IsRequired();
            e.Property(x => x.Value).HasMaxLength(16000);
        });
    }
}
