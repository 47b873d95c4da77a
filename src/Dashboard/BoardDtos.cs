/*
 * Request records for creating, updating and reordering boards; the reorder request carries board
 * ids as a list.
 */
using System.Collections.Generic;

namespace DbTools.Dashboard;

public record CreateBoardRequest(string Name, bool? IsDefault);

public record UpdateBoardRequest(string? Name, bool? IsDefault);

public record ReorderBoardsRequest(List<System.Guid> Order);
