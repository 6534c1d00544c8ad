using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using DDClient;
using PriviRen.RC.Direct;
using PriviRen.RC.Fs;
using PriviRen.RC.Transfer;
using PriviRen.RC.Transport;

namespace PriviRen.RC.DDClientLinux.Xfer
{
    /// <summary>
    /// Linux half of IXRORIO-RC file transfer — the browser and both ways:
    /// download (the operator's pull) and upload (the operator dragging files in).
    /// This class owns nothing of either end's engine: browsing is the shared
    /// <c>FsBrowseServer</c>, and every byte moves through the shared
    /// <c>TransferEngine</c>, with only the OS-specific answers here — who the
    /// session's user is, and where a received transfer lands.
    ///
    /// The daemon runs as root, so the session user is found by asking the
    /// live display, and the user's folders come from reading the XDG files
    /// directly.
    /// </summary>
    [SupportedOSPlatform("linux")]
    internal sealed class LinuxFileTransfers : IDisposable
    {
        /// <summary>Free space, in GB, a received transfer is meant to leave.</summary>
        private const int MinFreeGb = 1;

        /// <summary>The inbox folder a received transfer lands under, inside the
        /// user's Downloads folder.</summary>
        private const string InboxFolder = "IXRORIO Remote";

        /// <summary>
        /// The fallback inbox when no session user can be resolved.
        /// </summary>
        private const string NoUserInbox = "/var/lib/priviren-rc/inbox";

        /// <summary>Sender flag: the transfer carries an update.</summary>
        private const int SenderFlagUpdate = 128;

        /// <summary>Sender flag: the token names an explicit destination folder.</summary>
        private const int SenderFlagDestination = 256;

        private readonly Action<string> _log;
        private readonly SessionTransport _tx;
        private readonly FsBrowseServer _browse;

        // At most one transfer of either direction at a time.
        private TransferSession _xfer;
        private CancellationTokenSource _pullCts;
        private int _disposed;

        public LinuxFileTransfers(Action<string> log, SessionTransport tx)
        {
            _log = log;
            _tx = tx;
            // The shared folder browser, answering on THIS command channel.
            // The roots are the user's folders and the machine's mounts.
            _browse = new FsBrowseServer(tx.SendCommand, log, BrowseFolders, Roots)
            {
                OnPullRequested = BeginPull,
            };

            // Static hook: the most recently constructed instance receives every direct file
            // payload, replacing any earlier one.
            DDMMSConnection.OnDirectFilePayload = PushInbound;
        }

        /// <summary>
        /// Browse commands (including pull requests) go to the shared browser;
        /// RC_PULL_CANCEL stops a running pull.
        /// </summary>
        public bool TryHandleCommand(string cmd)
        {
            if (_browse.TryHandle(cmd)) return true;
            // Checked only after the browser has declined the command.
            if (cmd.StartsWith("RC_PULL_CANCEL", StringComparison.Ordinal))
            {
                _log("[XFER] The operator cancelled the pull.");
                // Stop the BYTES, not just the loop: marking the file pin broken
                // makes the file channel bail out, and cancel stops the walk.
                DirectChannels.MarkFilePinBroken();
                try { _pullCts?.Cancel(); } catch { }
                return true;
            }
            return false;
        }

        public void PushInbound(byte[] payload)
        {
            // Once disposed, payloads are dropped here so EnsureXfer cannot build a new session
            // after Dispose.
            if (Volatile.Read(ref _disposed) != 0) return;
            EnsureXfer();
            _xfer?.PushInbound(payload);
        }

        private void EnsureXfer()
        {
            // The lock makes concurrent PushInbound and BeginPull calls share one session. Its
            // outgoing bytes go out on transport channel 10.
            lock (this) _xfer ??= new TransferSession(bytes => _tx.Send(10, bytes, bytes.Length), _log)
            {
                ReceiveHandler = ReceiveOneAsync,
            };
        }

        public void Dispose()
        {
            // The exchange makes any second Dispose call a no-op.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            try { _pullCts?.Cancel(); } catch { }
            // The hook is static, so clearing it stops payloads from reaching this instance.
            DDMMSConnection.OnDirectFilePayload = null;
            try { _xfer?.Dispose(); } catch { }
            try { _browse.Reset(); } catch { }
        }

        // --- The session user -------------------------------------------------
        //
        // The daemon runs as root, so $HOME and ~ are wrong here. The user who
        // actually holds the machine is the one in the live display session.
        // No such session means there is no user folder to land in, and the
        // fallbacks below use one that needs none.

        /// <summary>Everything about the user whose folders an operation moves
        /// through, resolved by asking the live display.
        /// Null when nobody is at the console or the account cannot be read.</summary>
        private static UserFolders CurrentUser()
        {
            if (!Host.LiveDisplay.Enabled)
            {
                // No live display: this process's own user is the one whose
                // folders count. Uid and gid stay unknown, so nothing is handed over.
                var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                var (desktop, documents, downloads) = TransferPaths.Folders(home, TryRead(Path.Combine(home, ".config/user-dirs.dirs")));
                // uint.MaxValue marks uid and gid as unknown; HandToUser and HandOne skip chown on
                // it.
                return new UserFolders(Environment.UserName, uint.MaxValue, uint.MaxValue,
                    home, desktop, documents, downloads);
            }
            var session = Host.LiveDisplay.Now.Session;
            // A session of any class other than "user" counts as nobody at the console.
            if (session == null || session.Class != "user") return null;
            // An unreadable /etc/passwd is passed on as empty text, not null.
            var entry = Wayland.PasswdLookup.Find(TryRead("/etc/passwd") ?? "", session.Uid);
            if (entry == null) return null;
            var (userDesktop, userDocuments, userDownloads) = TransferPaths.Folders(entry.Home, TryRead(Path.Combine(entry.Home, ".config/user-dirs.dirs")));
            return new UserFolders(entry.Name, entry.Uid, entry.Gid,
                entry.Home, userDesktop, userDocuments, userDownloads);
        }

        private static string TryRead(string path)
        {
            try { return File.ReadAllText(path); }
            catch { return null; }
        }


        // --- Downloads from the user's side: the browse provider --------------

        /// <summary>The folders <c>CurrentUser</c> resolves — the browser's
        /// home/desktop/documents/downloads quick row. Empty when no user
        /// resolves.</summary>
        private static BrowseUserFolders BrowseFolders()
        {
            var u = CurrentUser();
            // When no user resolves, the result is default, not null.
            return u == null ? default : new BrowseUserFolders
            {
                UserName = u.Name, UserProfile = u.Home,
                Desktop = u.Desktop, Documents = u.Documents, Downloads = u.Downloads,
            };
        }

        /// <summary>The browser's roots — the user's own folders first, then the
        /// machine's mounts from /proc/mounts, each with its filesystem type and
        /// free space.</summary>
        private static IEnumerable<FsEntry> Roots()
        {
            var u = CurrentUser();
            if (u != null)
            {
                // Only those quick folders that exist are listed.
                foreach (var (label, path) in new[]
                {
                    ("Home (" + u.Name + ")", u.Home), ("Desktop", u.Desktop),
                    ("Documents", u.Documents), ("Downloads", u.Downloads),
                })
                    if (SafeExists(path)) yield return new FsEntry { Name = label, FullPath = path, Flags = FsFlags.Folder | FsFlags.Write };
            }

            List<(string Mount, string FsType)> mounts;
            // If /proc/mounts cannot be read, "/" with an empty filesystem type is the only mount
            // listed.
            try { mounts = TransferPaths.Mounts(File.ReadAllText("/proc/mounts")); }
            catch { mounts = new() { ("/", "") }; }

            foreach (var (mount, fs) in mounts)
            {
                long free = 0;
                try { free = new DriveInfo(mount).AvailableFreeSpace; }
                catch { /* unreadable mount — still list it so it is reachable */ }
                // For a mount, Size holds its free bytes, 0 when the mount is unreadable.
                yield return new FsEntry { Name = mount == "/" ? "File system (/)" : mount + "  (" + fs + ")", FullPath = mount, Size = free, Flags = FsFlags.Folder | FsFlags.Write };
            }
        }

        private static bool SafeExists(string p) { try { return Directory.Exists(p); } catch { return false; } }

        // --- Uploads: the customer side receive --------------------------------

        /// <summary>
        /// A transfer sent WITH an update is refused: the Linux agent is not
        /// updated by file transfer.
        /// </summary>
        private static string Refusal(int senderFlags)
            => (senderFlags & SenderFlagUpdate) != 0
                ? "the Linux agent is not updated by file transfer"
                : null;

        private async Task ReceiveOneAsync(TransferChannel channel, CancellationToken xct)
        {
            // A placeholder until the engine calls the destination resolver. If that never
            // happens, the logs and HandToUser see this text, with minted still false.
            var saveDir = "(pending)";
            bool minted = false;
            List<string> saved = null;
            string stoppedHere = null;
            bool peerAborted = false;
            DirectChannels.EnterFileTransfer();
            try
            {
                saved = await TransferEngine.ReceiveAsync(
                    channel.Rx, channel.Tx, saveDir,
                    null, _log, xct,
                    null, null, null, null, null, null, null,
                    (senderFlags, _) => Refusal(senderFlags),
                    (token, flags) => saveDir = ResolveReceiveRoot(token, flags, out minted),
                    MinFreeGb * 1024L * 1024 * 1024,
                    () => !channel.IsDisposed && DDMMSConnection.IsConnected,
                    null,
                    // The peer's Abort is normally the operator's cancel.
                    () => peerAborted = true,
                    why => stoppedHere = why,
                    null, null,
                    // Operator-initiated: there is no one here to ask.
                    (count, bytes) => TransferEngine.AutoAcceptConsent("DDR", count, bytes, _log),
                    null, null, null,
                    () => _xfer?.QueuedBytes ?? 0,
                    false).ConfigureAwait(false);
                if (saved != null) _log($"[XFER] receive complete — {saved.Count} file(s) at {saveDir}.");
                else if (peerAborted) _log("[XFER] receive stopped — the far end aborted the transfer (normally an operator cancel).");
                else _log("[XFER] receive ended without DONE — " + (stoppedHere ?? "no reason was recorded") + ".");
            }
            catch (Exception ex) { _log("[XFER] receive threw: " + ex.GetType().Name + ": " + ex.Message); }
            finally
            {
                // In finally so the EnterFileTransfer above is always matched, even when the
                // receive throws.
                DirectChannels.ExitFileTransfer();
            }
            // Outside the transfer window: ownership restoration is metadata work.
            try { HandToUser(saved, saveDir, minted); }
            catch (Exception ex) { _log("[XFER] could not hand the files to the user: " + ex.Message); }
        }

        /// <summary>
        /// Where a received transfer lands: the operator's explicit destination
        /// when it exists, otherwise a job folder under <c>IXRORIO Remote</c> in the
        /// user's Downloads.
        /// </summary>
        private string ResolveReceiveRoot(string token, int senderFlags, out bool minted)
        {
            minted = false;
            // Needs both the flag and a non-empty token; otherwise the job folder under the inbox
            // is used.
            if ((senderFlags & SenderFlagDestination) != 0 && !string.IsNullOrEmpty(token))
            {
                // An EXPLICIT destination: the console resolved it and is sending
                // the transfer here on purpose.
                var chosen = PathSafety.NormalizeRooted(token);
                // An explicit destination is used only if it already exists; it is never created
                // here.
                if (chosen != null && Directory.Exists(chosen))
                {
                    _log("[XFER] destination chosen by the operator: " + chosen);
                    return chosen;
                }
                // Gone or never existed: degrade to the inbox rather than refuse —
                // the files arrive somewhere findable either way.
                _log("[XFER] the operator's destination '" + token + "' is unusable (gone, or not a folder) — using the normal inbox.");
                // Dropping the token keeps the unusable destination out of the job folder name
                // built below.
                token = null;
            }

            var u = CurrentUser();
            var root = Path.Combine(u != null ? Path.Combine(u.Downloads, InboxFolder) : NoUserInbox, TransferPaths.JobFolderName(token, DateTime.Now));
            // Checked before the folder is created, so it is true only when this transfer makes
            // the job folder. HandToUser uses it to decide whether saveDir itself is handed over.
            minted = !Directory.Exists(root);
            CreateDirectoryOwned(root, u);
            return root;
        }

        /// <summary>
        /// Creates <paramref name="path"/> and any missing ancestors, handing EACH
        /// NEW directory to the user — including the intermediates. Handing over only
        /// the leaf leaves <c>IXRORIO Remote</c> root-owned, which is the user losing
        /// write the moment a second transfer lands.
        /// </summary>
        private static void CreateDirectoryOwned(string path, UserFolders u)
        {
            var missing = new Stack<string>();
            // Missing ancestors must be collected before CreateDirectory runs, because afterwards
            // every level exists. Walking up from the leaf pushes the leaf first, so the stack
            // lists the outermost folder first. For .../Downloads/IXRORIO Remote/job with
            // Downloads present, it yields "IXRORIO Remote" and then "job".
            for (var p = path; p != null && !Directory.Exists(p); p = Path.GetDirectoryName(p))
                missing.Push(p);
            Directory.CreateDirectory(path);
            if (u != null)
                foreach (var created in missing) HandOne(created, u);
        }

        /// <summary>
        /// The inbox folder and everything under it goes to the user — the daemon
        /// runs as root, so without this it hands them a folder and files they
        /// cannot write or delete.
        /// <paramref name="minted"/> says whether THIS transfer made the inbox folder.
        /// </summary>
        private void HandToUser(List<string> saved, string saveDir, bool minted)
        {
            var u = CurrentUser();
            if (u == null || u.Uid == uint.MaxValue) return;     // no user, or no known uid
            if (minted) HandOne(saveDir, u);
            if (saved == null) return;

            var handedOver = new HashSet<string>(StringComparer.Ordinal);
            foreach (var file in saved)
            {
                // Only paths starting with saveDir are handed over; anything else in the list
                // keeps its ownership.
                if (!file.StartsWith(saveDir, StringComparison.Ordinal)) continue;
                // The file first, then its parents up to the inbox. The loop stops
                // at the first parent that was already handed over.
                HandOne(file, u);
                // Climbs from the file's folder toward saveDir but never reaches saveDir itself,
                // which is handed over only when minted. It stops at the first folder already in
                // the set, since that folder's ancestors were handed over with it. For example,
                // with saveDir /d/job and file /d/job/a/b/f, this hands over f, then /d/job/a/b,
                // then /d/job/a.
                for (var p = Path.GetDirectoryName(file); p != null && p.Length > saveDir.Length && handedOver.Add(p); p = Path.GetDirectoryName(p))
                    HandOne(p, u);
            }
        }

        private static void HandOne(string path, UserFolders u)
        {
            if (u.Uid == uint.MaxValue) return;
            try { Host.LibC.chown(path, u.Uid, u.Gid); }
            catch { /* left as it is rather than aborting the transfer */ }
        }

        /// <summary>Tells the operator a pull sends nothing, and why. An old
        /// console reads RC_PULL_NONE_WHY as an unknown command and still gets
        /// RC_PULL_NONE.</summary>
        private void PullNone(string code, string why)
        {
            // '|' separates the fields, so it is replaced inside the reason. Each send has its own
            // try, so RC_PULL_NONE still goes out if the first send throws.
            try { _tx.SendCommand("RC_PULL_NONE_WHY|" + code + "|" + (why ?? "").Replace('|', '/')); } catch { }
            try { _tx.SendCommand("RC_PULL_NONE"); } catch { }
        }

        /// <summary>The exception's message, or its type and result code when the
        /// message is empty, so even a bare exception leaves something to act on.</summary>
        private static string Describe(Exception ex)
        {
            if (!string.IsNullOrWhiteSpace(ex.Message)) return ex.Message;
            // X8 prints the 32-bit pattern, so an HResult of -2147024891 shows as 0x80070005.
            return ex.GetType().Name + " (0x" + ex.HResult.ToString("X8") + ") — no message";
        }

        /// <summary>
        /// The pull: walk the requested paths HERE and send this machine's files
        /// to the operator while the walk is still listing. Runs on its own task
        /// so the command read pump is never held.
        /// </summary>
        private void BeginPull(IReadOnlyList<string> requested)
        {
            if (requested == null || requested.Count == 0)
            {
                _log("[XFER] pull refused: the request named no usable paths.");
                PullNone("EMPTY", "the pull request named no files that exist on that machine"); return;
            }
            // Refused UP FRONT when a transfer is already running, so the walk
            // does not list everything only to be refused afterwards.
            var current = _xfer;
            // _xfer is read once into a local. Null means no transfer has run yet, so nothing is
            // busy.
            if (current != null && !current.IsFree)
            {
                _log("[XFER] pull refused before walking — another transfer is still running on this session.");
                PullNone("BUSY", "another transfer is still running on this session — wait for it to finish, then retry"); return;
            }
            // The busy check above refuses a new pull while a transfer runs, so the source
            // disposed here belongs to a finished one.
            _pullCts?.Dispose();
            _pullCts = new CancellationTokenSource();
            var token = _pullCts.Token;
            // Not awaited: BeginPull returns at once, and the pull's outcome is reported only
            // through commands and the log.
            _ = Task.Run(async () =>
            {
                var spool = new TransferSpool(0, TransferDirection.CustomerToOperator);
                string walkFailure = null;
                // The walk is filesystem work and runs as long-running work.
                var walk = LongRunning.Start(() =>
                {
                    try
                    {
                        long lastNote = 0;
                        foreach (var f in Walk(requested, n =>
                        {
                            // Throttled to one progress note a second.
                            var now = Environment.TickCount64; if (now - lastNote < 1000) return; lastNote = now;
                            _tx.SendCommand("RC_FS_WALK|" + n.ToString());
                        }, token))
                            spool.Add(f);
                        // CompleteWalk is reached on every path, with null only on success, so a
                        // sender waiting on the spool always learns that the walk ended.
                        spool.CompleteWalk(null);
                    }
                    catch (OperationCanceledException) { walkFailure = "CANCELLED"; spool.CompleteWalk("the transfer was cancelled"); }
                    catch (Exception ex) { walkFailure = Describe(ex); spool.CompleteWalk(walkFailure); }
                    // Sent after success, cancel and failure alike, carrying the count found so
                    // far.
                    _tx.SendCommand("RC_FS_WALK_DONE|" + spool.Count.ToString(CultureInfo.InvariantCulture));
                }, token);
                // Send as soon as the first file is found; the walk keeps listing.
                await spool.WaitForCountAsync(1, token).ConfigureAwait(false);
                if (spool.Count == 0)
                {
                    // Awaiting the walk makes walkFailure final before the reason code is chosen.
                    await walk.ConfigureAwait(false);
                    if (walkFailure == "CANCELLED") PullNone("CANCELLED", "the transfer was cancelled before it started");
                    else if (walkFailure != null) PullNone("WALKFAILED", "the customer machine could not list the files (" + walkFailure + ")");
                    else PullNone("VANISHED", "the named items no longer exist on the customer machine");
                    return;
                }
                _log($"[XFER] pull sending — {spool.Count:N0} file(s) found so far and still listing; sending as they are found.");
                EnsureXfer();
                bool ok = false;
                // A false result means the session would not take the send; the operator is told
                // BUSY.
                if (!await _xfer.TryRunSendAsync(async (channel, xferId, sct) =>
                {
                    DirectChannels.EnterFileTransfer();
                    try
                    {
                        ok = await TransferEngine.SendAsync(
                            channel.Tx, channel.Rx, spool,
                            null, _log, token,
                            null, 0, false, false,
                            null, null, null, null,
                            false, false, null, null,
                            0, 0, null, null, null,
                            xferId, false,
                            () => 0,
                            spool, null, null).ConfigureAwait(false);
                        if (ok) _log($"[XFER] pull send complete — {spool.Count:N0} file(s), {spool.DiscoveredBytes:N0} B.");
                        else if (token.IsCancellationRequested) _log("[XFER] pull send stopped — the operator cancelled it.");
                        else _log("[XFER] pull send ended without DONE — see the reason logged above.");
                    }
                    catch (Exception ex) { _log("[XFER] pull send threw: " + ex.Message); }
                    finally
                    {
                        DirectChannels.ExitFileTransfer();
                        try { _pullCts?.Dispose(); } catch { }
                        // With the source cleared, a later RC_PULL_CANCEL finds nothing to cancel.
                        _pullCts = null;
                    }
                }, 3000).ConfigureAwait(false))
                {
                    _log("[XFER] pull refused — another transfer is still running on this session.");
                    PullNone("BUSY", "another transfer is still running on this session — wait for it to finish, then retry");
                }
            });
        }

        private IEnumerable<FileEntry> Walk(IReadOnlyList<string> roots, Action<int> onProgress, CancellationToken ct)
        {
            // The shared transfer walk; what it leaves out is logged, the first
            // twenty one by one.
            var skipped = 0;
            // A root that does not normalize is passed on as given.
            roots = roots.Select(r => PathSafety.NormalizeRooted(r) ?? r).ToList();
            return TransferWalk.Walk(roots, onProgress, (WalkSkip sk) =>
            {
                // The first 20 skips are logged one by one, the 21st logs a single summary line,
                // and the rest are only counted.
                if (++skipped <= 20)
                    _log($"[XFER] pull walk: left out {(sk.IsFolder ? "the folder " : "")}{sk.Path} — {sk.Reason}");
                else if (skipped == 21)
                    _log("[XFER] pull walk: more was left out — not logged one by one.");
            }, ct);
        }

    }
}
