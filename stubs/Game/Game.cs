/*
 * Stand-in for the game that starts the co-op helper; the game itself is not here. It opens a
 * named pipe, starts the helper beside its own exe with `<pipeName> <its own process id>`, sends
 * the configuration text from its command line as one type-200 frame, prints every frame the
 * helper sends as `<type> <text>`, and sends each input line `<type> <text>` as one frame.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

public static class Game
{
const uint Magic = 0x504F4341;

public static ProcessStartInfo HelperStart(params string[] arguments)
{
    var exe = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "TrilogyCoopTransport.exe" : "TrilogyCoopTransport");
    var start = new ProcessStartInfo(exe) { UseShellExecute = false };
    foreach (var argument in arguments) start.ArgumentList.Add(argument);
    return start;
}

public static NamedPipeServerStream OpenPipe(out string name)
{
    name = "TrilogyCoop_" + Guid.NewGuid().ToString("N");
    return new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
}

public static void Send(Stream pipe, uint type, byte[] bytes)
{
    var data = new byte[12 + bytes.Length];
    BitConverter.GetBytes(Magic).CopyTo(data, 0);
    BitConverter.GetBytes(type).CopyTo(data, 4);
    BitConverter.GetBytes(bytes.Length).CopyTo(data, 8);
    bytes.CopyTo(data, 12);
    pipe.Write(data, 0, data.Length);
    pipe.Flush();
}

// Returns "<type> <UTF-8 text>", or null when the helper has closed the pipe.
public static string Receive(Stream pipe)
{
    var header = new byte[12];
    if (!Fill(pipe, header)) return null;
    var bytes = new byte[BitConverter.ToInt32(header, 8)];
    if (!Fill(pipe, bytes)) return null;
    return BitConverter.ToUInt32(header, 4) + " " + Encoding.UTF8.GetString(bytes);
}

static bool Fill(Stream pipe, byte[] data)
{
    for (int offset = 0, read; offset < data.Length; offset += read)
    {
        read = pipe.Read(data, offset, data.Length - offset);
        if (read == 0) return false;
    }
    return true;
}

static int Main(string[] args)
{
    if (args.Length != 1)
    {
        Console.Error.WriteLine("usage: Game <role|hostIp|port|code>");
        return 2;
    }
    string name;
    using (var pipe = OpenPipe(out name))
    {
        var helper = Process.Start(HelperStart(name, Environment.ProcessId.ToString()));
        pipe.WaitForConnection();
        Send(pipe, 200, Encoding.UTF8.GetBytes(args[0]));
        var printer = new Thread(() => { try { for (string text; (text = Receive(pipe)) != null; ) Console.WriteLine(text); } catch (IOException) { } });
        printer.Start();
        // The game leaves when its input ends; the helper's watchdog then ends the helper.
        var input = new Thread(() =>
        {
            try
            {
                for (string line; (line = Console.ReadLine()) != null; )
                {
                    var space = line.IndexOf(' ');
                    uint type;
                    if (!uint.TryParse(space < 0 ? line : line.Substring(0, space), out type)) continue;
                    Send(pipe, type, Encoding.UTF8.GetBytes(space < 0 ? "" : line.Substring(space + 1)));
                }
            }
            catch (IOException) { }
            Environment.Exit(0);
        });
        input.IsBackground = true;
        input.Start();
        helper.WaitForExit();
        printer.Join();
        Console.WriteLine("exit " + helper.ExitCode);
    }
    return 0;
}
}
