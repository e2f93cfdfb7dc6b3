namespace CloudServer.Desktop;

/// <summary>A target-side partial transfer: the manifest plus the chunk indexes received so far, and whether it was applied.</summary>
public sealed record ReplicaTransferState(ReplicaTransferManifest Manifest, List<int> Received, bool Applied);

/// <summary>One incoming envelope: which transfer of which change span it belongs to, its manifest, and optionally the whole batch inline.</summary>
public sealed record ReplicaTransferIncoming(string Transaction, string Origin, long FirstCursor, long LastCursor, ReplicaTransferManifest Manifest, ReplicaBatch? Inline = null);
