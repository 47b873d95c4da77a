using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using DbTools.Auth;

#nullable disable

namespace DbTools.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260803081218_ExtractSshTunnels")]
    public partial class ExtractSshTunnels : Migration
    {
    }
}
