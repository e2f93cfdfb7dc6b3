/*
 * Signs and checks HMAC proofs on desktop requests to the offline API. Sign runs on the client: it
 * hashes the method, path and query, Unix time, a fresh GUID nonce and a SHA-256 of the body, and
 * adds the result as headers. Middleware lets activation through once it carries a proof key
 * envelope. It sends every other offline request through Verify, which checks the licence token,
 * recomputes the proof with the key opened from the installation's stored envelope, and records
 * the nonce to refuse replays.
 */
using System.Security.Cryptography;
using CloudServer.Data;
using CloudServer.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;
using Npgsql;
using static CloudServer.Desktop.OfflineLicensingService;
namespace CloudServer.Desktop;
public static class DesktopDeviceProof
{
 /// <summary>
 /// The client's key is an HMAC keyed by the secret over a fixed label; the key Verify opens from
 /// the envelope must equal it for proofs to match.
 /// </summary>
 public static byte[] Key(string secret)
 => HMACSHA256.HashData(System.Text.Encoding.UTF8.GetBytes(secret), System.Text.Encoding.UTF8.GetBytes("cgym-desktop-v1:request-proof"));
 /// <summary>
 /// Sign and Verify both build this exact newline-joined text with an uppercase hex body hash, so
 /// any change to field order, separator or hex case must hold on both sides.
 /// </summary>
 private static byte[] Message(string method, string route, string timestamp, string nonce, byte[] body)
 => System.Text.Encoding.UTF8.GetBytes(method+"\n"+route+"\n"+timestamp+"\n"+nonce+"\n"+Convert.ToHexString(SHA256.HashData(body)));
 public static async Task Sign(HttpRequestMessage request,string secret,CancellationToken ct)
 {
  // Invariant culture keeps the seconds as plain digits for long.TryParse in Verify.
  var timestamp=DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
  var nonce=Guid.NewGuid().ToString();
  // With no content, the hash of zero bytes is signed, matching an empty body on the server.
  var body=request.Content==null?Array.Empty<byte>():await request.Content.ReadAsByteArrayAsync(ct);
  request.Headers.Add("X-CGYM-Device-Time",timestamp);
  request.Headers.Add("X-CGYM-Device-Nonce",nonce);
  request.Headers.Add("X-CGYM-Device-Proof",Convert.ToHexString(HMACSHA256.HashData(Key(secret),Message(request.Method.Method,request.RequestUri!.PathAndQuery,timestamp,nonce,body))));
 }
 public static async Task Verify(CloudDb db,LicenseSigner signer,HttpRequest request,CancellationToken ct)
 {
  var timestamp=request.Headers["X-CGYM-Device-Time"].ToString();
  var nonce=request.Headers["X-CGYM-Device-Nonce"].ToString();
  var signature=request.Headers["X-CGYM-Device-Proof"].ToString();
  var token=request.Headers["X-License-Token"].ToString();
  // These are cheap checks before any database work. For example, a request stamped 1000 passes
  // while server time is 700 to 1300, and 64 hex characters hold a 32-byte HMAC.
  if(token.Length>32768||!long.TryParse(timestamp,out var time)||time<DateTimeOffset.UtcNow.ToUnixTimeSeconds()-300||time>DateTimeOffset.UtcNow.ToUnixTimeSeconds()+300||!Guid.TryParse(nonce,out var nonceId)||signature.Length!=64)
   throw new OfflineRequestException(401,"Device request proof is required","device_proof_required");
  var claims=signer.VerifyToken(token);
  // Null claims fail the audience comparison, so the subject is read only from verified claims.
  if(claims?.Value<string>("aud")!="cgym-desktop-v1"||!Guid.TryParse(claims.Value<string>("sub"),out var installation))
   throw new OfflineRequestException(401,"Invalid licence","license_invalid");
  var envelope=await db.Database.SqlQueryRaw<ProofEnvelope>("SELECT \"Envelope\" FROM cloud.\"DesktopInstallationKeys\" WHERE \"InstallationId\"={0}",installation).ToListAsync(ct);
  // Zero rows and several rows are both rejected.
  if(envelope.Count!=1)throw new OfflineRequestException(401,"Device installation proof is missing","device_proof_required");
  // Buffering lets the body be read here and rewound below for the endpoint.
  request.EnableBuffering();
  using var body=new MemoryStream();
  var buffer=new byte[81920];int read;
  while((read=await request.Body.ReadAsync(buffer,ct))>0)
  {
   // This caps the body at 32 MiB even when Content-Length is absent.
   if(body.Length+read>33554432L)throw new OfflineRequestException(413,"Sync request is too large","offline_request_rejected");
   await body.WriteAsync(buffer.AsMemory(0,read),ct);
  }
  request.Body.Position=0;
  byte[] provided;
  // Length is already 64, so only non-hex characters fail here.
  try{provided=Convert.FromHexString(signature);}catch(FormatException){throw new OfflineRequestException(401,"Invalid request proof","offline_request_rejected");}
  var key=signer.OpenDeviceProofKey(envelope[0].Envelope);
  // QueryString includes its leading '?', matching the client's PathAndQuery.
  var expectedBytes=HMACSHA256.HashData(key,Message(request.Method,request.Path+request.QueryString,timestamp,nonce,body.ToArray()));
  if(!CryptographicOperations.FixedTimeEquals(expectedBytes,provided))
   throw new OfflineRequestException(401,"Invalid request proof","offline_request_rejected");
  // Nonces are stored only after the proof matches.
  var connection=(NpgsqlConnection)db.Database.GetDbConnection();
  if(connection.State!=System.Data.ConnectionState.Open)await connection.OpenAsync(ct);
  // Old nonces for this installation are purged first; a repeated nonce hits the conflict, returns
  // no row and makes ExecuteScalar yield null.
  await using var unique=new NpgsqlCommand("DELETE FROM cloud.\"DesktopRequestNonces\" WHERE \"InstallationId\"=@installation AND \"SeenAt\"<now()-interval '10 minutes';INSERT INTO cloud.\"DesktopRequestNonces\"(\"InstallationId\",\"Nonce\") VALUES(@installation,@nonce) ON CONFLICT DO NOTHING RETURNING 1",connection);
  unique.Parameters.AddWithValue("installation",installation);unique.Parameters.AddWithValue("nonce",nonceId);
  if(await unique.ExecuteScalarAsync(ct)==null)throw new OfflineRequestException(409,"Device request was replayed","offline_request_rejected");
 }
 public static async Task Middleware(HttpContext context,RequestDelegate next)
 {
  var path=context.Request.Path.Value??"";
  if(!path.StartsWith("/cloud-api/offline/",StringComparison.OrdinalIgnoreCase)){await next(context);return;}
  // A missing length compares false and is left to Verify's limit.
  if(context.Request.ContentLength>33554432L){context.Response.StatusCode=StatusCodes.Status413PayloadTooLarge;return;}
  // Activation supplies the proof key envelope, so it cannot carry a proof yet.
  if(path.Equals("/cloud-api/offline/activate",StringComparison.OrdinalIgnoreCase))
  {
   if(!context.Request.HasJsonContentType()){context.Response.StatusCode=StatusCodes.Status415UnsupportedMediaType;return;}
   context.Request.EnableBuffering();OfflineActivationRequest? authoritativeRequest;
   try{authoritativeRequest=await context.Request.ReadFromJsonAsync<OfflineActivationRequest>(context.RequestAborted);}
   catch(JsonException){context.Response.StatusCode=400;return;}
   // Rewinding lets the endpoint bind the same JSON again.
   context.Request.Body.Position=0;
   if(string.IsNullOrEmpty(authoritativeRequest?.ProofKeyEnvelope)){context.Response.StatusCode=400;await context.Response.WriteAsJsonAsync(new{error="Device proof key is required"});return;}
   await next(context);return;
  }
  try
  {
   await Verify(context.RequestServices.GetRequiredService<CloudDb>(),context.RequestServices.GetRequiredService<LicenseSigner>(),context.Request,context.RequestAborted);
   await next(context);
  }
  catch(OfflineRequestException error)
  {context.Response.StatusCode=error.Status;await context.Response.WriteAsJsonAsync(new{error=error.Message,code=error.Code});}
 }
}
