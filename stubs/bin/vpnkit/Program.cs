// Stand-in for vpnkit's diagnostics server: every connection to the named pipe given by
// --diagnostics (\\.\pipe\NAME) gets a ustar archive holding vpnkit.log, then is closed.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

static class Program
{
    static void Main(string[] args)
    {
        string pipe = null;
        for (int i = 0; i < args.Length; i++)
            if (args[i].StartsWith("--diagnostics=")) pipe = args[i].Substring(14);
            else if (args[i] == "--diagnostics" && i + 1 < args.Length) pipe = args[++i];
        if (pipe == null) { Thread.Sleep(Timeout.Infinite); return; }
        // \\.\pipe\X -> X; also when Mono's argument splitting ate the backslashes (\.pipeX)
        pipe = Regex.Replace(pipe, @"^\\*\.\\*pipe\\*", "", RegexOptions.IgnoreCase);
        string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "vpnkit.log");
        var server = Listen(pipe);
        while (true)
        {
            server.WaitForConnection();
            var next = Listen(pipe); // keep the socket listening while this one is served
            try { var tar = Tar("vpnkit.log", File.Exists(log) ? File.ReadAllBytes(log) : new byte[0]); server.Write(tar, 0, tar.Length); server.Flush(); }
            catch (IOException) { }
            server.Dispose();
            server = next;
        }
    }

    static NamedPipeServerStream Listen(string name) =>
        new NamedPipeServerStream(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);

    static byte[] Tar(string name, byte[] data)
    {
        var tar = new byte[512 + (data.Length + 511) / 512 * 512 + 1024];
        void Put(int at, string s) => Encoding.ASCII.GetBytes(s, 0, s.Length, tar, at);
        Put(0, name);
        Put(100, "0000644"); Put(108, "0000000"); Put(116, "0000000");
        Put(124, Convert.ToString(data.Length, 8).PadLeft(11, '0'));
        Put(136, Convert.ToString(DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 8).PadLeft(11, '0'));
        Put(148, "        "); tar[156] = (byte)'0';
        Put(257, "ustar\0" + "00"); Put(265, "root"); Put(297, "root");
        int sum = 0; for (int i = 0; i < 512; i++) sum += tar[i];
        Put(148, Convert.ToString(sum, 8).PadLeft(6, '0') + "\0 ");
        Buffer.BlockCopy(data, 0, tar, 512, data.Length);
        return tar;
    }
}
