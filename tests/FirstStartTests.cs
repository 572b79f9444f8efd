/*
 * The bot is started without a port in an empty temporary folder, and the config.json it writes
 * there must hold the default token and prefix.
 */
using System.Text.Json.Nodes;

namespace VoiceChannelBot.Tests
{
    public class FirstStartTests
    {
        [Fact]
        public void WithoutConfigADefaultOneIsWrittenInTheWorkingFolder()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            using (var bot = Session.Start(Session.BotDll, folder))
            {
                // The bot gets 30 seconds to exit. If it does not, it is killed before the file is
                // read.
                if (!bot.WaitForExit(30000)) bot.Kill(true);
            }
            var config = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "config.json")));
            Directory.Delete(folder, true);
            Assert.Equal("no", (string)config["token"]);
            Assert.Equal(".", (string)config["commandPrefix"]);
        }
    }
}
