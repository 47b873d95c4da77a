/*
 * Exposes a remote file browser over HTTP for a stored SSH tunnel: each endpoint looks up the
 * tunnel row by the route id, gets an SFTP client for it from SshTunnelService, and runs one SFTP
 * operation. Listing, folder size and text viewing only read. Save, download, upload, mkdir,
 * rename and delete each write an "SftpFile" audit entry after their SFTP call returns. If that
 * call throws, no audit entry is written. GetPermissionsString formats listing entries, and
 * DeleteSftpDirectoryRecursive empties a folder tree before the delete endpoint removes it.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using DbTools.Auth;

namespace DbTools.Connectors;

public static class SshFileExplorerEndpoints
{
    public static void Map(IEndpointRouteBuilder app)
    {
        // Every route below is under /api/ssh-tunnels/{id}/files. The guid constraint makes a
        // non-guid id fail to match any route instead of reaching a handler, and all handlers
        // require the "ApiPolicy" authorization policy.
        var group = app.MapGroup("/api/ssh-tunnels/{id:guid}/files")
                       .WithTags("SshFileExplorer")
                       .RequireAuthorization("ApiPolicy");

        // GET /api/ssh-tunnels/{id}/files/?path=/absolute/path
        group.MapGet("/", async (Guid id, [FromQuery] string? path, AppDbContext db, SshTunnelService sshService) =>
        {
            // The tunnel row is only read for its connection details, so it is loaded without
            // change tracking.
            var tunnel = await db.SshTunnels.AsNoTracking().FirstOrDefaultAsync(t => t.Id == id);
            if (tunnel == null) return Results.NotFound("SSH Tunnel not found");
            
            var client = sshService.GetSftpClient(tunnel);
            // The client's working directory becomes the default folder when no path is given, and
            // it is returned as HomePath so a caller can navigate back to it. If it is null, "/"
            // is used instead.
            var homeDir = client.WorkingDirectory ?? "/";
            // A blank or whitespace path falls back to the home directory. Any other path has
            // surrounding whitespace trimmed before use.
            var targetDir = string.IsNullOrWhiteSpace(path) ? homeDir : path.Trim();

            // Security check: directory existence
            if (!client.Exists(targetDir))
            {
                return Results.BadRequest($"Path '{targetDir}' does not exist on remote host.");
            }

            var items = client.ListDirectory(targetDir);
            var resultList = new List<SftpItemDto>();

            foreach (var item in items)
            {
                // The listing includes the "." and ".." entries, which are dropped here so they
                // are not shown as real items.
                if (item.Name == "." || item.Name == "..") continue;
                
                resultList.Add(new SftpItemDto
                {
                    Name = item.Name,
                    FullPath = item.FullName,
                    IsDirectory = item.IsDirectory,
                    Length = item.Length,
                    Modified = item.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"),
                    Permissions = GetPermissionsString(item)
                });
            }

            // Sort: Folders first, then alphabetically by name
            var sortedList = resultList.OrderByDescending(i => i.IsDirectory).ThenBy(i => i.Name).ToList();

            // ParentPath is derived from the path text alone, with no call to the server. For
            // "/var/log/", the trailing slash is trimmed to "/var/log", the last slash is at index
            // 4, and the result is "/var". For "/var", the slash is at index 0, so the result is
            // "/". A path with no slash also yields "/".
            string parentPath = "/";
            if (targetDir != "/" && targetDir != "")
            {
                var trimmed = targetDir.TrimEnd('/');
                var lastSlashIdx = trimmed.LastIndexOf('/');
                parentPath = lastSlashIdx > 0 ? trimmed.Substring(0, lastSlashIdx) : "/";
            }

            var result = new SftpDirectoryResultDto
            {
                CurrentPath = targetDir,
                ParentPath = parentPath,
                HomePath = homeDir,
                Items = sortedList
            };

            return Results.Ok(result);
        });

        // GET /api/ssh-tunnels/{id}/files/size?path=...
        group.MapGet("/size", ([FromQuery] string path, Guid id, AppDbContext db, SshTunnelService sshService) =>
        {
            // This endpoint only accepts an existing directory. The lookup and the Exists and Get
            // calls run outside the try block, so their exceptions are not turned into the 400
            // below.
            if (string.IsNullOrWhiteSpace(path)) return Results.BadRequest("Path is required.");
            var tunnel = db.SshTunnels.AsNoTracking().FirstOrDefault(t => t.Id == id);
            if (tunnel == null) return Results.NotFound("SSH Tunnel not found");
            
            var client = sshService.GetSftpClient(tunnel);
            if (!client.Exists(path)) return Results.NotFound("Path does not exist.");
            
            var attrs = client.Get(path);
            if (!attrs.IsDirectory) return Results.BadRequest("Path is not a directory.");

            // Count the directory's direct entries within a time limit
            try
            {
                // The listing gets a 10 second deadline, checked once per entry. When it passes,
                // the loop stops and the counts gathered so far are returned.
                var endTime = DateTime.UtcNow.AddSeconds(10);
                long totalSize = 0;
                int filesCount = 0;
                int dirsCount = 0;

                // Only direct children are counted; subfolders are not descended into. TotalSize
                // is the sum of the lengths of files directly in this folder, and subfolders only
                // add to DirsCount.
                foreach (var item in client.ListDirectory(path))
                {
                    if (DateTime.UtcNow >= endTime) break;
                    if (item.Name == "." || item.Name == "..") continue;
                    
                    if (item.IsDirectory)
                    {
                        dirsCount++;
                    }
                    else
                    {
                        totalSize += item.Length;
                        filesCount++;
                    }
                }

                return Results.Ok(new
                {
                    Path = path,
                    TotalSize = totalSize,
                    FilesCount = filesCount,
                    DirsCount = dirsCount
                });
            }
            catch (Exception ex)
            {
                // Any exception thrown while listing is returned as a 400 whose body carries the
                // exception message.
                return Results.BadRequest(new { Error = ex.Message });
            }
        });

        // GET /api/ssh-tunnels/{id}/files/content?path=...
        group.MapGet("/content", async (Guid id, [FromQuery] string path, AppDbContext db, SshTunnelService sshService) =>
        {
            if (string.IsNullOrWhiteSpace(path)) return Results.BadRequest("Path is required.");
            var tunnel = await db.SshTunnels.AsNoTracking().FirstOrDefaultAsync(t => t.Id == id);
            if (tunnel == null) return Results.NotFound("SSH Tunnel not found");
            
            var client = sshService.GetSftpClient(tunnel);

            // Only existing non-directory paths are read. A directory is rejected with 400 rather
            // than being opened as a stream.
            if (!client.Exists(path)) return Results.NotFound($"File '{path}' does not exist.");
            
            var fileAttrs = client.Get(path);
            if (fileAttrs.IsDirectory) return Results.BadRequest("Path points to a directory, not a file.");

            using var stream = client.OpenRead(path);
            using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
            
            // The preview is capped at 524,288 characters (1024 × 512) of UTF-8 decoded text. The
            // cap counts characters, while FileSize below is the server's byte length, so the two
            // can differ.
            var content = new char[1024 * 512];
            // ReadBlockAsync keeps reading until the buffer is full or the stream ends. A count
            // below the buffer length therefore means the whole file was read.
            var readCount = await reader.ReadBlockAsync(content, 0, content.Length);
            // One more character after a full buffer means the file goes on past what was read.
            var isTruncated = await reader.ReadAsync(new char[1], 0, 1) > 0;
            // Only the first readCount characters become the content, so unused buffer slots are
            // not sent.
            var contentStr = new string(content, 0, readCount);

            return Results.Ok(new
            {
                Path = path,
                FileName = Path.GetFileName(path),
                FileSize = fileAttrs.Length,
                IsTruncated = isTruncated,
                Content = contentStr
            });
        });

        // PUT /api/ssh-tunnels/{id}/files/content
        group.MapPut("/content", async (Guid id, [FromBody] SaveFileContentRequest req, AppDbContext db, SshTunnelService sshService, SecurityPolicyService policyService, HttpContext http) =>
        {
            // A null Content is saved as an empty file. The text is encoded as UTF-8 with no
            // byte-order mark, and the upload is passed true so an existing file at Path is
            // replaced.
            if (string.IsNullOrWhiteSpace(req.Path)) return Results.BadRequest("Path is required.");
            var tunnel = await db.SshTunnels.AsNoTracking().FirstOrDefaultAsync(t => t.Id == id);
            if (tunnel == null) return Results.NotFound("SSH Tunnel not found");
            
            var client = sshService.GetSftpClient(tunnel);
            using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(req.Content ?? ""));
            
            client.UploadFile(stream, req.Path, true);
            
            var userIdClaim = http.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "";
            var username = http.User.Identity?.Name ?? "User";
            var ipAddress = http.Connection.RemoteIpAddress?.ToString() ?? "127.0.0.1";
            await policyService.LogAuditAsync("SftpFile", userIdClaim, username, tunnel.Id, tunnel.Label, tunnel.Host, "EDIT FILE: " + req.Path, "Allowed", ipAddress);

            return Results.Ok(new { Message = "File saved successfully." });
        });

        // GET /api/ssh-tunnels/{id}/files/download?path=...
        group.MapGet("/download", async (Guid id, [FromQuery] string path, AppDbContext db, SshTunnelService sshService, SecurityPolicyService policyService, HttpContext http) =>
        {
            if (string.IsNullOrWhiteSpace(path)) return Results.BadRequest("Path is required.");
            var tunnel = await db.SshTunnels.AsNoTracking().FirstOrDefaultAsync(t => t.Id == id);
            if (tunnel == null) return Results.NotFound("SSH Tunnel not found");
            
            var client = sshService.GetSftpClient(tunnel);

            // Exists is the only check here, so a directory path passes it and reaches
            // DownloadFile.
            if (!client.Exists(path)) return Results.NotFound("File not found.");
            
            var fileName = Path.GetFileName(path);
            // The whole remote file is buffered in memory before the response starts.
            var memoryStream = new MemoryStream();
            client.DownloadFile(path, memoryStream);
            // DownloadFile leaves the stream position at the end. Rewinding to 0 lets Results.File
            // send the bytes from the start; without it the download would be empty.
            memoryStream.Position = 0;

            var userIdClaim = http.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "";
            var username = http.User.Identity?.Name ?? "User";
            var ipAddress = http.Connection.RemoteIpAddress?.ToString() ?? "127.0.0.1";
            await policyService.LogAuditAsync("SftpFile", userIdClaim, username, tunnel.Id, tunnel.Label, tunnel.Host, "DOWNLOAD: " + path, "Allowed", ipAddress);

            // The file is always sent as a generic binary attachment, named after the last segment
            // of the remote path.
            return Results.File(memoryStream, "application/octet-stream", fileName);
        });

        // POST /api/ssh-tunnels/{id}/files/upload
        group.MapPost("/upload", async (Guid id, [FromForm] IFormFile file, [FromForm] string path, AppDbContext db, SshTunnelService sshService, SecurityPolicyService policyService, HttpContext http) =>
        {
            // The file and target folder are bound from the multipart form, and the endpoint is
            // chained with DisableAntiforgery so the form binds without an antiforgery token.
            // Empty files are rejected before any database or SFTP work.
            if (file == null || file.Length == 0) return Results.BadRequest("No file uploaded.");
            if (string.IsNullOrWhiteSpace(path)) return Results.BadRequest("Target path is required.");

            var tunnel = await db.SshTunnels.AsNoTracking().FirstOrDefaultAsync(t => t.Id == id);
            if (tunnel == null) return Results.NotFound("SSH Tunnel not found");
            
            // The target is the folder plus the client-supplied file name, adding a slash only
            // when one is missing. Both "/tmp" and "/tmp/" with "a.txt" give "/tmp/a.txt".
            var remoteFilePath = path.EndsWith("/") ? path + file.FileName : path + "/" + file.FileName;
            var client = sshService.GetSftpClient(tunnel);

            using var fileStream = file.OpenReadStream();
            // The third argument is true, so an existing file at that path is overwritten.
            client.UploadFile(fileStream, remoteFilePath, true);

            var userIdClaim = http.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "";
            var username = http.User.Identity?.Name ?? "User";
            var ipAddress = http.Connection.RemoteIpAddress?.ToString() ?? "127.0.0.1";
            await policyService.LogAuditAsync("SftpFile", userIdClaim, username, tunnel.Id, tunnel.Label, tunnel.Host, "UPLOAD: " + remoteFilePath, "Allowed", ipAddress);

            return Results.Ok(new { Message = "File uploaded successfully." });
        }).DisableAntiforgery();

        // POST /api/ssh-tunnels/{id}/files/mkdir
        group.MapPost("/mkdir", async (Guid id, [FromBody] CreateFolderRequest req, AppDbContext db, SshTunnelService sshService, SecurityPolicyService policyService, HttpContext http) =>
        {
            if (string.IsNullOrWhiteSpace(req.FolderName)) return Results.BadRequest("Folder name is required.");

            var tunnel = await db.SshTunnels.AsNoTracking().FirstOrDefaultAsync(t => t.Id == id);
            if (tunnel == null) return Results.NotFound("SSH Tunnel not found");
            
            // A blank parent path means the root, so a FolderName of "logs" with no Path creates
            // "/logs".
            var parentPath = string.IsNullOrWhiteSpace(req.Path) ? "/" : req.Path;
            // FolderName is appended to the parent as given. Only the parent's trailing slash
            // decides whether a separator is added.
            var newFolderPath = parentPath.EndsWith("/") ? parentPath + req.FolderName : parentPath + "/" + req.FolderName;
            
            var client = sshService.GetSftpClient(tunnel);
            client.CreateDirectory(newFolderPath);

            var userIdClaim = http.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "";
            var username = http.User.Identity?.Name ?? "User";
            var ipAddress = http.Connection.RemoteIpAddress?.ToString() ?? "127.0.0.1";
            await policyService.LogAuditAsync("SftpFile", userIdClaim, username, tunnel.Id, tunnel.Label, tunnel.Host, "MKDIR: " + newFolderPath, "Allowed", ipAddress);

            return Results.Ok(new { Message = "Folder created successfully." });
        });

        // POST /api/ssh-tunnels/{id}/files/rename
        group.MapPost("/rename", async (Guid id, [FromBody] RenameItemRequest req, AppDbContext db, SshTunnelService sshService, SecurityPolicyService policyService, HttpContext http) =>
        {
            if (string.IsNullOrWhiteSpace(req.OldPath) || string.IsNullOrWhiteSpace(req.NewPath))
                return Results.BadRequest("Old path and new path are required.");

            var tunnel = await db.SshTunnels.AsNoTracking().FirstOrDefaultAsync(t => t.Id == id);
            if (tunnel == null) return Results.NotFound("SSH Tunnel not found");
            
            var client = sshService.GetSftpClient(tunnel);
            // Both paths are passed to the server unchanged. Whatever the server does when NewPath
            // already exists is what this endpoint does.
            client.RenameFile(req.OldPath, req.NewPath);

            var userIdClaim = http.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "";
            var username = http.User.Identity?.Name ?? "User";
            var ipAddress = http.Connection.RemoteIpAddress?.ToString() ?? "127.0.0.1";
            await policyService.LogAuditAsync("SftpFile", userIdClaim, username, tunnel.Id, tunnel.Label, tunnel.Host, "RENAME: " + req.OldPath + " -> " + req.NewPath, "Allowed", ipAddress);

            return Results.Ok(new { Message = "Item renamed successfully." });
        });

        // DELETE /api/ssh-tunnels/{id}/files/?path=...
        group.MapDelete("/", async (Guid id, [FromQuery] string path, AppDbContext db, SshTunnelService sshService, SecurityPolicyService policyService, HttpContext http) =>
        {
            if (string.IsNullOrWhiteSpace(path)) return Results.BadRequest("Path is required.");

            var tunnel = await db.SshTunnels.AsNoTracking().FirstOrDefaultAsync(t => t.Id == id);
            if (tunnel == null) return Results.NotFound("SSH Tunnel not found");
            
            var client = sshService.GetSftpClient(tunnel);

            // The item must exist, and its attributes decide the kind of removal: folders go
            // through the recursive helper, and files take a single DeleteFile call.
            if (!client.Exists(path)) return Results.NotFound("Item does not exist.");
            
            var attrs = client.Get(path);
            if (attrs.IsDirectory)
            {
                // Recursive deletion
                DeleteSftpDirectoryRecursive(client, path);
            }
            else
            {
                client.DeleteFile(path);
            }

            var userIdClaim = http.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "";
            var username = http.User.Identity?.Name ?? "User";
            var ipAddress = http.Connection.RemoteIpAddress?.ToString() ?? "127.0.0.1";
            await policyService.LogAuditAsync("SftpFile", userIdClaim, username, tunnel.Id, tunnel.Label, tunnel.Host, "DELETE: " + path, "Allowed", ipAddress);

            return Results.Ok(new { Message = "Item deleted successfully." });
        });
    }

    // Helper method to generate Unix permissions string
    private static string GetPermissionsString(Renci.SshNet.Sftp.ISftpFile file)
    {
        // The result has the ls-style layout of one type character and then read, write and
        // execute flags for owner, group and others. A folder with mode 755 gives "drwxr-xr-x",
        // and a file with mode 644 gives "-rw-r--r--".
        char type = file.IsDirectory ? 'd' : '-';
        char uread = file.OwnerCanRead ? 'r' : '-';
        char uwrite = file.OwnerCanWrite ? 'w' : '-';
        char uexec = file.OwnerCanExecute ? 'x' : '-';
        char gread = file.GroupCanRead ? 'r' : '-';
        char gwrite = file.GroupCanWrite ? 'w' : '-';
        char gexec = file.GroupCanExecute ? 'x' : '-';
        char oread = file.OthersCanRead ? 'r' : '-';
        char owrite = file.OthersCanWrite ? 'w' : '-';
        char oexec = file.OthersCanExecute ? 'x' : '-';

        return $"{type}{uread}{uwrite}{uexec}{gread}{gwrite}{gexec}{oread}{owrite}{oexec}";
    }

    // Helper method for recursive SFTP directory deletion
    private static void DeleteSftpDirectoryRecursive(Renci.SshNet.SftpClient sftp, string path)
    {
        // The tree is removed depth first. Files and subfolders go before the folder itself, so
        // each folder is empty when DeleteDirectory runs on it.
        var items = sftp.ListDirectory(path);
        foreach (var item in items)
        {
            // Skipping "." and ".." keeps the recursion from looping back into the current or
            // parent folder.
            if (item.Name == "." || item.Name == "..") continue;
            if (item.IsDirectory)
            {
                DeleteSftpDirectoryRecursive(sftp, item.FullName);
            }
            else
            {
                sftp.DeleteFile(item.FullName);
            }
        }
        // This call runs only after every child has been removed. If any earlier delete throws,
        // the exception leaves this method and the folder stays, along with whatever children were
        // not reached.
        sftp.DeleteDirectory(path);
    }
}
