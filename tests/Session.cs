using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace VoiceChannelBot.Tests
{
    /// <summary>
    /// The built stand-in Discord server on a free loopback port, and the built bot started
    /// against it from the stand-in's bot folder. Both are ended on Dispose.
    /// </summary>
    sealed class Session : IDisposable
    {
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        static readonly string Build = Path.GetRelativePath(Path.Combine(Root, "tests"), AppContext.BaseDirectory);
        public static readonly string BotDll = Path.Combine(Root, "src", Build, "VoiceChannelBot.dll");
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

        readonly Process server, bot;
        readonly BlockingCollection<string> serverLines = new BlockingCollection<string>();

        public Session()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            server = Start(Path.Combine(Root, "stubs/DiscordServer", Build, "DiscordServer.dll"), Root, "--urls http://127.0.0.1:" + port);
            var listening = new TaskCompletionSource();
            server.ErrorDataReceived += (_, e) => { if (e.Data?.Contains("Now listening on") == true) listening.TrySetResult(); };
            server.OutputDataReceived += (_, e) => { if (e.Data != null) serverLines.Add(e.Data); };
            server.BeginErrorReadLine();
            server.BeginOutputReadLine();
            Await(listening.Task, "the stand-in server did not start");

            bot = Start(BotDll, Path.Combine(Root, "stubs/DiscordServer/bot"), "", port);
            var ready = new TaskCompletionSource();
            bot.OutputDataReceived += (_, e) => { if (e.Data?.EndsWith("Ready") == true) ready.TrySetResult(); };
            bot.BeginOutputReadLine();
            Await(ready.Task, "the bot did not get ready");
        }

        void Await(Task task, string what)
        {
            if (task.Wait(Wait)) return;
            Dispose();
            throw new TimeoutException(what);
        }

        /// <summary>Runs a built program; with a port, pointed at the stand-in server there.</summary>
        public static Process Start(string dll, string folder, string arguments = "", int port = 0)
        {
            var info = new ProcessStartInfo("dotnet", $"\"{dll}\" {arguments}") { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            if (port > 0)
            {
                info.Environment["DISCORD_API_URL"] = $"http://127.0.0.1:{port}/api/v10/";
                info.Environment["DISCORD_GATEWAY_URL"] = $"ws://127.0.0.1:{port}/gateway";
            }
            return Process.Start(info);
        }

        /// <summary>
        /// One action on the stand-in's console, then a pause as between a person's actions.
        /// </summary>
        public void Say(string line)
        {
            server.StandardInput.WriteLine(line);
            Thread.Sleep(200);
        }

        /// <summary>The next line the stand-in prints for the bot's actions.</summary>
        public string Next() => serverLines.TryTake(out var line, Wait) ? line : "(nothing within " + Wait + ")";

        /// <summary>The next lines, in any order: the bot sends its direct messages in no set order.</summary>
        public void Expect(params string[] lines) => Assert.Equal(lines.Order(), lines.Select(_ => Next()).ToList().Order());

        public void Dispose()
        {
            foreach (var process in new[] { bot, server })
            {
                process?.Kill(true);
                process?.Dispose();
            }
        }
    }
}
