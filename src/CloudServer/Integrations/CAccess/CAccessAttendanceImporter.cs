/*
 * Pulls gate access events from the cAccess API page by page and records them as gate events and
 * attendance logs for one gym. Each batch reads the saved cursor and fetches a page. It then takes
 * the tenant lock, a transaction and a Postgres advisory lock, and re-reads the checkpoint to
 * detect a concurrent run. New events are inserted, and unlinked events are later matched to
 * members. Each newly linked granted event adds one attendance log, committed together with the
 * advanced cursor.
 */
using System.Security.Cryptography;
using System.Text;
using CloudServer.Data;
using CloudServer.Desktop;
using CloudServer.Models.Entities;
using Microsoft.EntityFrameworkCore;
namespace CloudServer.Integrations.CAccess;

public class CAccessAttendanceImporter
{
    private CAccessApiClient client;
    private CAccessSettings settings;
    private DesktopState? desktop;
    public CAccessAttendanceImporter(CAccessApiClient client, CAccessSettings settings, DesktopState? desktop = null){this.client=client;this.settings=settings;this.desktop=desktop;}
    public async Task Import(CloudDb db,CancellationToken ct)
    {
        // The checkpoint is keyed by a hash of URL, site and token, so changing any of them starts
        // from a null cursor.
        var accountKey=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{settings.BaseUrl}|{settings.SiteCode}|{settings.Token}")));
        // At most 20 pages per call; the rest waits for the next call.
        for(var batch=0; batch<20;batch=batch+1){
            var checkpoint=await db.TenantGateCheckpoints.AsNoTracking().SingleOrDefaultAsync(x=>x.GymId==settings.GymId && x.AccountKey==accountKey,ct);
            var page=await client.Events(checkpoint?.Cursor,ct);
            if(page.Data==null)throw new InvalidOperationException("cAccess events response has no data");
            await using var gymLock=await TenantReplicaLock.Acquire(db,settings.GymId,ct,false);
            // In read-only desktop mode it returns before writing; the lock is released by the
            // using.
            if(desktop!=null && !desktop.Status(DateTime.UtcNow).CanWrite)return;
            await using var tx=await db.Database.BeginTransactionAsync(ct);
            // This lock lasts until commit or rollback and serializes importers of the same gym.
            await db.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtext({"caccess-events:"+settings.GymId}))",ct);
            var state=await db.TenantGateCheckpoints.SingleOrDefaultAsync(x=>x.GymId==settings.GymId && x.AccountKey==accountKey,ct);
            if(state==null){state=new TenantGateCheckpoint{GymId=settings.GymId,AccountKey=accountKey};db.TenantGateCheckpoints.Add(state);}
            // If another run moved the cursor since this page was fetched, the work is discarded
            // and retried with the fresh cursor, using up one of the 20 batches.
            if(state.Cursor!=checkpoint?.Cursor){await tx.RollbackAsync(ct);db.ChangeTracker.Clear();continue;}
            var ids=page.Data.Select(e=>e.Id).Distinct().ToList();
            var existing=await db.TenantGateEvents.Where(e=>e.GymId==settings.GymId&&e.SiteCode==settings.SiteCode&&ids.Contains(e.EventId)).ToListAsync(ct);
            var map=existing.ToDictionary(e=>e.EventId);
            foreach(var raw in page.Data)
            {
                // One invalid event throws and aborts the whole batch, so the cursor is not
                // advanced.
                if(raw.SiteCode!=settings.SiteCode||string.IsNullOrWhiteSpace(raw.Id)||raw.Id.Length>128||raw.EventTime==default||(raw.Type!="access.granted"&&raw.Type!="access.denied"))throw new InvalidOperationException("Invalid cAccess event identity, site or decision");
                map.TryGetValue(raw.Id,out var ev);
                // Already linked events are skipped so no second attendance log is written.
                if(ev?.MemberId!=null)continue;
                if(raw.ExternalMemberId?.Length>128)throw new InvalidOperationException("Invalid cAccess external identity length");
                // A member is set only when the ID parses as a Guid naming a non-deleted member of
                // this gym.
                Guid? member=Guid.TryParse(raw.ExternalMemberId,out var parsed)&&await db.TenantMembers.AnyAsync(m=>m.Id==parsed&&m.GymId==settings.GymId&&!m.IsDeleted,ct)?parsed:null;
                if(ev!=null&&member==null)continue;
                var isNew=ev==null;
                // Parsable IDs are stored in the Guid's text form so the text comparison in the
                // backfill query can match them.
                if(ev==null){ev=new TenantGateEvent{GymId=settings.GymId,VisitBranchId=settings.BranchId,SiteCode=raw.SiteCode,EventId=raw.Id,ExternalMemberId=Guid.TryParse(raw.ExternalMemberId,out var egm)?egm.ToString():raw.ExternalMemberId,Type=raw.Type,EventTime=raw.EventTime.ToUniversalTime(),DeviceName=raw.DeviceName,DecisionReason=raw.DecisionReason};}
                ev.MemberId=member;
                if(isNew){db.TenantGateEvents.Add(ev);map[raw.Id]=ev;}
                if(member!=null&&raw.Type=="access.granted")db.TenantAttendanceLogs.Add(new TenantAttendanceLog{GymId=settings.GymId,MemberId=member.Value,VisitBranchId=ev.VisitBranchId,CheckedInAt=ev.EventTime,Source="gate",Notes="cAccess: "+raw.Id});
            }
            // Backfills up to 200 of the oldest unlinked events whose external ID now matches a
            // member, such as one created after the event.
            var unresolved=await db.TenantGateEvents.Where(e=>e.GymId==settings.GymId&&e.MemberId==null&&!e.IsDeleted&&db.TenantMembers.Any(m=>m.GymId==settings.GymId&&!m.IsDeleted&&m.Id.ToString()==e.ExternalMemberId)).OrderBy(e=>e.EventTime).Take(200).ToListAsync(ct);
            foreach(var ev in unresolved){
                if(ev.MemberId!=null)continue;
                Guid member;
                if(!Guid.TryParse(ev.ExternalMemberId,out member)||!await db.TenantMembers.AnyAsync(m=>m.Id==member&&m.GymId==settings.GymId&&!m.IsDeleted,ct))continue;
                ev.MemberId=member;
                if(ev.Type=="access.granted")db.TenantAttendanceLogs.Add(new TenantAttendanceLog{GymId=settings.GymId,MemberId=member,VisitBranchId=ev.VisitBranchId,CheckedInAt=ev.EventTime,Source="gate",Notes="cAccess: "+ev.EventId});
            }
            // The if covers only the cursor; UpdatedAt, save and commit always run.
            if(page.NextCursor!=null)state.Cursor=page.NextCursor;state.UpdatedAt=DateTime.UtcNow;await db.SaveChangesAsync(ct);await tx.CommitAsync(ct);db.ChangeTracker.Clear();
            // A null next cursor means the feed is drained.
            if(page.NextCursor==null)return;
        }
    }
}
