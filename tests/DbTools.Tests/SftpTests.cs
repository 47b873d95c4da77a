/*
 * Drives the SFTP file explorer API for one password tunnel through a full cycle of directory and
 * file operations. Each step is checked against the local file system, which works because sshd
 * serves this same machine's disk. A uniquely named directory under the SSH user's home holds all
 * the test files. A finally block removes that directory if a step fails midway.
 */
using System.Net;
using System.Net.Http.Json;

namespace DbTools.Tests;

/// <summary>The SFTP file explorer against sshd, each change checked on this machine's disk (sshd runs here).</summary>
public class SftpTests(AppFixture fx) : IClassFixture<AppFixture>
{
    [Fact]
    public async Task ListMkdirSaveReadSizeRenameUploadDownloadDelete_OnDisk()
    {
        using var c = await fx.App.LoginAsync();
        var id = await Ssh.CreateAsync(c, Ssh.PasswordTunnel("files"));
        var api = $"/api/ssh-tunnels/{id}/files";
        string Q(string p) => "?path=" + Uri.EscapeDataString(p);

        // Listing without a path starts in the home directory, so the current path equals the home
        // path.
        var home = await AppInstance.JsonAsync(await c.GetAsync(api + "/"));
        var homePath = home.GetProperty("homePath").GetString()!;
        Assert.Equal(homePath, home.GetProperty("currentPath").GetString());
        Assert.True(Directory.Exists(homePath));

        var name = "sftp-" + Guid.NewGuid().ToString("N")[..8];
        var dir = homePath.TrimEnd('/') + "/" + name;
        try
        {
            Assert.Equal(HttpStatusCode.OK, (await c.PostAsJsonAsync(api + "/mkdir", new { path = homePath, folderName = name })).StatusCode);
            Assert.True(Directory.Exists(dir));
            await c.PostAsJsonAsync(api + "/mkdir", new { path = dir, folderName = "sub" });

            // The non-ASCII character checks that content is written and read back as UTF-8
            // without change.
            Assert.Equal(HttpStatusCode.OK, (await c.PutAsJsonAsync(api + "/content", new { path = dir + "/a.txt", content = "héllo\n" })).StatusCode);
            Assert.Equal("héllo\n", File.ReadAllText(dir + "/a.txt"));
            var read = await AppInstance.JsonAsync(await c.GetAsync(api + "/content" + Q(dir + "/a.txt")));
            Assert.Equal("héllo\n", read.GetProperty("content").GetString());
            Assert.False(read.GetProperty("isTruncated").GetBoolean());

            // 300 K characters come back whole; 700 K (under 1 MiB) are cut at 512 K and say so.
            foreach (var (len, cut) in new[] { (300_000, false), (700_000, true) })
            {
                // Each pass overwrites big.txt. Reads return at most 512 × 1024 = 524,288
                // characters: 300,000 comes back whole, while 700,000 is cut to 524,288 with
                // isTruncated true.
                await c.PutAsJsonAsync(api + "/content", new { path = dir + "/big.txt", content = new string('z', len) });
                var big = await AppInstance.JsonAsync(await c.GetAsync(api + "/content" + Q(dir + "/big.txt")));
                Assert.Equal((cut ? 512 * 1024 : len, cut), (big.GetProperty("content").GetString()!.Length, big.GetProperty("isTruncated").GetBoolean()));
            }

            var size = await AppInstance.JsonAsync(await c.GetAsync(api + "/size" + Q(dir)));
            // After the loop big.txt holds 700,000 bytes and a.txt holds 7 bytes ("héllo\n", é
            // taking two bytes in UTF-8), so the total is 700,007 bytes in 2 files, with "sub" as
            // the 1 directory.
            Assert.Equal((700_007L, 2, 1), (size.GetProperty("totalSize").GetInt64(), size.GetProperty("filesCount").GetInt32(), size.GetProperty("dirsCount").GetInt32()));

            Assert.Equal(HttpStatusCode.OK, (await c.PostAsJsonAsync(api + "/rename", new { oldPath = dir + "/a.txt", newPath = dir + "/sub/b.txt" })).StatusCode);
            Assert.False(File.Exists(dir + "/a.txt"));
            Assert.Equal("héllo\n", File.ReadAllText(dir + "/sub/b.txt"));

            // 5000 bytes cycle through every byte value, so any text decoding on upload or
            // download would show up as a mismatch.
            var bytes = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
            var form = new MultipartFormDataContent { { new ByteArrayContent(bytes), "file", "up.bin" }, { new StringContent(dir + "/sub"), "path" } };
            var up = await c.PostAsync(api + "/upload", form);
            Assert.Equal(HttpStatusCode.OK, up.StatusCode);
            Assert.Equal(bytes, File.ReadAllBytes(dir + "/sub/up.bin"));
            Assert.Equal(bytes, await c.GetByteArrayAsync(api + "/download" + Q(dir + "/sub/up.bin")));

            var listed = await AppInstance.JsonAsync(await c.GetAsync(api + "/" + Q(dir)));
            // After the rename and upload, only "sub" and big.txt remain at the top level. The
            // directory is listed first.
            Assert.Equal(["sub", "big.txt"], listed.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("name").GetString()));
            Assert.Equal(homePath, listed.GetProperty("parentPath").GetString());

            Assert.Equal(HttpStatusCode.OK, (await c.DeleteAsync(api + "/" + Q(dir + "/big.txt"))).StatusCode);
            Assert.False(File.Exists(dir + "/big.txt"));
            // The directory still holds sub/b.txt and sub/up.bin, so this delete must be
            // recursive. The second delete then finds nothing and gets 404.
            Assert.Equal(HttpStatusCode.OK, (await c.DeleteAsync(api + "/" + Q(dir))).StatusCode);
            Assert.False(Directory.Exists(dir));
            Assert.Equal(HttpStatusCode.NotFound, (await c.DeleteAsync(api + "/" + Q(dir))).StatusCode);
        }
        finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
    }
}
