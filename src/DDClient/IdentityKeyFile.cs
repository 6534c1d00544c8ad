using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using static PriviRen.RC.Crypto.PeerAuth;

namespace DDClient;

/// <summary>
/// The plain-file identity-key store: a P-256 key in PKCS#8 next to a marker file that
/// names the machine it was made on. Directory and files are owner-only (0700 dir,
/// 0600 files) and written atomically (temp file + replace).
/// </summary>
internal static class IdentityKeyFile
{
    internal const string KeyFile = "machine.key";
    internal const string MarkerFile = "machine-id.marker";
    
    /// <summary>Load the persisted key, or mint and persist one. A key made under a
    /// different machine marker is replaced by a new one.</summary>
    internal static Identity LoadOrCreate(string dir, string marker, Action<string> log)
    {
        var keyPath = Path.Combine(dir, KeyFile);
        var markerPath = Path.Combine(dir, MarkerFile);
        // The directory must exist before either file is written. On Unix a new one is created
        // 0700.
        CreatePrivateDirectory(dir);

        ECDsa? key = null;
        if (File.Exists(keyPath))
        {
            // A missing marker file reads as empty, which skips the mismatch check. A key with no
            // marker is kept and gets one recorded below.
            var recorded = File.Exists(markerPath) ? File.ReadAllText(markerPath).Trim() : "";
            // The key is replaced only when both markers are non-empty and differ.
            if (marker.Length > 0 && recorded.Length > 0 && recorded != marker)
                log("[PEERAUTH] ⚠ This machine's id differs from the one its identity key was made under — the disk was " +
                    "copied to another install. Making a NEW identity; operators who pinned the old key must Reset security pin on this machine's tile.");
            else
            {
                try
                {
                    // The import takes the curve from the file, so the default curve chosen here
                    // does not matter.
                    key = ECDsa.Create();
                    key.ImportPkcs8PrivateKey(File.ReadAllBytes(keyPath), out _);
                }
                catch (Exception ex)
                {
                    // The half-built key is disposed and cleared, so the block below makes a fresh
                    // one.
                    key?.Dispose();
                    key = null;
                    log($"[PEERAUTH] ⚠ The identity key file would not load ({ex.GetType().Name}: {ex.Message}) — " +
                        "making a NEW identity.");
                }
            }
        }

        if (key is null)
        {
            key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            WritePrivateFile(keyPath, key.ExportPkcs8PrivateKey());
            log($"[PEERAUTH] Generated a new machine identity key ({keyPath}, readable by this user only).");
        }
        // Record the marker the key now belongs to.
        if (marker.Length > 0)
        {
            var recorded = File.Exists(markerPath) ? File.ReadAllText(markerPath).Trim() : "";
            // The marker is written only when it changed, so an ordinary start leaves the disk
            // alone.
            if (recorded != marker) WritePrivateFile(markerPath, Encoding.ASCII.GetBytes(marker));
        }
        return new Identity { SigningKey = key, PubSpki = key.ExportSubjectPublicKeyInfo() };
    }
    
    static void CreatePrivateDirectory(string dir)
    {
        if (OperatingSystem.IsWindows()) { Directory.CreateDirectory(dir); return; }
        Directory.CreateDirectory(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }
    
    /// <summary>Atomic write with owner-only permissions from the moment the file exists:
    /// the mode is set on open, never changed after.</summary>
    internal static void WritePrivateFile(string path, byte[] bytes)
    {
        // The temp file sits beside the target, so the Move below is a replace within one
        // directory. A leftover .tmp from an earlier run is truncated by FileMode.Create.
        var tmp = path + ".tmp";
        var opts = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows()) opts.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using (var f = new FileStream(tmp, opts))
            f.Write(bytes);
        // With overwrite, readers see either the old file or the complete new one, never a partial
        // write.
        File.Move(tmp, path, overwrite: true);
    }
}
