/*
 * Immutable records for reviewing replica batches: each review row pairs an operation with
 * optional baseline, local and platform rows, and a batch preview collects those rows.
 */
using System;
using System.Collections.Generic;

namespace CloudServer.Desktop;

public sealed record DesktopReviewRow(
    ReplicaRow Operation,
    ReplicaRow? Baseline,
    ReplicaRow? Local,
    ReplicaRow? Platform,
    bool ContextOnly);

/// <summary>
/// Record equality compares Rows by list reference, not by the rows it contains.
/// </summary>
public sealed record DesktopBatchPreview(
    long Id,
    Guid BatchId,
    string Direction,
    string Revision,
    List<DesktopReviewRow> Rows,
    int OperationCount,
    int RelatedPendingTransactions);

public sealed record DesktopReviewNote(Guid RequestId, string Revision, string Note);
