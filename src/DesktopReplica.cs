/*
 * Declares immutable record shapes for replica batches, snapshots and single changes, plus an
 * exception that carries a conflict record naming a table, a JSON key and two differing string
 * values.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text.Json;
using Npgsql;

namespace CloudServer.Desktop
{
    public sealed record ReplicaBatch(Guid Id, List<ReplicaRow> Rows);

    public sealed record ReplicaSnapshot(long Cursor, List<ReplicaRow> Rows);

    public sealed record ReplicaChange(long Cursor, string Transaction, string Origin, ReplicaRow Row);

    /// <summary>
    /// Key is held as a JsonElement, so a row key of any JSON shape fits.
    /// </summary>
    public sealed record ReplicaConflict(string Table, JsonElement Key, string Expected, string Actual);

    public sealed class ReplicaConflictException : Exception
    {
        public ReplicaConflictException(ReplicaConflict conflict)
            : base("تغيّر السجل على المنصة. يحتاج التعارض إلى مراجعة قبل المزامنة")
        {
            // The conflict is assigned only here; the property has no setter.
            Conflict = conflict;
        }

        public ReplicaConflict Conflict { get; }
    }
}
