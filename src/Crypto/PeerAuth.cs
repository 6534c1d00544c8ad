using System.Buffers.Binary;
using System.Security.Cryptography;

namespace PriviRen.RC.Crypto;

// Peer authentication: the console and every agent verify each other's machine key against the
// baked CA root and nothing else. Every connection gets an ephemeral ECDH exchange (forward
// secrecy) and both sides sign the handshake transcript before any session key is used.
internal static class PeerAuth
{
  public const string RoleConsole = "DDR";
  public const string RoleAgent = "DDC";
  public const string WelcomeFieldRoleSig = "MACHINE-SIG-ROLE";

  /// What the identity is being signed as: the role's context label followed by the machine key.
  internal static byte[] RolePayload(string role, byte[] spki) => role switch
  {
    RoleConsole => [.. CtxRoleConsole, .. spki],
    RoleAgent => [.. CtxRoleAgent, .. spki],
    _ => throw new ArgumentException($"unknown machine role '{role}'", nameof(role)),
  };

  /// A peer's role-bound machine identity is required: a peer signed for the wrong role is
  /// refused, and so is a peer that presents no role-bound signature at all.
  internal const bool RequireRoleBoundFromConsole = true;
  internal const bool RequireRoleBoundFromAgent = true;

  private static readonly byte[] CtxSession = "IXRORIO-RC-PEER-SESSION/1"u8.ToArray();
  private static readonly byte[] CtxKdf = "IXRORIO-RC-PEER-KDF/1"u8.ToArray();
  private static readonly byte[] CtxEnroll = "IXRORIO-RC-MACHINE-KEY/1"u8.ToArray();
  private const byte Version = 1;
  private const int NonceLen = 32, MaxField = 8192, MaxFrame = 1 << 20;
  private const int ChunkPlain = 64 * 1024;   // E2E encryption granularity
  private const int GcmTagLen = 16, GcmNonceLen = 12;

  /// <summary>
  /// A machine's durable signing key, its public key as SPKI, and the CA signatures that enroll it.
  /// </summary>
  public sealed class Identity
  {
    public required ECDsa SigningKey { get; init; }   // the durable machine key
    public required byte[] PubSpki { get; init; }
    public string PubSpkiB64 => Convert.ToBase64String(PubSpki);
    public string CaSig { get; set; } = "";
    /// The CA's role-bound signature over RolePayload(role, PubSpki); empty when the machine
    /// has none.
    public string CaSigRole { get; set; } = "";
  }

  /// <summary>
  /// The outcome of a successful handshake: the encrypted stream plus the peer's verified identity.
  /// </summary>
  public sealed class Result
  {
    public required EncryptedStream Stream { get; init; }
    public required byte[] PeerPubSpki { get; init; }   // peer's CA-verified machine identity
    /// True iff the peer's role-bound signature verified against the baked CA root.
    public bool PeerRoleBound { get; init; }
    public string PeerPubSpkiB64 => Convert.ToBase64String(PeerPubSpki);
    public string Cipher => "AES-256-GCM";
    public string Kex => "ECDH P-256";
    public string Sig => "ECDSA P-256";
  }

  public sealed class PeerAuthException(string m) : Exception(m);

  /// <summary>Outcome of verifying a peer's role-bound CA signature. The verifying key is the
  /// baked CA root, not the machine key in the binding.</summary>
  internal enum RoleBinding
  {
    /// Verified against the baked CA root.
    Bound,
    /// No role-bound signature was presented.
    Absent,
    /// Signature present but failed: wrong role, not this CA, or malformed.
    Wrong,
  }

  /// <summary>Run the handshake: exchange msg1, verify the peer against the baked CA root and its
  /// role binding, exchange transcript signatures, then derive the session keys.</summary>
  public static Task<Result> HandshakeAsync(Stream wire, bool isInitiator, Identity me,
    string caRootB64, Action<string> log, CancellationToken ct) =>
    HandshakeCoreAsync(wire, isInitiator, me, caRootB64, log, ct,
      requirePeerRoleBinding: isInitiator ? RequireRoleBoundFromConsole : RequireRoleBoundFromAgent);

  internal static async Task<Result> HandshakeCoreAsync(Stream wire, bool isInitiator, Identity me,
    string caRootB64, Action<string> log, CancellationToken ct, bool requirePeerRoleBinding)
  {
    if (string.IsNullOrEmpty(caRootB64))
      throw new PeerAuthException("no baked CA root — cannot verify peers (never ship empty).");
    if (string.IsNullOrEmpty(me.CaSig))
      throw new PeerAuthException("this machine is not enrolled (no CA signature) — cannot authenticate.");

    using var eph = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
    var myEphPub = eph.ExportSubjectPublicKeyInfo();
    var myNonce = RandomNumberGenerator.GetBytes(NonceLen);
    var myMsg1 = BuildMsg1(isInitiator, me, myEphPub, myNonce);
    // Both sides write msg1 before reading, so neither blocks waiting for the other to speak
    // first.
    await WriteFrameAsync(wire, myMsg1, ct).ConfigureAwait(false);
    var peerMsg1Bytes = await ReadFrameAsync(wire, MaxFrame, ct).ConfigureAwait(false);
    var peer = ParseMsg1(peerMsg1Bytes);
    // Both sides must hold opposite roles, because the role decides transcript order, salt order
    // and which derived key each side sends with; two initiators would both encrypt with key A.
    if (peer.IsInitiator == isInitiator)
      throw new PeerAuthException("peer role collision (both claim the same role) — aborting.");

    // CA verdict first, then the role-bound verdict.
    if (!VerifyEnrollment(peer.MachinePub, peer.CaSig, caRootB64))
      throw new PeerAuthException("peer machine key is NOT signed by our CA — refusing session.");
    // The peer's own 'I'/'R' byte picks the role its binding is checked against: an initiator must
    // be signed as a console, a responder as an agent.
    var peerRole = peer.IsInitiator ? RoleConsole : RoleAgent;
    var binding = VerifyRoleBinding(peer.MachinePub, peer.CaSigRole, peerRole, caRootB64);
    if (binding == RoleBinding.Wrong)
      throw new PeerAuthException(
        $"peer's key is NOT signed for the role it claims ({(peerRole == RoleConsole ? "a console" : "a customer machine")}) — refusing session.");
    if (binding == RoleBinding.Absent && requirePeerRoleBinding)
      throw new PeerAuthException(
        "peer has no role-bound signature and this build requires one — refusing session (the peer, or the server it signed in to, needs a newer build).");
    // Ordered by role, not by who sent it, so both sides sign and hash the same bytes; WriteTlv
    // caps each msg1 at MaxField here even though the frame read allowed up to MaxFrame.
    var transcript = BuildTranscript(isInitiator ? myMsg1 : peerMsg1Bytes,
      isInitiator ? peerMsg1Bytes : myMsg1);

    // The signature covers both msg1s, including both ephemeral keys and nonces, so a swapped
    // ephemeral key fails verification at the peer.
    var mySig = SignTranscript(me.SigningKey, transcript);
    await WriteFrameAsync(wire, mySig, ct).ConfigureAwait(false);
    // A signature is small, so the read is capped at MaxField rather than MaxFrame.
    var peerSig = await ReadFrameAsync(wire, MaxField, ct).ConfigureAwait(false);
    if (!VerifyTranscript(peer.MachinePub, transcript, peerSig))
      throw new PeerAuthException("peer transcript signature invalid — refusing session.");

    // ECDH → HKDF(salt = both nonces, info = KDF context + transcript hash) → two directional
    // keys + nonce prefixes.
    var ecdh = ECDiffieHellman.Create();
    try
    {
      ecdh.ImportSubjectPublicKeyInfo(peer.EphPub, out _);
      // Initiator nonce first, responder nonce second, so both sides build identical salt bytes
      // whichever side runs the code.
      var hkdfSalt = Concat(isInitiator ? myNonce : peer.Nonce, isInitiator ? peer.Nonce : myNonce);
      var hkdfInfo = Concat(CtxKdf, SHA256.HashData(transcript));
      // 72 bytes = 32-byte key A + 32-byte key B + 4-byte prefix A + 4-byte prefix B.
      var okm = DeriveSessionKeys(eph, ecdh.PublicKey, hkdfSalt, hkdfInfo, 72);
      var okmA = okm[..NonceLen];          // direction A (initiator→responder) key
      var okmB = okm[NonceLen..64];        // direction B key
      var pfxA = okm[64..68];
      var pfxB = okm[68..72];
      // Range slicing copies into new arrays, so zeroing okm leaves the four slices intact.
      CryptographicOperations.ZeroMemory(okm);
      var sendKey = isInitiator ? okmA : okmB;
      var sendPfx = isInitiator ? pfxA : pfxB;
      var recvKey = isInitiator ? okmB : okmA;
      var recvPfx = isInitiator ? pfxB : pfxA;

      log($"[PEERAUTH] E2E established — ECDH P-256 / AES-256-GCM, peer CA-verified" +
          $" ({(isInitiator ? "initiator" : "responder")}); " +
          (binding == RoleBinding.Bound
            ? "peer's role-bound signature ✓."
            : "peer has no role-bound signature yet (an older build or server) — accepted for now."));
      return new Result { Stream = new EncryptedStream(wire, sendKey, sendPfx, recvKey, recvPfx), PeerPubSpki = peer.MachinePub, PeerRoleBound = binding == RoleBinding.Bound };
    }
    finally { ecdh.Dispose(); }
  }

  /// <summary>ECDH(mine, peerPub) → HKDF-Extract(salt) → HKDF-Expand(info, length), all SHA-256.</summary>
  internal static byte[] DeriveSessionKeys(
    ECDiffieHellman mine, ECDiffieHellmanPublicKey peerPub,
    byte[] salt, byte[] info, int length)
  {
    // A null/empty salt would become an empty HMAC key — refuse instead.
    if (salt is null || salt.Length == 0)
      throw new PeerAuthException("KDF salt is empty — refusing (a null HMAC key would key on the secret).");
    // HMAC-SHA256 keyed with the salt over the shared secret is HKDF-Extract; the result is the
    // pseudorandom key passed to Expand.
    var sharedSecret = mine.DeriveKeyFromHmac(peerPub, HashAlgorithmName.SHA256,
      salt, secretPrepend: null, secretAppend: null);
    // The extracted secret is zeroed whether or not Expand throws.
    try { return HKDF.Expand(HashAlgorithmName.SHA256, sharedSecret, length, info); }
    finally { CryptographicOperations.ZeroMemory(sharedSecret); }
  }

  // ── Wire format ──────────────────────────────────────────────────────────────────────────
  // msg1: ver(1) role(1) machinepub(tlv) casig(tlv) ephpub(tlv) nonce(tlv) [casigrole(tlv)]
  private static byte[] BuildMsg1(bool isInitiator, Identity me, byte[] ephPub, byte[] nonce)
  {
    using var m = new MemoryStream();
    m.WriteByte(Version);
    // The role byte must be 'I' or 'R'; ParseMsg1 rejects anything else, and the two peers must
    // send opposite bytes.
    m.WriteByte((byte)(isInitiator ? 'I' : 'R'));
    WriteTlv(m, me.PubSpki);
    // CaSig was checked non-empty at the start of the handshake; CaSigRole is optional and sent
    // only if set.
    WriteTlv(m, Convert.FromBase64String(me.CaSig));
    WriteTlv(m, ephPub);
    WriteTlv(m, nonce);
    // Role-bound identity appended last as one more TLV — present only when the machine has a
    // role-bound signature; otherwise msg1 ends after the nonce.
    if (!string.IsNullOrEmpty(me.CaSigRole))
      WriteTlv(m, Convert.FromBase64String(me.CaSigRole));
    return m.ToArray();
  }

  private static Msg1 ParseMsg1(byte[] buf)
  {
    var m = new MemoryStream(buf, writable: false);
    var ver = m.ReadByte();
    if (ver != Version) throw new PeerAuthException($"peer protocol version {ver} != {Version}.");
    var role = m.ReadByte();
    if (role != 'I' && role != 'R') throw new PeerAuthException("peer msg1 role byte invalid.");
    var msg = new Msg1 { IsInitiator = role == 'I' };
    msg.MachinePub = ReadTlv(m);
    msg.CaSig = Convert.ToBase64String(ReadTlv(m));
    msg.EphPub = ReadTlv(m);
    msg.Nonce = ReadTlv(m);
    if (msg.Nonce.Length != NonceLen) throw new PeerAuthException("peer nonce length invalid.");
    // The role-bound signature is an optional trailing TLV; a msg1 ending after the nonce leaves
    // CaSigRole empty, which VerifyRoleBinding reports as Absent.
    if (m.Position < m.Length)
      msg.CaSigRole = Convert.ToBase64String(ReadTlv(m));
    return msg;
  }

  /// <summary>Role-bound machine-key contexts: sig = ECDSA(CA_root, ctx + machinepub), verified
  /// against the baked CA root and nothing else.</summary>
  private static readonly byte[] CtxRoleConsole = "IXRORIO-RC-MACHINE-KEY/2/DDR"u8.ToArray();

  private static readonly byte[] CtxRoleAgent = "IXRORIO-RC-MACHINE-KEY/2/DDC"u8.ToArray();

  private static void WriteTlv(Stream s, byte[] f)
  {
    // Enforced on write as well as read, so this side never emits a field its peer would refuse.
    if (f.Length > MaxField) throw new PeerAuthException("handshake field too large.");
    Span<byte> n = stackalloc byte[4]; BinaryPrimitives.WriteInt32BigEndian(n, f.Length);
    s.Write(n); s.Write(f);
  }
  private static byte[] ReadTlv(Stream s)
  {
    Span<byte> n = stackalloc byte[4]; ReadExact(s, n);
    var len = BinaryPrimitives.ReadInt32BigEndian(n);
    // The length comes from untrusted bytes; a set high bit reads as negative and is refused
    // before allocating.
    if (len < 0 || len > MaxField) throw new PeerAuthException("handshake field length invalid.");
    var f = new byte[len];
    ReadExact(s, f);
    return f;
  }
  private static void ReadExact(Stream s, Span<byte> dst)
  {
    int got = 0;
    while (got < dst.Length)
    {
      int r = s.Read(dst[got..]);
      if (r <= 0) throw new PeerAuthException("unexpected EOF parsing handshake.");
      got += r;
    }
  }

  private static async Task WriteFrameAsync(Stream s, byte[] payload, CancellationToken ct)
  {
    var len = new byte[4];
    BinaryPrimitives.WriteInt32BigEndian(len, payload.Length);
    await s.WriteAsync(len, ct).ConfigureAwait(false);
    await s.WriteAsync(payload, ct).ConfigureAwait(false);
    await s.FlushAsync(ct).ConfigureAwait(false);
  }

  private static async Task<byte[]> ReadFrameAsync(Stream s, int maxLen, CancellationToken ct)
  {
    var len = new byte[4];
    await ReadExactAsync(s, len, ct).ConfigureAwait(false);
    var n = BinaryPrimitives.ReadInt32BigEndian(len);
    // Caps allocation at maxLen before the payload is read.
    if (n < 0 || n > maxLen) throw new PeerAuthException("handshake frame length invalid.");
    var buf = new byte[n];
    await ReadExactAsync(s, buf, ct).ConfigureAwait(false);
    return buf;
  }

  private static async Task ReadExactAsync(Stream s, byte[] dst, CancellationToken ct)
  {
    int off = 0;
    while (off < dst.Length)
    {
      var r = await s.ReadAsync(dst.AsMemory(off), ct).ConfigureAwait(false);
      if (r <= 0) throw new PeerAuthException("unexpected EOF reading handshake frame.");
      off += r;
    }
  }

  private static byte[] Concat(byte[] a, byte[] b)
  {
    var c = new byte[a.Length + b.Length];
    a.CopyTo(c, 0);
    b.CopyTo(c, a.Length);
    return c;
  }

  /// <summary>
  /// Parsed peer msg1; fields stay empty until ParseMsg1 fills them in wire order.
  /// </summary>
  private sealed class Msg1
  {
    public bool IsInitiator;
    public byte[] MachinePub = [];
    public string CaSig = "";
    public byte[] EphPub = [];
    public byte[] Nonce = [];
    // Role-bound machine identity: empty when the peer's msg1 ends after the nonce TLV.
    public string CaSigRole = "";
  }

  private static byte[] BuildTranscript(byte[] initMsg1, byte[] respMsg1)
  {
    using var m = new MemoryStream();
    m.Write(CtxSession);
    WriteTlv(m, initMsg1);
    WriteTlv(m, respMsg1);
    return m.ToArray();
  }

  private static byte[] SignTranscript(ECDsa machineKey, byte[] transcript)
  {
    return machineKey.SignData(transcript, HashAlgorithmName.SHA256);
  }

  private static bool VerifyTranscript(byte[] peerMachinePub, byte[] transcript, byte[] sig)
  {
    try
    {
      using var k = ECDsa.Create();
      k.ImportSubjectPublicKeyInfo(peerMachinePub, out _);
      return k.VerifyData(transcript, sig, HashAlgorithmName.SHA256);
    }
    catch { return false; }
  }

  private static bool VerifyEnrollment(byte[] machinePub, string caSigB64, string caRootB64)
  {
    try
    {
      using var root = ECDsa.Create();
      root.ImportSubjectPublicKeyInfo(Convert.FromBase64String(caRootB64), out _);
      // Payload is CtxEnroll followed by the machine key, distinct from the role contexts, so an
      // enrollment signature cannot pass as a role-bound one.
      var payload = CtxEnroll.Concat(machinePub).ToArray();
      return root.VerifyData(payload, Convert.FromBase64String(caSigB64), HashAlgorithmName.SHA256);
    }
    catch { return false; }
  }

  /// <summary>Verify the role-bound CA signature against the baked CA root and nothing else.
  /// Empty sig → Absent; every other failure (bad sig, not this CA, unknown role) → Wrong.
  /// Never throws.</summary>
  internal static RoleBinding VerifyRoleBinding(byte[] machinePub, string roleSigB64, string role,
    string caRootB64)
  {
    // Empty means Absent without parsing anything; only a present signature can be Wrong.
    if (string.IsNullOrEmpty(roleSigB64)) return RoleBinding.Absent;
    try
    {
      using var root = ECDsa.Create();
      root.ImportSubjectPublicKeyInfo(Convert.FromBase64String(caRootB64), out _);
      return root.VerifyData(RolePayload(role, machinePub), Convert.FromBase64String(roleSigB64), HashAlgorithmName.SHA256)
        ? RoleBinding.Bound : RoleBinding.Wrong;
    }
    catch { return RoleBinding.Wrong; }
  }

  /// <summary>Bidirectional AES-256-GCM wrapper. Chunked (64 KiB plaintext) with a per-direction
  /// counter nonce and a 32-bit per-direction nonce prefix. Independent send/recv locks.</summary>
  public sealed class EncryptedStream : Stream
  {
    private readonly Stream _inner;
    private readonly AesGcm _send, _recv;
    private readonly byte[] _sendPfx, _recvPfx;
    private ulong _sendCtr, _recvCtr;
    private byte[] _pending = [];
    private int _pendingOff;
    private readonly SemaphoreSlim _writeLock = new(1, 1), _readLock = new(1, 1);

    // How far each direction has read/written the ciphertext stream, for error messages.
    private long _sendRawBytes, _recvRawBytes;

    internal EncryptedStream(Stream inner, byte[] sendKey, byte[] sendPfx, byte[] recvKey, byte[] recvPfx)
    {
      _inner = inner;
      _send = new AesGcm(sendKey, GcmTagLen);
      _recv = new AesGcm(recvKey, GcmTagLen);
      _sendPfx = sendPfx;
      _recvPfx = recvPfx;
    }

    public ulong FramesSent => _sendCtr;
    public ulong FramesRecv => _recvCtr;
    public long RawBytesSent => Interlocked.Read(ref _sendRawBytes);
    public long RawBytesRecv => Interlocked.Read(ref _recvRawBytes);
    public string SendPosition => $"frame #{_sendCtr} @ {Interlocked.Read(ref _sendRawBytes):N0} B";
    public string RecvPosition => $"frame #{_recvCtr} @ {Interlocked.Read(ref _recvRawBytes):N0} B";

    /// <summary>
    /// 12-byte GCM nonce: 4-byte direction prefix then 8-byte big-endian counter. Each direction
    /// has its own key and prefix, and its counter starts at 0.
    /// </summary>
    private static void FillNonce(Span<byte> nonce, byte[] pfx, ulong ctr)
    {
      pfx.CopyTo(nonce);                                   // 4-byte prefix
      BinaryPrimitives.WriteUInt64BigEndian(nonce[4..], ctr); // 8-byte counter
    }

    /// <summary>First ≤max bytes of a buffer as hex for error messages.</summary>
    private static string Hex(byte[] b, int max)
    {
      var n = Math.Min(max, b.Length);
      return n <= 0 ? "(empty)" : Convert.ToHexString(b, 0, n) + (b.Length > n ? "…" : "");
    }

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct)
      => WriteAsync(new ReadOnlyMemory<byte>(buffer, offset, count), ct).AsTask();

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
    {
      await _writeLock.WaitAsync(ct).ConfigureAwait(false);
      try
      {
        int off = 0;
        while (off < buffer.Length)
        {
          var take = Math.Min(ChunkPlain, buffer.Length - off);
          var plain = buffer.Slice(off, take);
          off += take;
          var frame = new byte[4 + take + GcmTagLen];
          // The prefix counts ciphertext plus tag, not itself. 100 plaintext bytes give prefix 116
          // and a 120-byte frame; a full 64 KiB chunk gives prefix 65552.
          BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(0, 4), take + GcmTagLen);
          SealFrame(frame, plain.Span, take);
          await _inner.WriteAsync(frame, ct).ConfigureAwait(false);
          Interlocked.Add(ref _sendRawBytes, frame.Length);
        }
        await _inner.FlushAsync(ct).ConfigureAwait(false);
      }
      finally { _writeLock.Release(); }
    }

    private void SealFrame(byte[] frame, ReadOnlySpan<byte> plain, int take)
    {
      Span<byte> nonce = stackalloc byte[GcmNonceLen];
      // The counter advances once per frame in send order; the receiver advances its counter the
      // same way, so frames must arrive in order and none may be dropped.
      FillNonce(nonce, _sendPfx, _sendCtr++);
      // The nonce is also passed as associated data, binding each frame to its position.
      _send.Encrypt(nonce, plain, frame.AsSpan(4, take), frame.AsSpan(4 + take, GcmTagLen), nonce);
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
    {
      await _readLock.WaitAsync(ct).ConfigureAwait(false);
      try
      {
        if (_pendingOff >= _pending.Length)
        {
          // Returns 0 only when the peer closed exactly on a frame boundary.
          if (!await ReadFrameAsync(ct).ConfigureAwait(false)) return 0;  // clean EOF
        }
        // A decrypted frame larger than the caller's buffer is handed out across several reads.
        var n = Math.Min(buffer.Length, _pending.Length - _pendingOff);
        _pending.AsSpan(_pendingOff, n).CopyTo(buffer.Span);
        _pendingOff += n;
        return n;
      }
      finally { _readLock.Release(); }
    }

    public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct)
      => await ReadAsync(new Memory<byte>(buffer, offset, count), ct).ConfigureAwait(false);

    private async Task<bool> ReadFrameAsync(CancellationToken ct)
    {
      // Captured before the prefix is read so error messages point at the frame's start.
      var frameAt = Interlocked.Read(ref _recvRawBytes);  // stream offset where this frame's length prefix starts
      var lenBuf = new byte[4];
      var firstGot = await ReadAtMostAsync(lenBuf, ct).ConfigureAwait(false);
      if (firstGot == 0) return false;        // clean EOF before any frame
      if (firstGot != 4) throw new PeerAuthException(
        $"truncated E2E frame length ({firstGot}/4 bytes) at offset {frameAt:N0}, after {_recvCtr} good frame(s).");
      Interlocked.Add(ref _recvRawBytes, 4);
      var clen = BinaryPrimitives.ReadInt32BigEndian(lenBuf);
      // A tag-only frame (clen 16, empty plaintext) is accepted; the ceiling is MaxFrame plus tag.
      if (clen < GcmTagLen || clen > MaxFrame + GcmTagLen)
        throw new PeerAuthException(
          $"E2E frame length out of range ({clen}) at offset {frameAt:N0}, " +
          $"after {_recvCtr} good frame(s) — prefix bytes {Hex(lenBuf, 4)}.");
      var frame = new byte[clen];
      await ReadFullyAsync(frame, ct).ConfigureAwait(false);
      Interlocked.Add(ref _recvRawBytes, clen);
      var n = clen - GcmTagLen;
      var plain = new byte[n];
      var expectedCtr = _recvCtr;
      Span<byte> nonce = stackalloc byte[GcmNonceLen];
      // Consumed before decryption; a failure tears the stream down, so the counter never needs to
      // roll back.
      FillNonce(nonce, _recvPfx, _recvCtr++);
      try
      {
        // Decrypt throws on any tag mismatch, including a wrong counter or prefix, and no
        // plaintext is delivered.
        _recv.Decrypt(nonce, frame.AsSpan(0, n), frame.AsSpan(n, GcmTagLen), plain, nonce);
      }
      catch (CryptographicException)
      {
        throw new PeerAuthException(
          $"E2E frame authentication FAILED (tampered or desynced) — tearing down. " +
          $"recv frame #{expectedCtr} @ offset {frameAt:N0}, clen={clen}, " +
          $"first bytes {Hex(frame, GcmTagLen)}.");
      }
      _pending = plain;
      _pendingOff = 0;
      return true;
    }

    /// <summary>Reads up to 4 bytes, returning 0 only on a clean EOF at a frame boundary.</summary>
    private async Task<int> ReadAtMostAsync(byte[] lenBuf, CancellationToken ct)
    {
      int got = 0;
      while (got < 4)
      {
        var r = await _inner.ReadAsync(lenBuf.AsMemory(got), ct).ConfigureAwait(false);
        // A partial prefix returns the count read so far, which the caller reports as truncation
        // rather than a clean EOF.
        if (r <= 0) return got;  // EOF: 0 if none read (clean close), < 4 if mid-prefix
        got += r;
      }
      return 4;
    }

    private async Task ReadFullyAsync(byte[] buf, CancellationToken ct)
    {
      int got = 0;
      while (got < buf.Length)
      {
        var r = await _inner.ReadAsync(buf.AsMemory(got), ct).ConfigureAwait(false);
        if (r <= 0) throw new PeerAuthException("unexpected EOF inside an E2E frame.");
        got += r;
      }
    }

    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() => _inner.Flush();
    public override Task FlushAsync(CancellationToken ct) => _inner.FlushAsync(ct);
    /// <summary>
    /// Synchronous calls block on the async paths and take the same locks.
    /// </summary>
    public override int Read(byte[] b, int o, int c) => ReadAsync(b, o, c, CancellationToken.None).GetAwaiter().GetResult();
    public override void Write(byte[] b, int o, int c) => WriteAsync(b, o, c, CancellationToken.None).GetAwaiter().GetResult();
    public override long Seek(long o, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long v) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        // Only the ciphers and locks are disposed here; _inner is not.
        try { _send.Dispose(); } catch { }
        try { _recv.Dispose(); } catch { }
        try { _writeLock.Dispose(); } catch { }
        try { _readLock.Dispose(); } catch { }
      }
      base.Dispose(disposing);
    }
  }
}
