/*
 * Records a reply on a support ticket as one idempotent, versioned step. Reply checks the input,
 * then takes a per-ticket lock inside a transaction. It then either replays an earlier reply that
 * used the same request id, or checks the ticket version, adds the message, bumps the version and
 * writes an audit entry before committing. Hash fingerprints each request so that replays can be
 * matched.
 */
using CloudServer.Data;
using CloudServer.Models.Entities;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace CloudServer.Services;
public record SupportReplyDto(Guid RequestId, [Required][MaxLength(4000)] string Body, int Version, string? Status=null);
public sealed class SupportWorkflow(CloudDb db)
{
    /// <summary>
    /// The hex SHA-256 of the value's JSON, so equal field values in the same order give equal
    /// hashes.
    /// </summary>
    public static string Hash(object value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value))));
    public async Task<ReplyResult> Reply(Guid gym, Guid ticketId, Guid actor, bool platform, bool manager, SupportReplyDto dto)
    {
        if(dto.RequestId==Guid.Empty||string.IsNullOrWhiteSpace(dto.Body)||dto.Status is not(null or"Open" or"InProgress"or"WaitingCustomer"or"Resolved"))return new(400,null,null,"اكتب نص الرد واختر حالة صالحة");
        // Only platform callers may set InProgress or WaitingCustomer; other callers may still
        // send null, Open or Resolved.
        if(!platform&&dto.Status is"InProgress"or"WaitingCustomer")return new(403,null,null,"تحديث حالة المعالجة لفريق المنصة");
        await using var tx=await db.Database.BeginTransactionAsync();
        // This transaction-scoped Postgres lock, keyed on the ticket, serialises concurrent
        // replies so the version check and increment below can't interleave; it is released at
        // commit or rollback.
        await db.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtext({"support:"+ticketId}))");
        var ticket=await db.TenantSupportTickets.SingleOrDefaultAsync(t=>t.Id==ticketId&&t.GymId==gym&&!t.IsDeleted&&(manager||t.CreatedBy==actor));
        if(ticket is null)return new(404);
        var hash=Hash(new { gym, ticketId, actor, platform, Body=dto.Body.Trim(), dto.Status });
        var existing=await db.TenantSupportMessages.IgnoreQueryFilters().SingleOrDefaultAsync(m=>m.Id==dto.RequestId);
        // The same gym and hash means a retry, so the reply returns 200 with the original message
        // id. The body is trimmed before hashing, so extra whitespace still matches.
        if(existing is not null)
        return existing.GymId==gym&&existing.RequestHash==hash?new(200,existing.Id,ticket.Version):new(409,null,null,"معرّف الرد مستخدم لعملية مختلفة");
        // The client must send the version it last saw; for example, a ticket at 3 with
        // dto.Version 2 gives 409.
        if(dto.Version!=ticket.Version)return new(409,null,null,"يوجد رد أحدث؛ حدّث التذكرة قبل الرد");
        // A resolved ticket accepts a reply only when that reply sets the status to Open.
        if(ticket.Status=="Resolved"&&dto.Status!="Open")return new(409,null,null,"أعد فتح التذكرة عند الحاجة قبل إضافة رد");
        var message=new TenantSupportMessage{Id=dto.RequestId,GymId=gym,TicketId=ticketId,ActorId=actor,FromPlatform=platform,Body=dto.Body.Trim(),RequestHash=hash};db.TenantSupportMessages.Add(message);
        if(dto.Status!=null)ticket.Status=dto.Status;
        ticket.Version++;
        ticket.UpdatedAt=DateTime.UtcNow;
        db.AuditLogs.Add(new(){GymId=gym,ActorUserId=actor,ActorScope=platform?"super_admin":"gym_owner",Action="support.reply",Target="support-ticket",TargetId=ticketId,AfterJson=JsonSerializer.Serialize(new{message.Id,ticket.Status})});
        await db.SaveChangesAsync();await tx.CommitAsync();
        return new(200,message.Id,ticket.Version);
    }
    public record ReplyResult(int Status,Guid? MessageId=null,int? Version=null,string? Error=null);
}
