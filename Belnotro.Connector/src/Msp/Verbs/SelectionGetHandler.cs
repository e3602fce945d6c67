using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// <c>selection:get</c> — read-only read of the active selection. Refreshes the
/// session's selection snapshot and returns each selected row's unique id and
/// name, the row count, and whether the list was truncated.
/// </summary>
internal sealed class SelectionGetHandler : VerbHandler<SelectionGetPayload, SelectionGetResult>
{
    protected override SelectionGetResult Run(MspSession session, SelectionGetPayload payload)
    {
        // Refreshing first makes the result reflect the live selection rather than the last cached
        // snapshot.
        session.RefreshSelectionNow();
        var rows = session.Selection;

        return new SelectionGetResult
        {
            Uids = rows.Select(r => r.UniqueId).ToList(),
            Names = rows.Select(r => r.Name ?? "").ToList(),
            Count = rows.Count,
            Truncated = session.SelectionTruncated,
        };
    }
}
