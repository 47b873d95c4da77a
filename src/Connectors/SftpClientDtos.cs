/*
 * Plain data shapes for an SFTP file browser: a directory listing that carries its current, parent
 * and home paths with one entry per item, plus request bodies for creating a folder, renaming an
 * item and saving text content.
 */
using System.Collections.Generic;

namespace DbTools.Connectors;

public class SftpItemDto
{
    public string Name { get; set; } = "";
    public string FullPath { get; set; } = "";
    public bool IsDirectory { get; set; }
    public long Length { get; set; }
    /// <summary>
    /// Carried as a string, so no date parsing happens here.
    /// </summary>
    public string Modified { get; set; } = "";
    public string Permissions { get; set; } = "";
}

public class SftpDirectoryResultDto
{
    /// <summary>
    /// The three paths default to the root "/" so an unfilled listing still has a usable location.
    /// </summary>
    public string CurrentPath { get; set; } = "/";
    public string ParentPath { get; set; } = "/";
    public string HomePath { get; set; } = "/";
    public List<SftpItemDto> Items { get; set; } = new();
}

public class CreateFolderRequest
{
    public string Path { get; set; } = "";
    public string FolderName { get; set; } = "";
}

public class RenameItemRequest
{
    public string OldPath { get; set; } = "";
    public string NewPath { get; set; } = "";
}

public class SaveFileContentRequest
{
    public string Path { get; set; } = "";
    public string Content { get; set; } = "";
}
