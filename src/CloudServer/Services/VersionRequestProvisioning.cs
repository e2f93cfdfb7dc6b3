using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CloudServer.Data;
using CloudServer.Helpers;
using CloudServer.Models.Dtos;
using Microsoft.EntityFrameworkCore.Storage;

namespace CloudServer.Services;

// The same class as in Services/TenantPaymentService.cs, which is not in the build yet (issue 11 brings it in):
// when that file joins, keep its copy and remove this file.
public static class VersionRequestProvisioning
{
    public record Lead(int Version, string Status, string? Hash, string? Result);
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public static string Hash(GymProvisionDto dto)
    {
        var secret = Environment.GetEnvironmentVariable("CLOUD_JWT_SECRET") ?? ConfigProvider.Config["Jwt:SecretKey"] ?? throw new InvalidOperationException("JWT key is required");
        return Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(JsonSerializer.Serialize(dto, Json))));
    }
    public static async Task<Lead?> Lock(CloudDb db, Guid id)
    {
        await using var cmd = db.Database.GetDbConnection().CreateCommand();
        cmd.Transaction = db.Database.CurrentTransaction!.GetDbTransaction();
        cmd.CommandText = "SELECT version, status, provision_hash, provision_result FROM public.showcase_leads WHERE id=@id FOR UPDATE";
        cmd.Parameters.Add(new Npgsql.NpgsqlParameter("id", id));
        await using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? new(r.GetInt32(0), r.GetString(1), r.IsDBNull(2)?null:r.GetString(2), r.IsDBNull(3)?null:r.GetString(3)) : null;
    }
    public static GymProvisionResultDto Replay(Lead lead) => JsonSerializer.Deserialize<GymProvisionResultDto>(lead.Result!, Json)!;
    public static async Task Link(CloudDb db, Guid id, Lead lead, string hash, GymProvisionResultDto result)
    {
        var json = JsonSerializer.Serialize(result, Json);
        await db.Database.ExecuteSqlInterpolatedAsync($"UPDATE public.showcase_leads SET status='Converted', converted_gym_id={result.Gym.Id}, provision_hash={hash}, provision_result={json}, version=version+1, updated_at=now() WHERE id={id}");
        var before = System.Text.Json.JsonSerializer.Serialize(new { status=lead.Status, version=lead.Version }, Json);
        var after = System.Text.Json.JsonSerializer.Serialize(new { status="Converted", version=lead.Version+1, gym=result.Gym.Id, owner=result.Owner.Id, subscription=result.Subscription.Id }, Json);
        var actor = CloudServer.Helpers.CurrentUser.GetUserId() ?? throw new InvalidOperationException("Missing actor identity");
        await db.Database.ExecuteSqlInterpolatedAsync($"INSERT INTO public.showcase_lead_audit (lead_id, actor_id, before_data, after_data) VALUES ({id}, {actor}, CAST({before} AS jsonb), CAST({after} AS jsonb))");
    }
}
