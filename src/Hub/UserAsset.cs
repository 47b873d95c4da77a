/*
 * Describes one user-owned hub asset: its kind, names, folder, content type, size, storage path,
 * optional remote URL and metadata JSON, plus UTC timestamps.
 */
namespace DbTools.Hub
{
    public class UserAsset
    {
        /// <summary>
        /// A new id is generated on construction, so callers need not assign one.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public string UserId { get; set; } = "";
        public AssetKind Kind { get; set; }
        public string FileName { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string SubFolder { get; set; } = "general";
        public string ContentType { get; set; } = "application/octet-stream";
        public long SizeBytes { get; set; }
        public string FilePath { get; set; } = "";
        public string? RemoteUrl { get; set; }
        public string? MetadataJson { get; set; }
        /// <summary>
        /// Both timestamps start at construction time in UTC.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    }
}
