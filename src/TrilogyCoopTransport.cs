/*
 * Relays framed messages between a local named pipe and one TLS 1.2 connection to a remote peer.
 * Main connects to the pipe, reads a configuration frame, and then either hosts or joins. Hosting
 * uses a self-signed certificate and sends an invitation code over the pipe, then accepts the
 * first joiner who presents the matching token; joining pins the certificate hash carried in that
 * code. Relay then runs two background loops that copy frames in each direction until either side
 * fails or closes. The pipe stream is shared static state, so every write to it goes through the
 * pipeWrite lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

internal class CoopSecureTransport
{
// Diagnostic trace file, written only when TRILOGY_COOP_TRACE=1 is set at launch. By default nothing is written.
static readonly string tracePath =
    Environment.GetEnvironmentVariable("TRILOGY_COOP_TRACE") == "1"
        ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "coop_transport_debug_" + Process.GetCurrentProcess().Id + ".log")
        : "";
static readonly object traceLock = new object();
static void Trace(string text)
{
    // An empty path means tracing is off, so the method returns before taking the lock.
    if (tracePath.Length == 0) return;
    lock (traceLock)
    {
        // Each line is prefixed with Environment.TickCount, and any file error is ignored so that
        // tracing never breaks the relay.
        try { File.AppendAllText(tracePath, Environment.TickCount + " " + text + "\n"); } catch { }
    }
}

/// <summary>
/// Every frame has a 12-byte header holding Magic, the type and the payload size, each as a 4-byte
/// value. Payloads above Maximum, which is 8 MiB, are rejected on read.
/// </summary>
const uint Magic = 0x504F4341, Maximum = 8 * 1024 * 1024;

/// <summary>
/// This is the named pipe to the local game, set once in Main before any Notify, ReadFrame or Relay
/// call uses it.
/// </summary>
static Stream pipe;
/// <summary>
/// Notify runs on the accept threads and on Main, while Relay runs its network loop, so writes to
/// the pipe are serialized here to keep frames from interleaving.
/// </summary>
static readonly object pipeWrite = new object();

static Task Background(Action action)
{
    // LongRunning gives each blocking loop its own thread instead of holding a thread-pool worker.
    return Task.Factory.StartNew(action, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
}

static byte[] ReadExact(Stream stream, int count)
{
    var data = new byte[count];
    int offset = 0;
    while (offset < count)
    {
        int read = stream.Read(data, offset, count - offset);
        // A zero-byte read means the peer closed the stream, which surfaces as
        // EndOfStreamException and ends the reading loop.
        if (read == 0) throw new EndOfStreamException();
        offset += read;
    }
    return data;
}

sealed class Frame { public uint Type; public byte[] Bytes; }
static Frame ReadFrame(Stream stream, bool remote, bool host)
{
    Trace("read start " + stream.GetType().Name);
    var header = ReadExact(stream, 12);
    uint magic = BitConverter.ToUInt32(header, 0);
    uint type = BitConverter.ToUInt32(header, 4);
    uint size = BitConverter.ToUInt32(header, 8);
    // The size is checked before ReadExact allocates the payload buffer, so one frame never
    // allocates more than 8 MiB.
    if (magic != Magic || size > Maximum) throw new IOException("Invalid co-op frame");
    if (remote)
    {
        if (type < 1 || type > 6) throw new IOException("Invalid co-op message type");
        // Limits depend on type and role. Type 3 may reach Maximum only when the host sends it to
        // a joiner. Type 2 from a joiner to the host allows 64 bytes, type 4 allows 32 and type 1
        // allows 128. For example, a joiner receiving type 2 gets a limit of 0, so any payload is
        // rejected, and types 5 and 6 must always be empty.
        uint limit = type == 3 && !host ? Maximum : type == 2 && host ? 64u : type == 4 ? 32u : type == 1 ? 128u : 0;
        if (size > limit) throw new IOException("Co-op message exceeds role limit");
    }
    Trace("read header " + stream.GetType().Name + " type=" + type + " size=" + size);
    var bytes = ReadExact(stream, (int)size);
    Trace("read done " + stream.GetType().Name + " type=" + type);
    return new Frame { Type = type, Bytes = bytes };
}

/// <summary>
/// The size header is written from bytes.Length. The payload is copied into one buffer with the
/// header so that the frame goes out in a single Write.
/// </summary>
static void WriteFrame(Stream stream, uint type, byte[] bytes)
{
    Trace("write start " + stream.GetType().Name + " type=" + type + " size=" + bytes.Length);
    var data = new byte[12 + bytes.Length];
    Buffer.BlockCopy(BitConverter.GetBytes(Magic), 0, data, 0, 4);
    Buffer.BlockCopy(BitConverter.GetBytes(type), 0, data, 4, 4);
    Buffer.BlockCopy(BitConverter.GetBytes(bytes.Length), 0, data, 8, 4);
    Buffer.BlockCopy(bytes, 0, data, 12, bytes.Length);
    stream.Write(data, 0, data.Length);
    stream.Flush();
    Trace("write done " + stream.GetType().Name + " type=" + type);
}

static void Notify(uint type, string text)
{
    lock (pipeWrite) WriteFrame(pipe, type, Encoding.UTF8.GetBytes(text));
}

sealed class Peer { public TcpClient Client; public SslStream Stream; }

/// <summary>
/// This compares without exiting early. The length difference is folded into the result and only
/// the shared prefix is compared. For example, lengths 32 and 31 give 32^31=63, which is not zero,
/// so the result is false even when the prefix matches.
/// </summary>
static bool Equal(byte[] a, byte[] b)
{
    int difference = a.Length ^ b.Length;
    for (int i = 0; i < Math.Min(a.Length, b.Length); ++i) difference |= a[i] ^ b[i];
    return difference == 0;
}

static byte[] Hash(byte[] data)
{
    using (var sha = SHA256.Create()) return sha.ComputeHash(data);
}

static Peer Host(int port)
{
    RSA key = new RSACng(2048);
    var request = new CertificateRequest("CN=AlienTrilogyCoop", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    // The certificate is valid from one minute before now until one day later. It is then
    // re-imported from PFX bytes, and those bytes are zeroed afterward.
    X509Certificate2 temporary = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow.AddDays(1));
    byte[] pfx = temporary.Export(X509ContentType.Pfx);
    X509Certificate2 certificate = new X509Certificate2(
        pfx,
        "",
        X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable
    );
    Array.Clear(pfx, 0, pfx.Length);
    temporary.Dispose();
    var token = new byte[32];
    using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(token);
    var code = new byte[64];
    // The 64-byte invitation holds the SHA-256 of the certificate in its first 32 bytes and the
    // random token in the last 32. Join splits it in the same order.
    Buffer.BlockCopy(Hash(certificate.RawData), 0, code, 0, 32);
    Buffer.BlockCopy(token, 0, code, 32, 32);
    var listener = new TcpListener(IPAddress.Any, port);
    // With ExclusiveAddressUse set, other sockets cannot bind the same port, and a port that is
    // taken turns into the readable message below.
    listener.Server.ExclusiveAddressUse = true;
    try { listener.Start(4); }
    catch (SocketException exception)
    {
        listener.Stop();
        if (exception.SocketErrorCode == SocketError.AddressAlreadyInUse)
            throw new IOException("TCP port " + port + " is already in use. Choose another port in the co-op menu; your friend must use the same port.");
        throw;
    }
    Notify(101, Convert.ToBase64String(code));
    Notify(100, "Waiting for a friend on TCP port " + port);
    var completion = new TaskCompletionSource<Peer>();
    var slots = new SemaphoreSlim(2);
    var attempts = new Dictionary<string, Tuple<DateTime, int>>();
    var gate = new object();
    int winner = 0;
    Background(() =>
    {
        try
        {
            while (!completion.Task.IsCompleted)
            {
                var socket = listener.AcceptTcpClient();
                string address = ((IPEndPoint)socket.Client.RemoteEndPoint).Address.ToString();
                bool allowed;
                lock (gate)
                {
                    Tuple<DateTime, int> counter;
                    // Each address gets a one-minute window that starts at its first attempt. When
                    // a new window begins and the table already holds 128 addresses, the whole
                    // table is dropped.
                    if (!attempts.TryGetValue(address, out counter) || DateTime.UtcNow - counter.Item1 > TimeSpan.FromMinutes(1))
                    {
                        if (attempts.Count >= 128) attempts.Clear();
                        counter = Tuple.Create(DateTime.UtcNow, 0);
                    }
                    // Attempts are counted even when they are refused. The first four attempts in
                    // a window are allowed, and the fifth within that minute is closed straight
                    // away.
                    allowed = counter.Item2 < 4;
                    attempts[address] = Tuple.Create(counter.Item1, counter.Item2 + 1);
                }
                // Wait(0) does not block, so a third simultaneous handshake is refused instead of
                // queued.
                if (!allowed || !slots.Wait(0))
                {
                    socket.Close();
                    continue;
                }
                Background(() =>
                {
                    SslStream stream = null;
                    Timer authenticationTimeout = null;
                    bool connected = false;
                    try
                    {
                        socket.NoDelay = true;
                        socket.ReceiveTimeout = 5000;
                        socket.SendTimeout = 5000;
                        // The timer closes the socket if the TLS handshake and token check take
                        // longer than five seconds, which makes the blocking calls below throw.
                        authenticationTimeout = new Timer(state => { try { socket.Close(); } catch { } }, null, 5000, Timeout.Infinite);
                        stream = new SslStream(socket.GetStream(), false);
                        stream.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                        if (!Equal(token, ReadExact(stream, 32))) throw new AuthenticationException("Invalid invitation");
                        // Only the first joiner to present a valid token sets winner to 1. Later
                        // valid joiners are refused with Session full.
                        if (Interlocked.CompareExchange(ref winner, 1, 0) != 0) throw new IOException("Session full");
                        stream.WriteByte(1);
                        stream.Flush();
                        authenticationTimeout.Dispose();
                        authenticationTimeout = null;
                        stream.ReadTimeout = 15000;
                        stream.WriteTimeout = 5000;
                        connected = true;
                        completion.TrySetResult(new Peer { Client = socket, Stream = stream });
                        // Stopping the listener makes the pending AcceptTcpClient throw. The outer
                        // catch ignores that because the completion is already set.
                        listener.Stop();
                    }
                    catch (Exception exception) { Notify(100, "Rejected join: " + exception.GetBaseException().Message); }
                    finally { if (authenticationTimeout != null) authenticationTimeout.Dispose(); if (!connected) { if (stream != null) stream.Dispose(); socket.Close(); } slots.Release(); }
                });
            }
        }
        catch (Exception exception) { if (!completion.Task.IsCompleted) completion.TrySetException(exception); }
    });
    // This blocks until a joiner wins. An accept-loop failure arrives wrapped in
    // AggregateException, and Main unwraps it with GetBaseException.
    return completion.Task.Result;
}

static Peer Join(string ip, int port, string code)
{
    byte[] invitation = Convert.FromBase64String(code);
    if (invitation.Length != 64) throw new AuthenticationException("Invitation must be the complete host code");
    var expected = new byte[32];
    var token = new byte[32];
    Buffer.BlockCopy(invitation, 0, expected, 0, 32);
    Buffer.BlockCopy(invitation, 32, token, 0, 32);
    IPAddress address;
    if (!IPAddress.TryParse(ip, out address) || address.AddressFamily != AddressFamily.InterNetwork) throw new IOException("Enter a valid host IPv4 address");
    var socket = new TcpClient(AddressFamily.InterNetwork);
    Notify(100, "Connecting securely to " + ip + ":" + port);
    var connection = socket.ConnectAsync(address, port);
    // The connect attempt is abandoned after ten seconds.
    if (!connection.Wait(10000)) { socket.Close(); throw new IOException("Host unreachable: check public IP, TCP port forwarding and CGNAT"); }
    socket.NoDelay = true;
    socket.ReceiveTimeout = 5000;
    socket.SendTimeout = 5000;
    var stream = new SslStream(socket.GetStream(), false, delegate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
        {
            // Chain and name errors are ignored. The certificate is accepted only when its SHA-256
            // equals the first half of the invitation.
            return cert != null && Equal(expected, Hash(cert.GetRawCertData()));
        });
    Timer authenticationTimeout = new Timer(state => { try { socket.Close(); } catch { } }, null, 5000, Timeout.Infinite);
    try
    {
        stream.AuthenticateAsClient("AlienTrilogyCoop", null, SslProtocols.Tls12, false);
        stream.Write(token, 0, token.Length);
        stream.Flush();
        // The host sends the byte 1 only after the token matches and the session slot is won.
        if (stream.ReadByte() != 1) throw new AuthenticationException("Host did not accept invitation");
    }
    finally { authenticationTimeout.Dispose(); }
    stream.ReadTimeout = 15000;
    stream.WriteTimeout = 5000;
    return new Peer { Client = socket, Stream = stream };
}

static void Relay(Peer peer, bool host)
{
    Notify(102, "Authenticated encrypted connection");
    var network = Background(() =>
    {
        while (true)
        {
            // Network frames are checked for type and role-specific size before they are forwarded
            // to the game.
            Frame frame = ReadFrame(peer.Stream, true, host);
            lock (pipeWrite) WriteFrame(pipe, frame.Type, frame.Bytes);
        }
    });
    var local = Background(() =>
    {
        while (true)
        {
            Frame frame = ReadFrame(pipe, false, host);
            // Local frames skip the size limits, but only types 1 to 6 may be sent to the peer.
            if (frame.Type < 1 || frame.Type > 6) throw new IOException("Invalid local co-op frame");
            WriteFrame(peer.Stream, frame.Type, frame.Bytes);
        }
    });
    int finished = Task.WaitAny(network, local);
    // GetResult rethrows the exception that ended the first finished loop. EndOfStreamException
    // is a normal disconnect, so Relay returns and Main reports it as one. The peer is closed
    // whichever loop ended first.
    try { (finished == 0 ? network : local).GetAwaiter().GetResult(); }
    catch (EndOfStreamException) { }
    finally { peer.Client.Close(); peer.Stream.Dispose(); }
}

static int Main(string[] args)
{
    ThreadPool.SetMinThreads(16, 16);
    try
    {
        // Exactly two arguments are expected: the pipe name and the id of the process to watch.
        // Any other count returns exit code 2.
        if (args.Length != 2) return 2;
        int hostProcess = int.Parse(args[1]);
        // The watchdog checks every 500 ms and exits the helper when the watched process has
        // exited or can no longer be found.
        Background(() => { while (true) { Thread.Sleep(500); try { if (Process.GetProcessById(hostProcess).HasExited) Environment.Exit(0); } catch { Environment.Exit(0); } } });
        using (var client = new NamedPipeClientStream(".", args[0], PipeDirection.InOut, PipeOptions.Asynchronous))
        {
        client.Connect(5000);
        pipe = client;
        Frame configuration = ReadFrame(pipe, false, false);
        // The configuration is a type 200 frame of at most 512 bytes, holding four fields
        // separated by '|': role, host address, port and invitation code. A role of "H" means
        // host.
        if (configuration.Type != 200 || configuration.Bytes.Length > 512) throw new IOException("Invalid transport configuration");
        string[] parts = Encoding.UTF8.GetString(configuration.Bytes).Split('|');
        bool host = parts[0] == "H";
        int port;
        if (parts.Length != 4 || !int.TryParse(parts[2], out port) || port < 1 || port > 65535) throw new IOException("Invalid host port");
        try
        {
            Peer peer = host ? Host(port) : Join(parts[1], port, parts[3]);
            Relay(peer, host);
            Notify(103, "The other player disconnected");
        }
        catch (Exception exception)
        {
            // Connection failures are reported as a type 103 message, the same type used for a
            // normal disconnect, so the exit code stays 0.
            Notify(103, "Secure connection failed: " + exception.GetBaseException().Message);
            Thread.Sleep(200);
        }
        }
        return 0;
    }
    catch { return 1; }
}
}
