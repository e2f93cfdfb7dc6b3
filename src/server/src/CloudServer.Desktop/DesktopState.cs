/*
 * Keeps this installation's licence state as a JSON record signed with HMAC-SHA256, stored in a
 * primary file and an ".anchor" copy, and turns it into a status that says whether writes are
 * allowed. The constructor reads both copies, keeps the newer one and saves at once. Activate,
 * Block, RequireRecovery and CompleteRecovery each replace the immutable record under the gate
 * lock and then call Save. Status runs its checks in a fixed order, and the first check that
 * matches decides the mode.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace CloudServer.Desktop;
public sealed record DesktopActivateRequest(string ActivationCode);
public record DesktopLicenseStatus(string Mode, bool CanWrite, DateTime TrialStartedAt, DateTime TrialEndsAt, DateTime? LicenseEndsAt, DateTime? VerifyBy, Guid? GymId, string? Reason);
public record DesktopStateData(DateTime TrialStartedAt, DateTime LastSeenAt, string Fingerprint, string? LeaseToken, string? BlockReason=null, bool RecoveryPending=false, bool StateRecoveryRequired=false, long Revision=0, Guid? TransferRequestId=null, string? TransferFromFingerprint=null);
public sealed class DesktopState{
 readonly object gate=new();
 readonly string path;
 readonly byte[] key;
 readonly string fingerprint;
 readonly string publicKey;
 DesktopStateData data;
 public DesktopState(string path, string secret, string fingerprint, string publicKey, DateTime now, bool existingInstallation=false){
  // The secret becomes the HMAC key through FromHexString, so it must also be valid hex with an
  // even number of digits, or the constructor throws.
  if(secret.Length<64||fingerprint.Length!=64)throw new InvalidOperationException("Invalid desktop installation identity");
  this.path=path;key=Convert.FromHexString(secret);this.fingerprint=fingerprint;this.publicKey=publicKey;
  var anchorPath=path+".anchor";
  var primary=File.Exists(path)?Read(path,now):null;var anchor=File.Exists(anchorPath)?Read(anchorPath,now):null;
  // The higher Revision wins, and on a tie the later LastSeenAt wins: primary 7 against anchor 8
  // picks the anchor. If either copy fails Read, the constructor throws instead of using the other
  // copy. With no files at all, an existing installation gets an epoch trial start and
  // StateRecoveryRequired, so it cannot start a fresh trial.
  if(primary is not null)data=anchor is not null&&(anchor.Revision>primary.Revision||(anchor.Revision==primary.Revision&&anchor.LastSeenAt>primary.LastSeenAt))?anchor:primary;
  else data=anchor??new DesktopStateData(existingInstallation?DateTime.UnixEpoch:now,now,fingerprint,null,null,false,existingInstallation);
  // Every construction raises Revision and rewrites both copies.
  Save();
 }
 /// <summary>
 /// Revision is incremented with checked arithmetic, so overflow throws. Each temporary file is
 /// flushed to disk before it is moved into place. The anchor is replaced before the primary, so an
 /// interruption between the two moves leaves the anchor with the higher revision, which the
 /// constructor then prefers.
 /// </summary>
 void Save(){data=data with{Revision=checked(data.Revision+1)};Directory.CreateDirectory(Path.GetDirectoryName(path)!);var json=JsonSerializer.Serialize(data);var tmp=path+".new";File.WriteAllText(tmp,json+"\n"+Convert.ToHexString(HMACSHA256.HashData(key,Encoding.UTF8.GetBytes(json))));using(var s=new FileStream(tmp,FileMode.Open,FileAccess.ReadWrite,FileShare.None))s.Flush(true);var anchor=path+".anchor";var anchorTmp=anchor+".new";File.Copy(tmp,anchorTmp,true);using(var s=new FileStream(anchorTmp,FileMode.Open,FileAccess.ReadWrite,FileShare.None))s.Flush(true);File.Move(anchorTmp,anchor,true);File.Move(tmp,path,true);if(!OperatingSystem.IsWindows()){File.SetUnixFileMode(path,UnixFileMode.UserRead|UnixFileMode.UserWrite);File.SetUnixFileMode(path+".anchor",UnixFileMode.UserRead|UnixFileMode.UserWrite);}}
 /// <summary>
 /// While a transfer is pending, the stored token is checked against the source device's
 /// fingerprint instead of this one's.
 /// </summary>
 public OfflineLease? Lease(DateTime now){lock(gate) return data.LeaseToken==null?null:OfflineLeasePolicy.Verify(data.LeaseToken,publicKey,data.TransferFromFingerprint??fingerprint,now);}
 public bool NeedsDeviceTransfer{get{lock(gate) return data.TransferRequestId is not null;}}
 public Guid? TransferRequestId{get{lock(gate) return data.TransferRequestId;}}
 public bool NeedsStateRecovery{get{lock(gate) return data.StateRecoveryRequired;}}
 public string? Token{get{lock(gate)return data.LeaseToken;}}
 /// <summary>
 /// A transfer activation must carry the same InstallationId and GymId as the source lease. Success
 /// clears the block, the transfer fields and StateRecoveryRequired, but leaves RecoveryPending as
 /// it was.
 /// </summary>
 public void Activate(string token,DateTime now){var lease=OfflineLeasePolicy.Verify(token,publicKey,fingerprint,now)??throw new InvalidOperationException("مفتاح الترخيص غير صالح لهذا الجهاز أو منتهي");if(now>=lease.ExpiresAt||now>=lease.VerifyBy)throw new InvalidOperationException("مفتاح الترخيص غير صالح لهذا الجهاز أو منتهي");if(data.TransferRequestId is not null){var old=Lease(now)??throw new InvalidOperationException("ترخيص النقل لا يطابق تثبيت وصالة المصدر");if(old.InstallationId!=lease.InstallationId||old.GymId!=lease.GymId)throw new InvalidOperationException("ترخيص النقل لا يطابق تثبيت وصالة المصدر");}lock(gate){data=data with{LeaseToken=token,LastSeenAt=now,BlockReason=null,TransferRequestId=null,TransferFromFingerprint=null,StateRecoveryRequired=false};Save();}}
 public void Block(string reason){lock(gate){data=data with{BlockReason=reason};Save();}}
 public void RequireRecovery(){lock(gate){data=data with{RecoveryPending=true};Save();}}
 public void CompleteRecovery(){lock(gate){data=data with{RecoveryPending=false};Save();}}
 public DesktopLicenseStatus Status(DateTime now){lock(gate){var trialEnds=OfflineLeasePolicy.TrialDeadline(data.TrialStartedAt);var lease=Lease(now);
  if(data.TransferRequestId is not null)return S("device-transfer-required",false,data.BlockReason??"استُعيدت نسخة على تثبيت جديد. سجل الدخول بحساب المالك وانقل الترخيص عبر الإنترنت، ثم أكمل استرداد المزامنة قبل العمل.");
  if(data.StateRecoveryRequired)return S("state-recovery-required",false,"حالة ترخيص هذا التثبيت مفقودة. البيانات محفوظة؛ استعد ملف الحالة أو فعّل مفتاح الصالة نفسها دون بدء تجربة جديدة.");
  // Allows five minutes of clock drift: with LastSeenAt at 10:00, a time of 9:56 passes and 9:54
  // fails. This check runs before LastSeenAt is raised, so the stored value never moves backward.
  if(now<data.LastSeenAt.AddMinutes(-5))return S("clock-error",false,"وقت الجهاز أقدم من آخر تشغيل. صحّح الساعة ثم تحقق من الترخيص.");
  // Reading the status writes to disk whenever the time has moved forward.
  if(now>data.LastSeenAt){data=data with{LastSeenAt=now};Save();}
  // Once a token is stored, the trial branch is never reached, even if the lease is invalid or
  // expired.
  if(data.LeaseToken!=null){if(data.BlockReason!=null)return S("blocked",false,data.BlockReason);
   if(lease==null)return S("invalid",false,"تعذر التحقق من توقيع الترخيص");
   if(now>=lease.ExpiresAt)return S("expired",false,"انتهى الترخيص. البيانات محفوظة ويمكن قراءتها وتصديرها.");
   if(now>=lease.VerifyBy)return S("verification-required",false,"حان موعد التحقق من اشتراك المنصة. اتصل بالإنترنت للتحقق.");
   if(data.RecoveryPending)return S("recovery-required",false,"استُعيدت نسخة سابقة. اتصل بالإنترنت لإكمال استرداد المزامنة قبل إضافة عمليات جديدة.");
   return S("licensed",true);
  }
  return now<trialEnds?S("trial",true):S("trial-expired",false,"انتهت التجربة لمدة شهر. أدخل مفتاح ترخيص صالة مشتركة بالمنصة.");
  // Captures trialEnds and lease, so every returned status carries the trial dates, and the lease
  // dates are null when no lease verifies.
  DesktopLicenseStatus S(string mode,bool write,string? reason=null)=>new(mode,write,data.TrialStartedAt,trialEnds,lease?.ExpiresAt,lease?.VerifyBy,lease?.GymId,reason);
 }}
 DesktopStateData Read(string file,DateTime now)
 {
  var raw=File.ReadAllText(file).Split('\n');
  // The file must be exactly two lines: the JSON, then 64 hex digits of its HMAC. A trailing
  // newline therefore fails the check. FixedTimeEquals compares the bytes in constant time.
  if(raw.Length!=2||!Regex.IsMatch(raw[1],"^[a-fA-F0-9]{64}$")||!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(raw[1]),HMACSHA256.HashData(key,Encoding.UTF8.GetBytes(raw[0]))))throw new InvalidOperationException("Desktop licence state was altered; restore the installation licence state");
  var state=JsonSerializer.Deserialize<DesktopStateData>(raw[0])??throw new InvalidOperationException("Invalid desktop licence state");
  if(state.Fingerprint!=fingerprint)throw new InvalidOperationException("Desktop installation belongs to another device");
  // The transfer id and source fingerprint must be set together. An empty Guid is rejected, and a
  // pending transfer must hold a token that verifies against the source fingerprint at the current
  // time.
  if((state.TransferRequestId is null)==(state.TransferFromFingerprint is not null)||state.TransferRequestId==Guid.Empty||(state.TransferRequestId is not null&&(state.LeaseToken is null||OfflineLeasePolicy.Verify(state.LeaseToken,publicKey,state.TransferFromFingerprint!,now)==null)))throw new InvalidOperationException("Invalid protected device transfer state");
  return state;
 }
}
