using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace PriviRen.RC.Shared;

/// <summary>
/// One EXTRA TCP hop between a broker bridge session and its remote control
/// handler — for when the client's own network policy stops the direct
/// connection to the broker.
///
/// The hop's challenge is a raw 32-byte random token, sent before anything
/// else on the stream. A connection that answers with the same token is the
/// peer; after that the same stream belongs to the bridge and everything above
/// frames normally.
/// </summary>
internal static class BridgeHop
{
    /// <summary>Length of the random token, in bytes.</summary>
    public const int TokenLength = 32;

    /// <summary>A peer that connects and sends nothing is dropped after this.
    /// Generous for a LAN and a slow link, short enough that one idle
    /// connection cannot hold a slot open.</summary>
    public const int TokenDeadlineMs = 2000;

    /// <summary>How many connections awaiting their token one listener keeps.
    /// When a new connection would exceed this, the oldest waiting one is
    /// cancelled, so a crowd of silent peers cannot keep the legitimate one
    /// out for long.</summary>
    public const int MaxPending = 32;

    /// <summary>
    /// Each call makes a fresh random token; the sender and the listener must be handed the same
    /// bytes.
    /// </summary>
    public static byte[] NewToken() => RandomNumberGenerator.GetBytes(TokenLength);

    /// <summary>Sending end: write the token before anything else.</summary>
    public static void SendToken(Stream stream, byte[] token)
    {
        if (token == null || token.Length != TokenLength)
            throw new ArgumentException("a bridge token is exactly " + TokenLength + " bytes", nameof(token));
        // The token is written before any other byte because the accepting side reads exactly
        // TokenLength bytes first and treats them as the token.
        stream.Write(token, 0, token.Length);
        stream.Flush();
    }

    /// <summary>
    /// Accept until one connection answers with the token.
    ///
    /// Connections are checked concurrently: each accepted connection gets its
    /// own <see cref="TokenDeadlineMs"/> to send the token, so a peer that
    /// connects and says nothing cannot hold up the ones behind it. The first
    /// connection whose token matches is returned; every other one is closed
    /// and counted as refused. The method returns once the winner is found,
    /// the accept loop ends or <paramref name="ct"/> is cancelled, and only
    /// after every check it started has finished.
    /// </summary>
    public static async Task<(TcpClient? Winner, int Refused)> AcceptWithTokenAsync(
        TcpListener listener, byte[] token, CancellationToken ct)
    {
        // Checked here as well, so a wrong-length token fails at once instead of no connection
        // ever matching.
        if (token == null || token.Length != TokenLength)
            throw new ArgumentException("a bridge token is exactly " + TokenLength + " bytes", nameof(token));

        // The winner wakes the wait, not the accept loop.
        var winner = new TaskCompletionSource<TcpClient?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var refused = 0;
        // Linked to the caller's token, so cancelling ct also stops the accept loop and every
        // check.
        var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // The waiting room: connections whose token is still outstanding,
        // oldest first. Past MaxPending the oldest one is cancelled.
        object gate = new();
        var waiting = new Queue<Waiting>();
        var checks = new List<Task>();

        async Task CheckOneAsync(Waiting w)
        {
            bool won = false;
            try
            {
                w.Client.NoDelay = true;
                // Each check has its own deadline on a source linked to stop. A deadline, a
                // displacement or the stop all end the read.
                w.Cts.CancelAfter(TokenDeadlineMs);
                var got = new byte[TokenLength];
                await w.Client.GetStream().ReadExactlyAsync(got, w.Cts.Token).ConfigureAwait(false);
                // TrySetResult lets only the first match win. A later connection with the right
                // token is closed and counted as refused.
                won = CryptographicOperations.FixedTimeEquals(got, token) && winner.TrySetResult(w.Client);
            }
            catch { /* silence, a timeout, or a peer speaking something else */ }
            finally
            {
                // A connection that is not the winner is closed where it
                // stands; the winner is handed to the caller.
                if (!won)
                {
                    Interlocked.Increment(ref refused);
                    try { w.Client.Dispose(); }
                    catch { /* already gone */ }
                }
                // Once this source is disposed, cancelling it throws ObjectDisposedException,
                // which is why the displacement cancel catches that exception.
                w.Cts.Dispose();
            }
        }

        try
        {
            async Task AcceptLoopAsync()
            {
                try
                {
                    while (!stop.IsCancellationRequested)
                    {
                        var c = await listener.AcceptTcpClientAsync(stop.Token).ConfigureAwait(false);
                        var w = new Waiting { Client = c, Cts = CancellationTokenSource.CreateLinkedTokenSource(stop.Token) };
                        Waiting? displaced = null;
                        lock (gate)
                        {
                            waiting.Enqueue(w);
                            // A queued entry leaves only by displacement, so the one displaced may
                            // already have finished its check.
                            if (waiting.Count > MaxPending)
                                displaced = waiting.Dequeue();
                            // Sweep finished checks so the list stays bounded.
                            if (checks.Count >= 256)
                                checks.RemoveAll(static t => t.IsCompleted);
                            // The check is added under the lock so the snapshot taken after the
                            // stop includes every check started.
                            checks.Add(CheckOneAsync(w));
                        }
                        // Cancelled, not disposed: the check owns its socket and
                        // closes it in its own finally.
                        try { displaced?.Cts.Cancel(); }
                        catch (ObjectDisposedException) { /* the check already finished */ }
                    }
                }
                catch (OperationCanceledException) { /* stopped */ }
                catch (ObjectDisposedException) { /* listener closed */ }
                catch (SocketException) { /* listener failed — ends the loop */ }
            }

            // The loop runs on the thread pool so the wait below can see either the winner or the
            // loop ending.
            var accepting = Task.Run(() => AcceptLoopAsync());
            await Task.WhenAny(winner.Task, accepting).ConfigureAwait(false);

            // Stop accepting and tell every outstanding check to give up.
            try { stop.Cancel(); }
            catch { /* nothing left to cancel */ }

            try { await accepting.ConfigureAwait(false); }
            catch { /* cancelled */ }

            Task[] all;
            lock (gate) all = checks.ToArray();
            // This waits for every check, so no socket is still being read or closed once the
            // method returns. Their failures were already counted.
            try { await Task.WhenAll(all).ConfigureAwait(false); } catch { }

            // The winner is null when the loop ended or ct was cancelled without a matching
            // connection.
            return (winner.Task.IsCompletedSuccessfully ? winner.Task.Result : null, refused);
        }
        finally
        {
            // Disposed only after all checks have finished, because their linked sources depend on
            // it.
            stop.Dispose();
        }
    }

    private sealed class Waiting
    {
        public required TcpClient Client;
        public required CancellationTokenSource Cts;
    }
}
