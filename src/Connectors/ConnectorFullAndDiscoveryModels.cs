/*
 * Immutable positional records carry connector settings and the request and response shapes for
 * listing a server's databases and bulk-creating connectors from them. They hold no behavior or
 * shared state; the three request types repeat the same connection fields in the same order, minus
 * Database on the discovery types.
 */
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Data.Common;
using Microsoft.AspNetCore.Cors.Infrastructure;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Rewrite;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Authentication;
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Renci.SshNet;
using MySqlConnector;
using Microsoft.AspNetCore.Authorization;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Data.SqlClient;
using Npgsql;
using Microsoft.Extensions.Configuration;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.Authentication.Cookies;
using System.IO.Compression;
using Microsoft.Win32;
using System.Threading.Channels;
using Photino.NET;
using Microsoft.AspNetCore.Http.Timeouts;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Extensions;

namespace DbTools.Connectors {
/// <summary>
/// Holds a complete connector, Password included as a plain string; Port and SshTunnelId are
/// nullable, so callers must handle their absence, and the record's generated ToString prints every
/// field, Password too.
/// </summary>
public record ConnectorFull(Guid Id, string Label, string DbKind, string Host, int? Port, string Database, string Username, string Password, bool AllowWrites, Guid? SshTunnelId);

// Discovery endpoint contract.
// Request: connection params without a target database.
// Response: array of database names.
public record DiscoverDatabasesRequest(string DbKind, string Host, int? Port, string Username, string Password, Guid? SshTunnelId);
/// <summary>
/// ElapsedMs is nullable, so a response may carry the database list without a timing.
/// </summary>
public record DiscoverDatabasesResponse(IReadOnlyList<string> Databases, int? ElapsedMs);

// Discovered-DB creation contract.
// Carries the discovered list + naming pattern so connectors are created in a single call.
public record CreateDiscoveredConnectorsRequest(
    string DbKind,
    string Host,
    int? Port,
    string Username,
    string Password,
    Guid? SshTunnelId,
    IReadOnlyList<string> Databases,
    string? Prefix,
    string? Suffix,
    bool SpacesBetween);
}
