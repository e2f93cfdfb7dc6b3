/*
 * Builds a side-by-side review of one unresolved desktop sync conflict and records a reviewer's
 * written verdict on it. Preview loads the stored batch, adds the desktop's before and current
 * copy of each row, pulls in referenced parent rows, counts pending local transactions that
 * overlap it, then asks the cloud callback for the platform copy of every row. It hashes the
 * result into a revision string. Save reruns Preview under a tenant lock and stores the note only
 * if that revision still matches the one the reviewer saw.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AutoMapper;
using CloudServer.Data;
using CloudServer.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Npgsql;

namespace CloudServer.Desktop;

public sealed class DesktopBatchReview(CloudDb db,OfflineReplication replica)
{
 public async Task<DesktopBatchPreview> Preview(Guid gym,long id,Func<List<ReplicaRowReference>,CancellationToken,Task<List<ReplicaRow>>> cloud,CancellationToken ct)
 {
  var connection=await replica.Connection(ct);var rows=new List<DesktopReviewRow>();ReplicaBatch batch;string direction;var intersect=0;
  // All reads up to the commit run inside one repeatable-read transaction on this connection.
  await using(var tx=await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead,ct)){
   await using(var q=new NpgsqlCommand("SELECT \"Detail\"::text FROM cloud.\"DesktopConflicts\" WHERE \"GymId\"=@gym AND \"Id\"=@id AND \"ResolvedAt\" IS NULL",connection)){
    q.Parameters.AddWithValue("gym",gym);q.Parameters.AddWithValue("id",id);
    // A missing row or a null Detail makes the cast yield null, which becomes the 404.
    using var doc=JsonDocument.Parse(await q.ExecuteScalarAsync(ct)as string??throw new OfflineRequestException(404,"التعارض غير موجود أو عولج مسبقًا","offline_request_rejected"));
    var detail=doc.RootElement;
    batch=JsonSerializer.Deserialize<ReplicaBatch>(detail.GetProperty("batch"),DesktopSyncService.Json)??throw new OfflineRequestException(409,"ملف الدفعة غير مكتمل","offline_request_rejected");
    // Any direction value other than exactly "pull", including an absent one, is treated as
    // "push".
    direction=detail.TryGetProperty("direction",out var d)&&d.GetString()=="pull"?"pull":"push";
   }
   // Only batches of 1 to 50000 rows are reviewed; an empty or larger batch is rejected whole.
   if(batch.Rows.Count<1||batch.Rows.Count>50000)throw new OfflineRequestException(409,"حجم دفعة المراجعة غير مدعوم. احتفظ بملف التعارض دون تجزئة المعاملة.","offline_request_rejected");
   foreach(var row in batch.Rows){var before=await replica.BeforeRow(gym,row,ct);rows.Add(new(row,before,await replica.ReadRow(gym,row.Table,row.Key,ct),null,false));}
   // Any GUID string under a Parents property in a row's data or baseline, such as MemberId, adds
   // a TenantGymMembers row keyed {Id: value}. Duplicates are skipped by their Key. Parent rows
   // have no baseline and are flagged true as context.
   var present=rows.Select(r=>Key(r.Operation)).ToHashSet();var complete=rows.SelectMany(r=>new[]{r.Operation.Data,r.Baseline?.Data}).Where(b=>b.HasValue).Select(b=>b!.Value).ToArray();for(var i=0;i<complete.Length;i++){var data=complete[i];foreach(var p in Parents){if(!data.TryGetProperty(p.Key,out var e)||e.ValueKind!=JsonValueKind.String||!e.TryGetGuid(out var v)||v==Guid.Empty)continue;var parent=new ReplicaRow(p.Value,JsonSerializer.SerializeToElement(new{Id=v}),null,null,null);if(!present.Add(Key(parent)))continue;rows.Add(new DesktopReviewRow(parent,null,await replica.ReadRow(gym,parent.Table,parent.Key,ct),null,true));}}
   // Parent expansion can push the total past the limit, so it is checked again.
   if(rows.Count>50000)throw new OfflineRequestException(409,"سياق الدفعة يتجاوز حد المقارنة. لم تُعرض مراجعة جزئية.","offline_request_rejected");
   var queue=new DesktopSyncQueue(replica);var incoming=await queue.Dependencies(gym,batch,ct);
   // Pending local changes are grouped by transaction, and each group whose dependencies intersect
   // the incoming batch's adds one to intersect.
   foreach(var change in (await queue.Pending(gym,ct)).GroupBy(r=>r.Transaction)){var dependency=await queue.Dependencies(gym,new ReplicaBatch(Guid.Empty,change.Select(r=>r.Row).ToList()),ct);if(dependency.Intersects(incoming))intersect++;}
   await tx.CommitAsync(ct);
  }
  var compare=await cloud(rows.Select(r=>new ReplicaRowReference(r.Operation.Table,r.Operation.Key)).ToList(),ct);
  // The callback must return exactly one row per reference, and the next line pairs them by
  // position, so the order must match too.
  if(compare.Count!=rows.Count)throw new OfflineRequestException(503,"استجابة المقارنة غير مكتملة","offline_request_rejected");
  for(var i=0;i<rows.Count;i++)rows[i]=rows[i] with{Platform=compare[i]};
  // Any change to the rows, platform copies, direction or overlap count yields a different hex
  // digest, which Save compares.
  var revision=Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new{id,request=batch.Id,direction,rows,intersect},DesktopSyncService.Json)));
  return new(id,batch.Id,direction,revision,rows,batch.Rows.Count,intersect);
 }

 public async Task<Guid> Save(Guid gym,Guid actor,long id,DesktopReviewNote note,Func<List<ReplicaRowReference>,CancellationToken,Task<List<ReplicaRow>>> cloud,CancellationToken ct)
 {
  // Lengths are checked after trimming, and Attach stores the trimmed note, so both use the same
  // text.
  if(note.RequestId==Guid.Empty||string.IsNullOrWhiteSpace(note.Revision)||string.IsNullOrWhiteSpace(note.Note)||note.Note.Trim().Length<10||note.Note.Trim().Length>1000)throw new OfflineRequestException(400,"اكتب نتيجة المراجعة من 10 إلى 1000 حرف","offline_request_rejected");
  // The lock is held until Save returns, covering the duplicate check, the fresh preview and the
  // insert.
  await using var _=await TenantReplicaLock.Acquire(db,gym,ct,false);var connection=await replica.Connection(ct);
  // The query returns null when no review has this request Id yet. True means the same request was
  // already saved, so it returns without inserting again. False means the Id is already used by a
  // different review.
  await using(var q=new NpgsqlCommand("SELECT \"GymId\"=@gym AND \"ConflictId\"=@conflict AND \"ActorId\"=@actor AND \"Revision\"=@revision AND \"Note\"=@note FROM cloud.\"DesktopConflictReviews\" WHERE \"Id\"=@id",connection)){Attach(q,note,gym,id,actor);var mark=await q.ExecuteScalarAsync(ct);if(mark is true)return note.RequestId;if(mark is false)throw new OfflineRequestException(409,"مرجع المراجعة مستخدم لقرار آخر","offline_request_rejected");}
  var snapshot=await Preview(gym,id,cloud,ct);
  // A mismatch means something changed since the reviewer opened the comparison, so nothing is
  // saved.
  if(snapshot.Revision!=note.Revision)throw new OfflineRequestException(409,"تغيرت الدفعة أو بيانات الجهاز أو المنصة منذ فتح المقارنة. حدّث المراجعة قبل حفظ نتيجتها.","offline_request_rejected");
  await using var save=new NpgsqlCommand("INSERT INTO cloud.\"DesktopConflictReviews\"(\"Id\",\"GymId\",\"ConflictId\",\"ActorId\",\"Revision\",\"Note\",\"Snapshot\") VALUES(@id,@gym,@conflict,@actor,@revision,@note,@snapshot::jsonb)",connection);Attach(save,note,gym,id,actor);save.Parameters.AddWithValue("snapshot",JsonSerializer.Serialize(snapshot,DesktopSyncService.Json));await save.ExecuteNonQueryAsync(ct);return note.RequestId;
 }
 /// <summary>
 /// Maps a foreign-key property name in row data to the table that the referenced row is read from.
 /// </summary>
 static readonly Dictionary<string,string>Parents=new(){["MemberId"]="TenantGymMembers",["MembershipId"]="TenantMemberships",["TrainingPackageId"]="TenantTrainingPackages",["TrainerId"]="TenantTrainers",["ProductId"]="TenantProducts",["ShiftId"]="TenantCashShifts",["BranchId"]="GymBranches",["SaleId"]="TenantSales",["PurchaseId"]="TenantPurchases",["SupplierId"]="TenantSuppliers",["ExpenseId"]="TenantExpenses",["SettlementId"]="TenantCommissionSettlements",["EntryId"]="TenantCommissionEntries"};
 /// <summary>
 /// Key sorts key properties by name, so {Id:"a"} in TenantSales always gives "TenantSales:Id=a".
 /// </summary>
 static string Key(ReplicaRow r)=>r.Table+":"+string.Join(";",r.Key.EnumerateObject().OrderBy(p=>p.Name).Select(p=>p.Name+"="+p.Value.GetString()));static void Attach(NpgsqlCommand q,DesktopReviewNote n,Guid gym,long id,Guid actor){q.Parameters.AddWithValue("id",n.RequestId);q.Parameters.AddWithValue("gym",gym);q.Parameters.AddWithValue("conflict",id);q.Parameters.AddWithValue("actor",actor);q.Parameters.AddWithValue("revision",n.Revision);q.Parameters.AddWithValue("note",n.Note.Trim());}
}
