/*
 * Request and response shapes for running an explorer query against a connector.
 */
using System.Data.Common;
using DbTools.Auth;
using DbTools.Connectors;
using DbTools.Providers;

namespace DbTools.Explorer;

public record ExplorerQueryRequest(Guid ConnectorId, string Sql, int? MaxRows);
public record ExplorerQueryResponse(QueryResult Result, ChartSuggestion Chart, string ConnectorLabel, string DbKind);
