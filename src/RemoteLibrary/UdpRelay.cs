/*
 * Relays UDP datagrams between pairs of endpoints that share an authorized token, using one socket
 * read by a background loop. Authorize must add a token before an allocate control packet can bind
 * endpoints to it. Bind fills slot 0 and then slot 1 of that token's Allocation and records each
 * endpoint in _tokenByEp. Forward later uses that map to send each non-control datagram to the
 * other slot. The three static dictionaries are shared by the Start loop, the reaper and SelfTest,
 * and the counters are updated with Interlocked.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RemoteLibrary
{
    /// <summary>
    /// In-process UDP relay. Peers that cannot reach each other directly pair up through this port.
    /// Datagrams are forwarded as they are between the two endpoints bound to the same token.
    /// Control packets: magic(4) = "RSU1", type(1), tokenLen(1), token, optional txid(8).
    ///   type 0 allocate, 1 allocAck (echoes token and txid, then the slot byte), 2 keepalive.
    /// An unauthorized token or a full allocation table gets no ack.
    /// </summary>
    public static class UdpRelay
    {
        /// <summary>
        /// Compared with the first four bytes of every datagram, so any datagram that starts with
        /// these bytes is parsed as control and is never forwarded.
        /// </summary>
        private const uint ControlMagic = 0x31555352; // "RSU1" LE
        private const byte TypeAlloc = 0, TypeAllocAck = 1, TypeKeepAlive = 2;
        /// <summary>
        /// Cap on live tokens in _byToken; once 512 are held, an allocate for a new token is
        /// refused by Bind.
        /// </summary>
        private const int MaxAllocations = 512;
        /// <summary>
        /// Limits both Authorize and the tokenLen header byte, so a longer token can't be
        /// authorized or parsed.
        /// </summary>
        private const int MaxTokenLen = 40;
        /// <summary>
        /// An allocation with no allocate, keepalive or forwarded traffic for this long is removed
        /// by ReapLoop, which checks every 10 seconds, so removal comes after 60 to about 70
        /// seconds of silence.
        /// </summary>
        private const long IdleReapMs = 60_000;
        private const int SioUdpConnReset = unchecked((int)0x9800000C);
        /// <summary>
        /// Pairs the two endpoints of one token; its fields are guarded by locking the instance
        /// itself.
        /// </summary>
        private sealed class Allocation
        {
            public IPEndPoint Ep0, Ep1;
            /// <summary>
            /// Environment.TickCount64 milliseconds, refreshed on bind, on keepalive and on every
            /// forward in either direction.
            /// </summary>
            public long LastSeenTicks;
        }
        private static readonly ConcurrentDictionary<string, Allocation> _byToken = new();
        /// <summary>
        /// Keys are IPEndPoint.ToString() text, the same form that Bind and Forward compare with.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> _tokenByEp = new(); // endpoint → token
        /// <summary>
        /// Only the presence of a key matters; the byte value is ignored.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> _valid = new();       // authorized tokens
        private static Socket _sock;
        public static int Port { get; private set; }
        /// <summary>
        /// Public static fields so Interlocked can update them by ref; they are running totals
        /// since start and include SelfTest traffic.
        /// </summary>
        public static long PacketsForwarded, BytesForwarded, PacketsDropped, Allocations;
        /// Authorize a session token. Binding alone requires prior authorization.
        public static void Authorize(string token)
        {
            // Null, empty or over-long tokens are ignored, and authorizing a token again only
            // overwrites its entry.
            if (!string.IsNullOrEmpty(token) && token.Length <= MaxTokenLen) _valid[token] = 1;
        }

        /// <summary>
        /// Port 0 lets the OS choose a free port, which is then published through Port. Any failure
        /// while creating or binding disposes the socket and leaves the relay off with only a
        /// console message, so callers get no exception.
        /// </summary>
        public static void Start(int port)
        {
            try
            {
                _sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                // Each socket option is best effort, so a platform that rejects one still gets a
                // working relay.
                try { _sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true); } catch { }
                try { _sock.ReceiveBufferSize = 4 << 20; } catch { }
                try { _sock.SendBufferSize = 1 << 20; } catch { }
                // Windows: disable ICMP port-unreachable connreset on this socket
                if (OperatingSystem.IsWindows())
                    try { _sock.IOControl(SioUdpConnReset, new byte[4], null); } catch { } // SIO_UDP_CONNRESET
                _sock.Bind(new IPEndPoint(IPAddress.Any, port));
                Port = ((IPEndPoint)_sock.LocalEndPoint).Port;
                // Neither task is awaited, and Loop never exits.
                _ = Task.Run(() => Loop(_sock));
                _ = Task.Run(ReapLoop);
                Console.WriteLine("[relay] UDP media relay on 0.0.0.0:{0}", Port);
            }
            catch (Exception ex) { _sock?.Dispose(); Console.WriteLine("[relay] disabled — bind failed: " + ex.Message); }
        }

        /// <summary>
        /// One receive at a time reuses a single 2048-byte buffer, so each datagram is fully
        /// handled, including the synchronous send, before the next one is read. Receive errors
        /// just retry, and datagrams under four bytes are skipped because the magic can't be read
        /// from them.
        /// </summary>
        private static async Task Loop(Socket sock)
        {
            var buf = new byte[2048];
            var remote = new IPEndPoint(IPAddress.Any, 0);
            while (true)
            {
                SocketReceiveFromResult r;
                try { r = await sock.ReceiveFromAsync(new ArraySegment<byte>(buf), SocketFlags.None, remote); }
                catch { continue; }
                if (r.ReceivedBytes < 4 || r.RemoteEndPoint is not IPEndPoint from) continue;
                try
                {
                    if (BitConverter.ToUInt32(buf, 0) == ControlMagic) { HandleControl(sock, buf, r.ReceivedBytes, from); continue; }
                    Forward(sock, buf, r.ReceivedBytes, from);
                }
                catch { }
            }
        }

        /// <summary>
        /// For allocate, the ack is always 6 + tokenLen + 8 + 1 bytes. With a 22-character token
        /// that is 37 bytes, with the txid at 28..35 and the slot at 36. If the request had no
        /// txid, those eight bytes stay zero, so the slot byte keeps a fixed offset. A keepalive
        /// for a known token only refreshes LastSeenTicks and gets no reply, and other types are
        /// ignored.
        /// </summary>
        private static void HandleControl(Socket sock, byte[] buf, int n, IPEndPoint from)
        {
            if (n < 6) return;
            byte type = buf[4];
            int tokenLen = buf[5];
            // Rejects a zero length and any length the received bytes can't hold, e.g. n = 20 with
            // tokenLen 22.
            if (tokenLen <= 0 || tokenLen > MaxTokenLen || 6 + tokenLen > n) return;
            string token = Encoding.ASCII.GetString(buf, 6, tokenLen);
            if (type == TypeAlloc)
            {
                int slot = Bind(token, from);
                // A refusal is counted as a drop and gets no reply, so the client sees only a
                // timeout.
                if (slot < 0) { Interlocked.Increment(ref PacketsDropped); return; }
                // Echo the optional 8-byte txid back to the probing side; append slot.
                bool hasTx = 6 + tokenLen + 8 <= n;
                var ack = new byte[6 + tokenLen + 8 + 1];
                BitConverter.TryWriteBytes(ack.AsSpan(0), ControlMagic);
                ack[4] = TypeAllocAck;
                ack[5] = (byte)tokenLen;
                System.Buffer.BlockCopy(buf, 6, ack, 6, tokenLen);
                if (hasTx) System.Buffer.BlockCopy(buf, 6 + tokenLen, ack, 6 + tokenLen, 8);
                ack[6 + tokenLen + 8] = (byte)slot;
                try { sock.SendTo(ack, ack.Length, SocketFlags.None, from); } catch { }
            }
            else if (type == TypeKeepAlive && _byToken.TryGetValue(token, out var alloc))
                alloc.LastSeenTicks = Environment.TickCount64;
        }

        /// Returns the slot (0/1) the endpoint now occupies for this token, or -1 if refused.
        private static int Bind(string token, IPEndPoint from)
        {
            // The token is checked before any table entry is made, so an unauthorized token never
            // takes a slot.
            if (!_valid.ContainsKey(token)) return -1;
            var alloc = _byToken.GetOrAdd(token, _ =>
            {
                // When the table is full the factory returns null, and GetOrAdd stores that null
                // under the token.
                if (_byToken.Count >= MaxAllocations) return null;
                Interlocked.Increment(ref Allocations);
                return new Allocation();
            });
            // Removes the stored entry only if its value is still null, so a real Allocation added
            // meanwhile for this token is left alone.
            if (alloc == null) { _byToken.TryRemove(new KeyValuePair<string, Allocation>(token, null)); return -1; }
            lock (alloc)
            {
                string fs = from.ToString();
                // An endpoint already in a slot gets the same slot back, so repeated allocates
                // from one peer only refresh the timestamp.
                if (alloc.Ep0 != null && alloc.Ep0.ToString() == fs) { alloc.LastSeenTicks = Environment.TickCount64; return 0; }
                if (alloc.Ep1 != null && alloc.Ep1.ToString() == fs) { alloc.LastSeenTicks = Environment.TickCount64; return 1; }
                int slot;
                // The first new endpoint takes slot 0 and the second takes slot 1; a third
                // distinct endpoint is refused while both are held.
                if (alloc.Ep0 == null) { alloc.Ep0 = from; slot = 0; }
                else if (alloc.Ep1 == null) { alloc.Ep1 = from; slot = 1; }
                else return -1;
                alloc.LastSeenTicks = Environment.TickCount64;
                // Only newly bound endpoints reach this line; an endpoint that allocates under a
                // second token is remapped to that token here.
                _tokenByEp[fs] = token;
                return slot;
            }
        }

        /// <summary>
        /// Looks up the sender's token and allocation, picks the opposite slot under the lock and
        /// sends outside it. A datagram from a bound peer whose partner hasn't allocated yet is
        /// dropped, but it still refreshes the allocation.
        /// </summary>
        private static void Forward(Socket sock, byte[] buf, int n, IPEndPoint from)
        {
            if (!_tokenByEp.TryGetValue(from.ToString(), out var token) || !_byToken.TryGetValue(token, out var alloc))
            { Interlocked.Increment(ref PacketsDropped); return; }
            IPEndPoint other;
            lock (alloc)
            {
                string fs = from.ToString();
                other = alloc.Ep0 != null && alloc.Ep0.ToString() == fs ? alloc.Ep1
                      : alloc.Ep1 != null && alloc.Ep1.ToString() == fs ? alloc.Ep0 : null;
                alloc.LastSeenTicks = Environment.TickCount64;
            }
            if (other == null) { Interlocked.Increment(ref PacketsDropped); return; }
            try
            {
                sock.SendTo(buf, n, SocketFlags.None, other);
                Interlocked.Increment(ref PacketsForwarded);
                Interlocked.Add(ref BytesForwarded, n);
            }
            catch { Interlocked.Increment(ref PacketsDropped); }
        }

        /// <summary>
        /// Sweeps every 10 seconds. A reaped token is also removed from _valid, so it must be
        /// authorized again before its peers can reallocate. Both of its endpoint mappings are
        /// cleared, so later datagrams from those peers are dropped.
        /// </summary>
        private static async Task ReapLoop()
        {
            while (true)
            {
                try { await Task.Delay(10_000); } catch { break; }
                long now = Environment.TickCount64;
                foreach (var kv in _byToken)
                {
                    // A full table's allocate may briefly leave a null placeholder; skip it.
                    if (kv.Value == null || now - kv.Value.LastSeenTicks < IdleReapMs) continue;
                    if (_byToken.TryRemove(kv.Key, out var a))
                    {
                        _valid.TryRemove(kv.Key, out _);
                        lock (a) { if (a.Ep0 != null) _tokenByEp.TryRemove(a.Ep0.ToString(), out _); if (a.Ep1 != null) _tokenByEp.TryRemove(a.Ep1.ToString(), out _); }
                    }
                }
            }
        }

        /// Loopback self-test: three clients, allocate, forward both ways, compare bytes.
        /// Uses its own relay port so it never clashes with a running listener.
        public static string SelfTest()
        {
            // Builds an allocate request with a random eight-byte txid after the token.
            static byte[] AllocPkt(string tok)
            {
                var tk = Encoding.ASCII.GetBytes(tok);
                var p = new byte[6 + tk.Length + 8];
                BitConverter.TryWriteBytes(p.AsSpan(0), ControlMagic);
                p[4] = TypeAlloc; p[5] = (byte)tk.Length;
                System.Buffer.BlockCopy(tk, 0, p, 6, tk.Length);
                BitConverter.TryWriteBytes(p.AsSpan(6 + tk.Length), Random.Shared.NextInt64()); // txid for the ack
                return p;
            }
            // Accepts any datagram of at least six bytes that carries the magic and the ack type
            // within 1.5 seconds; the txid and slot aren't checked.
            static bool AckOk(Socket sc)
            {
                var ab = new byte[64];
                try { sc.ReceiveTimeout = 1500; int an = sc.Receive(ab); return an >= 6 && BitConverter.ToUInt32(ab, 0) == ControlMagic && ab[4] == TypeAllocAck; }
                catch { return false; }
            }
            // The test binds its own loopback socket and runs a copy of Loop on it, but
            // HandleControl, Bind and Forward still use the shared static tables and counters.
            var relay = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                if (OperatingSystem.IsWindows())
                    try { relay.IOControl(SioUdpConnReset, new byte[4], null); } catch { }
                relay.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                var relayEp = (IPEndPoint)relay.LocalEndPoint;
                bool Xfer(Socket from, Socket to, int size)
                {
                    // Seeding Random with size makes the payload repeatable. The zero first byte
                    // keeps it from starting with the magic, so the relay forwards it instead of
                    // parsing it as control.
                    var payload = new byte[size]; new Random(size).NextBytes(payload); payload[0] = 0x00;
                    from.SendTo(payload, relayEp);
                    var got = new byte[size + 16];
                    try
                    {
                        to.ReceiveTimeout = 1500;
                        // A receive of a different length, a byte mismatch or a 1.5-second timeout
                        // all count as failure.
                        if (to.Receive(got) != size) return false;
                        for (int i = 0; i < size; i++) if (got[i] != payload[i]) return false;
                        return true;
                    }
                    catch { return false; }
                }
                var cts = new CancellationTokenSource();
                // Stops when the token is cancelled or a receive throws.
                _ = Task.Run(async () => {
                    var buf = new byte[2048]; var any = new IPEndPoint(IPAddress.Any, 0);
                    while (!cts.IsCancellationRequested)
                    {
                        SocketReceiveFromResult r;
                        try { r = await relay.ReceiveFromAsync(new ArraySegment<byte>(buf), SocketFlags.None, any, cts.Token); }
                        catch { break; }
                        if (r.ReceivedBytes < 4 || r.RemoteEndPoint is not IPEndPoint from) continue;
                        try { if (BitConverter.ToUInt32(buf, 0) == ControlMagic) HandleControl(relay, buf, r.ReceivedBytes, from); else Forward(relay, buf, r.ReceivedBytes, from); }
                        catch { }
                    }
                });
                const string tok = "rvr-selftest0000000000";
                Authorize(tok);
                using var a = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                using var b = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                if (OperatingSystem.IsWindows()) { try { a.IOControl(SioUdpConnReset, new byte[4], null); } catch { } try { b.IOControl(SioUdpConnReset, new byte[4], null); } catch { } }
                a.Bind(new IPEndPoint(IPAddress.Loopback, 0)); b.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                a.SendTo(AllocPkt(tok), relayEp);
                bool aAck = AckOk(a);
                // b allocates after a, so a holds slot 0 and b holds slot 1.
                b.SendTo(AllocPkt(tok), relayEp);
                bool bAck = AckOk(b);
                bool fwdAB = Xfer(a, b, 1200);
                bool fwdBA = Xfer(b, a, 1200);
                // Negative probes: an unknown token must be refused (no ack), and traffic from
                // a socket that never allocated must be dropped (no forward receipt).
                using var c = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                if (OperatingSystem.IsWindows()) { try { c.IOControl(SioUdpConnReset, new byte[4], null); } catch { } }
                c.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                // This token is never authorized, so Bind refuses it.
                c.SendTo(AllocPkt("rvr-unauthorized000000"), relayEp);
                bool refusedNoAck = !AckOk(c);
                // Its first byte differs from the magic's, so it takes the forward path, and c has
                // no endpoint mapping.
                byte[] unreg = new byte[64]; unreg[0] = 0x11;
                c.SendTo(unreg, relayEp);
                bool dropOk;
                // A receive timeout throws, which is the expected outcome and sets dropOk.
                try { c.ReceiveTimeout = 500; c.Receive(new byte[128]); dropOk = false; }
                catch { dropOk = true; }
                cts.Cancel();
                // Only the self-test's own endpoint mappings are removed, so a running relay's
                // peers keep theirs.
                _byToken.TryRemove(tok, out _); _tokenByEp.TryRemove(a.LocalEndPoint.ToString(), out _); _tokenByEp.TryRemove(b.LocalEndPoint.ToString(), out _); _valid.TryRemove(tok, out _);
                // OK requires every check to pass, and the returned string lists each result.
                bool ok = aAck && bAck && fwdAB && fwdBA && refusedNoAck && dropOk;
                return $"UdpRelay self-test: alloc[a={aAck} b={bAck}] forward[a->b={fwdAB} b->a={fwdBA}] " +
                       $"unknownTokenRefused={refusedNoAck} unregisteredDropped={dropOk} => {(ok ? "OK" : "FAIL")}";
            }
            finally { relay.Dispose(); }
        }
    }
}
