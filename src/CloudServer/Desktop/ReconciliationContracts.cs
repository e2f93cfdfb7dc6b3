namespace CloudServer.Desktop;

/// <summary>A device's pending local transactions, and the before-images they were written against.</summary>
public sealed record ReconciliationSource(Guid Id, List<ReplicaBatch> Batches, List<ReplicaRow> Baselines);
public sealed record ReconciliationApproval(ReconciliationSource Source, string Revision, string Reason, bool IndependentOperations);
/// <summary>What the cloud applied for an approval, and the gym's whole replica right after it.</summary>
public sealed record ReconciliationDecision(ReconciliationApproval Approval, Guid OwnerId, DateTime DecidedAt, ReplicaSnapshot Snapshot);
public sealed record ReconciliationChange(ReplicaRow? Before, ReplicaRow After);
public sealed record ReconciliationPreview(string Revision, int SubmittedTransactions, List<ReconciliationChange> Changes, long Cursor)
{
    public Dictionary<Guid, string> Labels { get; init; } = [];
}

public sealed record DesktopConflictPreview(long Id, bool CanAcceptPlatform, string Reason, ReplicaRow? Local, ReplicaRow? Baseline, ReplicaRow? Platform, string[] ChangedFields);
public sealed record DesktopConflictDecision(string LocalHash, string PlatformHash);
