/*
 * Manages a per-user device credential: a one-time business token is exchanged for a device key
 * and emergency secret. Both are kept only as DPAPI-protected Base64 in the shared Config object
 * and are wiped when the server rejects them. Every credential write runs under one lock and bumps
 * a generation counter, so callers that took a Snapshot before an API call can compare generations
 * afterward and discard stale results. Enrollment runs one at a time through a semaphore and is
 * retried by a background loop with doubling delays. Changed asks callers to persist, Enrolled
 * reports a new device, and Rejected fires once until ResetRejected.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GalteZa;

/// <summary>
/// v3.3 단말 인증. 전략:
///  - 발급 API는 업무 토큰으로 device_key를 1회 받는다.
///  - 원문은 DPAPI(CurrentUser)로만 config에 저장 → 디스크 탈취 단독으로는 무력.
///  - 갱신·해지 모두 revoked 응답을 신뢰 채널로 삼아 자가 일소.
///  - 쓰기는 전부 lock; API 호출 도중 자격을 교체하는 호출자는
///    Generation 스냅샷을 비교해 stale 응답을 버린다.
/// </summary>
public static class DeviceAuth
{
    /// <summary>
    /// Mixed into every DPAPI call, so a stored blob only decrypts with this same entropy under the
    /// same Windows user.
    /// </summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ObneTra.GalteZa.device.v1");
    static readonly object Lock = new();
    /// <summary>
    /// Holds 0 or 1 and is set with Interlocked.Exchange in CheckRejected, so Rejected fires once
    /// until ResetRejected clears it.
    /// </summary>
    static int _rejectedOnce;
    static int _generation;                   // 모든 자격 전환마다 증가
    static readonly SemaphoreSlim EnrollGate = new(1, 1);   // 발급 단일 비행

    /// <summary>자격이 HTTP 응답 경로를 통해 '거부'당했을 때(revoked/invalid_key).
    /// 어떤 스레드에서도 발사됩니다.</summary>
    public static event Action<string>? Rejected;
    /// <summary>자격 전환(거부로 인한 일소 포함) 후 호출자가 설정·토큰을 디스크에 반영하도록 알림.</summary>
    public static event Action? Changed;
    /// <summary>발급이 새로 성공했을 때.</summary>
    public static event Action? Enrolled;

    /// <summary>
    /// Uses a volatile read so threads outside the lock see the latest increment. A value taken in
    /// Snapshot that no longer matches means some credential change happened in between.
    /// </summary>
    public static int Generation => Volatile.Read(ref _generation);

    /// <summary>
    /// Empty input yields empty output rather than a blob, which matches Unprotect reading empty as
    /// no credential.
    /// </summary>
    static string Protect(string s)
        => s.Length == 0 ? "" : Convert.ToBase64String(
            ProtectedData.Protect(Encoding.UTF8.GetBytes(s), Entropy, DataProtectionScope.CurrentUser));

    static string Unprotect(string b64)
    {
        if (string.IsNullOrEmpty(b64)) return "";
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(b64), Entropy, DataProtectionScope.CurrentUser)); }
        catch { return ""; }   // 다른 PC/계정의 config → 빈 값(단말 재발급)
    }

    // 파일/네트워크에서 들어온 값도 43자 키 구조가 아니면 신뢰하지 않는다
    static bool KeyShape(string k) => k.Length == 43;

    public static string DeviceKey(Config c) => Unprotect(c.DeviceKeyEnc);
    public static string SosSecret(Config c) => Unprotect(c.SosSecretEnc);
    /// <summary>
    /// A device exists only if decryption succeeds and yields exactly 43 characters. Undecryptable
    /// or malformed values read as unenrolled, so EnrollAsync and the loop will enroll again.
    /// </summary>
    public static bool HasDevice(Config c) => KeyShape(DeviceKey(c));

    /// <summary>호출 시작 시 찍어 둔 세대 + 그 시점의 키/토큰.</summary>
    public static (int gen, string deviceKey, string token) Snapshot(Config c)
    {
        // Every writer increments the generation inside this same lock, so the three values read
        // here always belong to one generation.
        lock (Lock) return (Generation, DeviceKey(c), c.ApiToken);
    }

    public static void ClearDevice(Config c)
    {
        lock (Lock)
        {
            c.DeviceKeyEnc = ""; c.SosSecretEnc = ""; c.DeviceId = 0;
            c.EnrollNonce = "";                 // 다음 발급은 새 멱등 키
            Interlocked.Increment(ref _generation);
        }
        // Handlers run after the lock is released. Their exceptions are swallowed, so a failing
        // subscriber does not reach the caller.
        try { Changed?.Invoke(); } catch { }
    }

    /// <summary>업무 토큰 교체(=회사 전환) 시 단말도 함께 교체: 이전 회사의 device_key를
    /// 원자적으로 일소하고 세대를 올린다.</summary>
    public static void SwitchCompany(Config c, int companyId, string companyName,
                                     string token, string matchMethod)
    {
        lock (Lock)
        {
            c.DeviceKeyEnc = ""; c.SosSecretEnc = ""; c.DeviceId = 0;
            c.EnrollNonce = "";
            c.CompanyId = companyId; c.CompanyName = companyName;
            c.ApiToken = token; c.MatchMethod = matchMethod;
            Interlocked.Increment(ref _generation);
            // Saving inside the lock means no enrollment commit can land between the in-memory
            // switch and the disk write.
            c.SaveAtomic();
        }
        try { Changed?.Invoke(); } catch { }
    }

    /// <summary>시작 시 정규화: 단말이 있으면 업무 토큰은 디스크에서 제거하고
    /// EnrollNonce도 함께 폐기한다.</summary>
    public static void Normalize(Config c)
    {
        lock (Lock)
            if (HasDevice(c) && c.ApiToken.Length > 0) { c.ApiToken = ""; c.EnrollNonce = ""; c.SaveAtomic(); }
    }

    static string NewNonce()
    {
        var b = new byte[16];
        using var g = RandomNumberGenerator.Create();
        g.GetBytes(b);
        // 16 random bytes become 32 lowercase hex characters, which is the length EnrollAsync
        // requires of a stored nonce.
        return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
    }

    public static async Task<bool> EnrollAsync(Config cfg, SystemInfo si)
    {
        // Fast path that skips the semaphore when a device is already stored.
        if (HasDevice(cfg)) return true;
        await EnrollGate.WaitAsync();
        try
        {
            if (HasDevice(cfg)) return true;            // 대기 중 다른 호출이 성공
            if (cfg.CompanyId <= 0 || cfg.ApiToken.Length == 0) return false;
            string nonce; EnrollResult? r;
            string token; int company; int gen;
            lock (Lock)                                 // 회사 전환과 섞이지 않도록 nonce·토큰·회사·세대를 한 번에 읽는다
            {
                // The nonce is persisted before the request, so a later retry reuses the same
                // idempotency key. If that save fails, the nonce is cleared and enrollment aborts.
                if (cfg.EnrollNonce.Length != 32)       // 저장된 값도 32자리만 수용
                { cfg.EnrollNonce = NewNonce(); if (!cfg.SaveAtomic()) { cfg.EnrollNonce = ""; return false; } }
                nonce = cfg.EnrollNonce;
                token = cfg.ApiToken; company = cfg.CompanyId;
                gen = Generation;
            }
            // Awaited outside the lock so other credential operations are not blocked during the
            // network call.
            r = await ApiClient.EnrollAsync(cfg, si, nonce, token);
            if (r == null) return false;

            lock (Lock)
            {
                // If the generation, token or company changed while the request was in flight, the
                // response belongs to an outdated state and is dropped without storing anything.
                if (gen != Generation || cfg.ApiToken != token || cfg.CompanyId != company) return false;
                if (!r.Ok)
                {
                    // nonce_used → 폐기해서 다음 주기에 새 nonce로 발급한다.
                    if (r.Error == "nonce_used") { cfg.EnrollNonce = ""; cfg.SaveAtomic(); }
                    return false;
                }
                if (r.CompanyId != company || r.DeviceId <= 0
                    || !KeyShape(r.DeviceKey) || !KeyShape(r.SosSecret)) return false;  // 구조 이상 → 저장 금지
                var encKey = Protect(r.DeviceKey);
                var encSos = Protect(r.SosSecret);
                if (Unprotect(encKey) != r.DeviceKey || Unprotect(encSos) != r.SosSecret) return false; // DPAPI 왕복 검증
                // 원자적 커밋: 디스크 저장 실패 시 메모리도 롤백
                var oldTok = cfg.ApiToken; var oldNonce = cfg.EnrollNonce;
                cfg.DeviceKeyEnc = encKey; cfg.SosSecretEnc = encSos; cfg.DeviceId = r.DeviceId;
                cfg.ApiToken = ""; cfg.EnrollNonce = "";
                if (!cfg.SaveAtomic())
                { cfg.DeviceKeyEnc = ""; cfg.SosSecretEnc = ""; cfg.DeviceId = 0; cfg.ApiToken = oldTok; cfg.EnrollNonce = oldNonce; return false; }
                // The generation only advances after the save succeeds, so a rolled-back commit
                // leaves snapshots valid.
                Interlocked.Increment(ref _generation);
            }
            try { Changed?.Invoke(); } catch { }
            try { Enrolled?.Invoke(); } catch { }
            return true;
        }
        finally { EnrollGate.Release(); }
    }

    /// <summary>발급됐거나 업무 토큰·회사가 없을 때 종료. 실패는 지수 백오프(2→4→…→최대 30분)로 계속.</summary>
    public static void StartEnrollLoop(Config cfg, SystemInfo si)
    {
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(5));
            // Delay in minutes after each failed attempt: 2, 4, 8, 16, then capped at 30.
            int wait = 2;                       // 분
            // The conditions are re-read every round, so a cleared token or company ends the loop
            // without another attempt.
            while (!HasDevice(cfg) && cfg.ApiToken.Length > 0 && cfg.CompanyId > 0)
            {
                // An exception counts as a failed attempt and falls through to the delay.
                try { if (await EnrollAsync(cfg, si)) break; } catch { /* 다음 주기 */ }
                try { await Task.Delay(TimeSpan.FromMinutes(wait)); } catch { }
                wait = Math.Min(30, wait * 2);
            }
        });
    }

    /// <summary>포털 보기 세션. 실패 시 null.</summary>
    public static async Task<string?> PortalSessionAsync(Config cfg, SystemInfo si)
    {
        if (!HasDevice(cfg)) return null;
        SessionResult? r = await ApiClient.PortalSessionAsync(cfg, si);
        // Any session not exactly 43 characters is treated like a failure.
        if (r == null || !r.Ok || r.Session.Length != 43) return null;
        return r.Session;
    }

    /// <summary>요청에 사용한 키(usedKey)와 현재 키가 같을 때만 폐기한다.
    /// 느린 이전 응답/이전 키의 거부가 새로 발급된 키를 날리는 경쟁을 막는다.</summary>
    public static void CheckRejected(Config cfg, string error, string usedKey)
    {
        // Other error codes leave the stored credentials untouched.
        if (error != "revoked" && error != "invalid_key") return;
        lock (Lock)
        {
            if (!HasDevice(cfg) || DeviceKey(cfg) != usedKey) return; // 이미 새 키가 올라옴(또는 폐기됨)
            cfg.DeviceKeyEnc = ""; cfg.SosSecretEnc = ""; cfg.DeviceId = 0;
            cfg.EnrollNonce = "";                       // 재발급은 새 멱등 키
            Interlocked.Increment(ref _generation);     // 진행 중인 모든 stale 요청 무효화
            cfg.SaveAtomic();
        }
        try { Changed?.Invoke(); } catch { }
        // Changed fires on every wipe, but Rejected fires only for the first wipe since the last
        // ResetRejected.
        if (Interlocked.Exchange(ref _rejectedOnce, 1) == 1) return;   // 한 번만 알림
        try { Rejected?.Invoke(error); } catch { }
    }

    /// <summary>
    /// Re-arms the one-time Rejected notification.
    /// </summary>
    public static void ResetRejected() => Interlocked.Exchange(ref _rejectedOnce, 0);
}
