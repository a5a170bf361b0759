// Drives the built helper as the game does: a process with a pipe name and a process id, and the
// game's side of the pipe played here with the game stand-in's frame code.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

public class TransportTests
{
sealed class Side : IDisposable
{
    public NamedPipeServerStream Pipe;
    public Process Helper;

    /// <summary>
    /// Starts one helper against a fresh pipe. With watched at 0, the helper watches this test
    /// process, so it outlives the test body. TRILOGY_COOP_TRACE is removed so that a value
    /// inherited from the test run cannot switch tracing on. A null configuration sends nothing,
    /// which leaves the helper waiting on the pipe.
    /// </summary>
    public static Side Start(uint type, string configuration, int watched = 0, bool trace = false)
    {
        string name;
        var side = new Side { Pipe = Game.OpenPipe(out name) };
        var start = Game.HelperStart(name, (watched == 0 ? Environment.ProcessId : watched).ToString());
        start.Environment.Remove("TRILOGY_COOP_TRACE");
        if (trace) start.Environment["TRILOGY_COOP_TRACE"] = "1";
        side.Helper = Process.Start(start);
        // The helper connects to the pipe itself, so a helper that dies on start fails here after
        // 10 seconds instead of blocking the test.
        Assert.True(side.Pipe.WaitForConnectionAsync().Wait(10000));
        if (configuration != null) Game.Send(side.Pipe, type, Encoding.UTF8.GetBytes(configuration));
        return side;
    }

    public static Side Start(string configuration)
    {
        return Start(200, configuration);
    }

    // Skips other messages until one starts with any of the prefixes.
    public string Read(params string[] prefixes)
    {
        while (true)
        {
            // Receive runs on a task so that a silent helper fails the test after 20 seconds. A
            // null result means the helper closed the pipe.
            var read = Task.Run(() => Game.Receive(Pipe));
            Assert.True(read.Wait(20000), "no message from the helper");
            Assert.NotNull(read.Result);
            // Callers pass a failure prefix such as "103 " next to the one they expect, so an
            // error ends the wait instead of being skipped until the timeout.
            if (prefixes.Any(read.Result.StartsWith)) return read.Result;
        }
    }

    public void Send(uint type, string text)
    {
        Game.Send(Pipe, type, Encoding.UTF8.GetBytes(text));
    }

    public int Exit()
    {
        Assert.True(Helper.WaitForExit(10000), "helper did not exit");
        return Helper.ExitCode;
    }

    public void Dispose()
    {
        // Closing the pipe first is what ends the helper's session. The relay test relies on this
        // when the host sees the disconnect. A helper still running after 2 seconds is killed.
        Pipe.Dispose();
        if (!Helper.WaitForExit(2000)) Helper.Kill();
    }
}

/// <summary>
/// Binding port 0 lets the system pick a free port. The listener is stopped again so the helper can
/// bind that port.
/// </summary>
static int FreePort()
{
    var listener = new TcpListener(IPAddress.Loopback, 0);
    listener.Start();
    var port = ((IPEndPoint)listener.LocalEndpoint).Port;
    listener.Stop();
    return port;
}

static Side Join(int port, string code)
{
    // Fields follow the game's `role|hostIp|port|code` layout; the empty host fields elsewhere
    // leave the IP and code blank.
    return Side.Start("J|127.0.0.1|" + port + "|" + code);
}

/// <summary>
/// Flips the lowest bit of one decoded byte, so 0x41 becomes 0x40. The code must decode to at least
/// index + 1 bytes; the tests alter index 0 and index 63 of a 64-byte code.
/// </summary>
static string Altered(string code, int index)
{
    var bytes = Convert.FromBase64String(code);
    bytes[index] ^= 1;
    return Convert.ToBase64String(bytes);
}

static void Connected(out Side host, out Side joiner)
{
    var port = FreePort();
    host = Side.Start("H||" + port + "|");
    // The host announces its code as "101 <code>", and Substring(4) strips the "101 " prefix.
    joiner = Join(port, host.Read("101 ").Substring(4));
    Assert.Equal("102 Authenticated encrypted connection", joiner.Read("102 ", "103 "));
    Assert.Equal("102 Authenticated encrypted connection", host.Read("102 ", "103 "));
}

[Fact]
public void StartRejectsBadArgumentsAndConfiguration()
{
    // A single argument is rejected with exit code 2, before any pipe is involved.
    using (var helper = Process.Start(Game.HelperStart("pipe-only")))
    {
        Assert.True(helper.WaitForExit(10000));
        Assert.Equal(2, helper.ExitCode);
    }
    var port = FreePort();
    // The list holds a wrong frame type, an overlong code, a missing field and port 0. Each one
    // must make the helper exit with code 1.
    var bad = new[]
    {
        Tuple.Create(201u, "H||" + port + "|"),
        Tuple.Create(200u, "H||" + port + "|" + new string('x', 510)),
        Tuple.Create(200u, "H||" + port),
        Tuple.Create(200u, "H||0|"),
    };
    foreach (var configuration in bad)
        using (var side = Side.Start(configuration.Item1, configuration.Item2)) Assert.Equal(1, side.Exit());
}

[Fact]
public void HostAndJoinerRelayBothWaysUntilOneEnds()
{
    Side host, joiner;
    Connected(out host, out joiner);
    using (host)
    {
        using (joiner)
        {
            host.Send(3, "hello");
            Assert.Equal("3 hello", joiner.Read("3 ", "103 "));
            joiner.Send(2, "hi");
            Assert.Equal("2 hi", host.Read("2 ", "103 "));
        }
        Assert.Equal("103 The other player disconnected", host.Read("103 "));
    }
}

[Fact]
public void JoinRejectsBadInvitationAddressAndCertificate()
{
    var port = FreePort();
    using (var joiner = Join(port, Convert.ToBase64String(new byte[63])))
        Assert.Equal("103 Secure connection failed: Invitation must be the complete host code", joiner.Read("103 "));
    using (var joiner = Side.Start("J|::1|" + port + "|" + Convert.ToBase64String(new byte[64])))
        Assert.Equal("103 Secure connection failed: Enter a valid host IPv4 address", joiner.Read("103 "));
    using (var host = Side.Start("H||" + port + "|"))
    using (var joiner = Join(port, Altered(host.Read("101 ").Substring(4), 0)))
        Assert.Contains("certificate", joiner.Read("102 ", "103 "));
}

[Fact]
public void HostRejectsWrongTokensLimitsAttemptsAndReportsPortInUse()
{
    var port = FreePort();
    using (var host = Side.Start("H||" + port + "|"))
    {
        var code = host.Read("101 ").Substring(4);
        using (var joiner = Join(port, Altered(code, 63))) Assert.StartsWith("103 ", joiner.Read("102 ", "103 "));
        Assert.Equal("100 Rejected join: Invalid invitation", host.Read("100 Rejected"));
        // Three more attempts from this address, each let through to a handshake and rejected.
        for (int i = 0; i < 3; ++i)
        {
            // A bare TCP connect that is closed at once still counts as a rejected attempt on the
            // host.
            using (var client = new TcpClient()) client.Connect(IPAddress.Loopback, port);
            host.Read("100 Rejected");
        }
        // After four rejected attempts from loopback, even the correct code no longer connects.
        using (var joiner = Join(port, code)) Assert.StartsWith("103 ", joiner.Read("102 ", "103 "));
        // A second host on the port already held by the first must report the port as in use
        // instead of announcing a code.
        using (var second = Side.Start("H||" + port + "|"))
            Assert.StartsWith("103 Secure connection failed: TCP port " + port + " is already in use.", second.Read("101 ", "103 "));
    }
}

[Fact]
public void RelayEndsOnOversizedOrInvalidFrames()
{
    Side host, joiner;
    Connected(out host, out joiner);
    using (host)
    using (joiner)
    {
        // The 65-character frame from the joiner is reported as over the limit on the host's side.
        joiner.Send(2, new string('x', 65));
        Assert.Equal("103 Secure connection failed: Co-op message exceeds role limit", host.Read("103 "));
    }
    Connected(out host, out joiner);
    using (host)
    using (joiner)
    {
        // The joiner's own helper refuses frame type 7 from its game, so the failure appears on
        // the joiner side.
        joiner.Send(7, "");
        Assert.Equal("103 Secure connection failed: Invalid local co-op frame", joiner.Read("103 "));
    }
}

[Fact]
public void WatchdogEndsHelperWhenGameIsGone()
{
    int gone;
    // A helper started with no arguments exits at once, so its id names a process that has ended.
    using (var exited = Process.Start(Game.HelperStart()))
    {
        Assert.True(exited.WaitForExit(10000));
        gone = exited.Id;
    }
    // Pointed at that ended process and given no configuration, the helper must exit with code 0.
    using (var side = Side.Start(200, null, gone)) Assert.Equal(0, side.Exit());
}

[Fact]
public void TraceFileIsWrittenOnlyWhenSwitchedOn()
{
    foreach (var trace in new[] { true, false })
    {
        // Port 0 makes the helper exit with code 1 quickly. The log file is named after the
        // helper's process id and sits in the test base directory.
        using (var side = Side.Start(200, "H||0|", 0, trace))
        {
            Assert.Equal(1, side.Exit());
            var log = Path.Combine(AppContext.BaseDirectory, "coop_transport_debug_" + side.Helper.Id + ".log");
            Assert.Equal(trace, File.Exists(log));
            File.Delete(log);
        }
    }
}
}
