/*
 * Runs a Discord bot that lets a member waiting in one distributor voice channel ask to join a
 * full voice room, and lets the people in that room vote the request through or reject it.
 * RunBotAsync loads config.json (writing a default one if it is absent) and voiceChannelsIds.txt
 * into static fields, hooks the message handler, logs in and then waits forever. Each message goes
 * through HandleCommandAsync to the command service, which runs req, acpt or rej. These commands
 * share state only through the static fields and the static requests list: req adds a request,
 * acpt adds votes and moves the requester once there are enough, and rej drops the request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Discord;
using Discord.Commands;
using Discord.WebSocket;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VoiceChannelBot
{

    /// <summary>
    /// Program is both the entry point and the command module, because AddModulesAsync finds it in
    /// the entry assembly. The command service builds a new instance for each command, so the
    /// client and settings are static, while _commands and _services are set only on the instance
    /// that runs RunBotAsync.
    /// </summary>
    public class Program : ModuleBase<SocketCommandContext>
    {

        public static DiscordSocketClient _client;
        /// <summary>
        /// Ids are kept as decimal strings and compared as text against ulong.ToString(), so a
        /// configured id must be the bare number with no spaces.
        /// </summary>
        public static string distributorVoiceChannelId = "";
        public static string commandPrefix = "";
        public static string requestTextChannelId = "";
        
        /// <summary>
        /// Ids of the rooms that may be requested, one per line of voiceChannelsIds.txt. Both acpt
        /// and rej also use this list to decide whether the caller is in an eligible room.
        /// </summary>
        public static List<string> voiceChannelsIds = new List<string>();
        /// <summary>
        /// Pending join requests, shared by every command call. They live only in memory and are
        /// lost when the process stops. The commands run one at a time (RunMode.Sync), so no two
        /// of them read and change the list at once.
        /// </summary>
        private static List<requestt> requests = new List<requestt>();
        private CommandService _commands;
        private IServiceProvider _services;

        /// <summary>
        /// Main blocks on the async runner. RunBotAsync ends in an endless delay, so the process
        /// keeps running until it is stopped from outside.
        /// </summary>
        static void Main(string[] args) => new Program().RunBotAsync().GetAwaiter().GetResult();

        public async Task RunBotAsync()
        {
            // DISCORD_API_URL and DISCORD_GATEWAY_URL point the client at another server; unset, it talks to Discord.
            string apiUrl = Environment.GetEnvironmentVariable("DISCORD_API_URL");
            // The MessageContent intent is requested so the bot receives the text of messages;
            // without it, prefixed commands could not be parsed.
            _client = new DiscordSocketClient(new DiscordSocketConfig
            {
                GatewayIntents = GatewayIntents.AllUnprivileged | GatewayIntents.MessageContent,
                GatewayHost = Environment.GetEnvironmentVariable("DISCORD_GATEWAY_URL"),
                RestClientProvider = url => Discord.Net.Rest.DefaultRestClientProvider.Instance(apiUrl ?? url)
            });
            _commands = new CommandService();

            // The provider gives the same client and command service to the command modules the
            // command service builds.
            _services = new ServiceCollection()
                .AddSingleton(_client)
                .AddSingleton(_commands)
                .BuildServiceProvider();

            Console.WriteLine("DBot By dev.example");

            string serialized = "";
            dynamic json = "";

            String botToken = "";
            Console.WriteLine("Загрузка конфига...");
            // Only this branch sets botToken and commandPrefix. The default branch below writes a
            // placeholder token and empty channel ids, and only the channel ids are read from it
            // afterwards.
            if (File.Exists(Path.Combine(Directory.GetCurrentDirectory(), "config.json")))
            {
                serialized = File.ReadAllText(Path.Combine(Directory.GetCurrentDirectory(), "config.json"));
                json = JObject.Parse(serialized);
                botToken = json.token;
                commandPrefix = json.commandPrefix;
                Console.WriteLine("Конфиг загружен...");
            }
            else
            {
                Console.WriteLine("Создаем новый конфиг...");
                app_config config = new app_config()
                {
                    token = "no",
                    commandPrefix = ".",
                    requestTextChannelId = "",
                    distributorVoiceChannelId = ""
                    
                };
                // json first holds the indented text that is written to disk, then it is parsed
                // back into a JObject, so the channel-id reads after the branch work the same way
                // in both cases.
                json = JsonConvert.SerializeObject(config, Formatting.Indented);
                File.WriteAllText(Path.Combine(Directory.GetCurrentDirectory(), "config.json"), json);
                json = JObject.Parse(json);
                Console.WriteLine("Конфиг загружен...");
            }

            _client.Log += Log;

            // File.ReadAllLines throws if voiceChannelsIds.txt does not exist, so the file must be
            // present before start. Lines are kept exactly as written, so a blank or padded line
            // never matches an id.
            voiceChannelsIds = File.ReadAllLines(Path.Combine(Directory.GetCurrentDirectory(), "voiceChannelsIds.txt")).ToList();
            distributorVoiceChannelId = json.distributorVoiceChannelId;
            requestTextChannelId = json.requestTextChannelId;
            // The message handler is attached before StartAsync, so messages are handled from the
            // moment the connection is up.
            await RegisterCommandsAsync();
            await _client.LoginAsync(TokenType.Bot, botToken);
            await _client.StartAsync();
            await Task.Delay(-1);
        }


        /// <summary>
        /// The checks run in this order: the command must come from the request text channel, the
        /// requester must sit in the distributor room, and a room name must be given. The name must
        /// match exactly, and a name with spaces has to be quoted to arrive as one argument. The
        /// room must then be listed, not already requested by the same user, and full.
        /// </summary>
        [Command("req", RunMode = Discord.Commands.RunMode.Sync)]
        public async Task request(string name = "")
        {
            if (Context.IsPrivate) return;
            if (Context.Channel.Id.ToString() != requestTextChannelId) return;
            // The cast to SocketGuildUser relies on the IsPrivate check above, which keeps the
            // command inside a server.
            if ((Context.User as SocketGuildUser).VoiceChannel == null)
            {
                await Context.Channel.SendMessageAsync("Вы не находитесь в Distributor");
                return;
            }
            if ((Context.User as SocketGuildUser).VoiceChannel.Id.ToString() != distributorVoiceChannelId)
            {
                await Context.Channel.SendMessageAsync("Вы не находитесь в Distributor");
                return;
            }
            if (string.IsNullOrEmpty(name))
            {
                await Context.Channel.SendMessageAsync("Используйте " + commandPrefix + "req <название канала>");
                return;
            }

            SocketVoiceChannel channel = null;
            // Only the first guild in the client's cache is searched, and the first voice channel
            // whose name matches wins.
            foreach (SocketVoiceChannel s in _client.Guilds.FirstOrDefault().VoiceChannels)
            {
                if (s.Name == name)
                {
                    channel = s;
                    break;
                }
            }

            if (channel == null)
            {
                await Context.Channel.SendMessageAsync("Канал с таким названием не найден!");
                return;
            }
            
            if (!voiceChannelsIds.Contains(channel.Id.ToString()))
            {
                await Context.Channel.SendMessageAsync("В этот канал нельзя подать запрос!");
                return;
            }

            
            // A duplicate means the same user id for the same channel id, so one user may hold
            // open requests for several different rooms at once.
            foreach (requestt h in requests)
            {
                if (h.requestedChannelId == channel.Id.ToString())
                {
                    if (h.requestedUserId == Context.User.Id.ToString())
                    {
                        await Context.Channel.SendMessageAsync("Вы уже подавали запрос в этот канал");
                        return;
                    }
                }
            }

            // Requests are refused while a room still has free places; a room with no user limit
            // always has them.
            if (channel.ConnectedUsers.Count < channel.UserLimit || !channel.UserLimit.HasValue)
            {
                await Context.Channel.SendMessageAsync("В голосовом канале есть места");
                return;
            }

            // This is a snapshot of who is in the room when the request is made. It is stored with
            // the request, together with an empty vote list and the user limit as text, which acpt
            // parses back into a number.
            List<string> userIds = new List<string>();
            foreach (SocketGuildUser u in channel.ConnectedUsers)
            {
                userIds.Add(u.Id.ToString());
            }
            requests.Add(new requestt(Context.User.Id.ToString(), Context.User.Mention, channel.Id.ToString(), channel.UserLimit.ToString(), 0, new List<string>(), userIds));


            // Every member in the room gets a direct message about the request.
            foreach (SocketGuildUser u in channel.ConnectedUsers)
            {
                try
                {
                    await u.SendMessageAsync(Context.User.Username + " подал запрос на подключение в ваш канал. Чтобы принять, напишите !acpt " + Context.User.Mention + " в канал запросы");
                }
                // A member who takes no direct messages is skipped; the notice below still reaches them.
                catch (Discord.Net.HttpException e) when (e.DiscordCode == DiscordErrorCode.CannotSendMessageToUser)
                {
                }
            }

            // The public notice goes to the request text channel, which is found by id among the
            // first guild's text channels.
            foreach (SocketTextChannel s in _client.Guilds.FirstOrDefault().TextChannels)
            {
                if ((s.Id.ToString() == requestTextChannelId))
                {
                   await s.SendMessageAsync(Context.User.Username + " подал запрос на подключение в канал " + name);
                }
            }

        }

        /// <summary>
        /// A single rejection removes the request outright, whatever votes it already has. Only a
        /// voter recorded in the request, sitting in the requested room, can reject it.
        /// </summary>
        [Command("rej", RunMode = Discord.Commands.RunMode.Sync)]
        public async Task rej(string mention = "")
        {
            if (Context.IsPrivate) return;
            if (Context.Channel.Id.ToString() != requestTextChannelId) return;
            if ((Context.User as SocketGuildUser).VoiceChannel == null)
            {
                await Context.Channel.SendMessageAsync("Вы не находитесь в голосовом канале/в голосовой канал никто не подавал запрос");
                return;
            }
            if (string.IsNullOrEmpty(mention))
            {
                await Context.Channel.SendMessageAsync("Используйте " + Program.commandPrefix + "rej <@mention>");
                return;
            }

            if (!Program.voiceChannelsIds.Contains((Context.User as SocketGuildUser).VoiceChannel.Id.ToString()))
            {
                await Context.Channel.SendMessageAsync("Вы не находитесь в голосовом канале/в голосовой канал никто не подавал запрос");
                return;
            }

            foreach (requestt h in requests)
            {
                if (h.requestedChannelId == (Context.User as SocketGuildUser).VoiceChannel.Id.ToString())
                {
                    // The mention is compared as raw text with the stored Context.User.Mention, so
                    // only that exact form matches.
                    if (h.requestedUserMention == mention)
                    {
                        if (h.needVotesUsers.Contains(Context.User.Id.ToString()))
                        {
                            int index = requests.IndexOf(h);
                            string mentionn = requests[index].requestedUserMention;
                            // The loop breaks right after RemoveAt because resuming a foreach over
                            // a List that has changed throws InvalidOperationException.
                            requests.RemoveAt(index);
                            await Context.Channel.SendMessageAsync(Context.User.Mention + " отклонил заявку " + mentionn);
                            break;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Each eligible voter counts once for the request in their current room. When the vote
        /// count reaches the room's user limit, the requester is moved in if they are still in the
        /// distributor room, and the request is removed either way.
        /// </summary>
        [Command("acpt", RunMode = Discord.Commands.RunMode.Sync)]
        public async Task acpt(string mention = "")
        {
            if (Context.IsPrivate) return;

            if (Context.Channel.Id.ToString() != requestTextChannelId) return;
            if ((Context.User as SocketGuildUser).VoiceChannel == null)
            {
                await Context.Channel.SendMessageAsync("Вы не находитесь в голосовом канале/в голосовой канал никто не подавал запрос");
                return;
            }
            if (string.IsNullOrEmpty(mention))
            {
                await Context.Channel.SendMessageAsync("Используйте " + Program.commandPrefix + "acpt <@mention>");
                return;
            }

            if (!Program.voiceChannelsIds.Contains((Context.User as SocketGuildUser).VoiceChannel.Id.ToString()))
            {
                await Context.Channel.SendMessageAsync("Вы не находитесь в голосовом канале/в голосовой канал никто не подавал запрос");
                return;
            }

            foreach (requestt h in requests)
            {
                if (h.requestedChannelId == (Context.User as SocketGuildUser).VoiceChannel.Id.ToString())
                {
                    if (h.requestedUserMention == mention)
                    {
                        if (h.needVotesUsers.Contains(Context.User.Id.ToString()))
                        {
                            // A repeated acpt from the same voter is ignored silently, so one
                            // member cannot push the count up alone.
                            if (!h.votedUsers.Contains(Context.User.Id.ToString()))
                            {
                                int index = requests.IndexOf(h);
                                requests[index].votedUsers.Add(Context.User.Id.ToString());
                                // For example, with a limit of 2, after members A and B each vote
                                // the count is 2, and since 2 <= 2 the request completes. The
                                // votes needed equal the limit, not the number of members
                                // recorded.
                                if (int.Parse(requests[index].requestedChannelMaxUsers) <= requests[index].votedUsers.Count)
                                {
                                    SocketGuildUser user = null;
                                    // The requester is looked up by id among the first guild's
                                    // cached users; if they are not found, user stays null and is
                                    // handled as absent below.
                                    foreach (SocketGuildUser s in _client.Guilds.FirstOrDefault().Users)
                                    {
                                        if (s.Id.ToString() == requests[index].requestedUserId)
                                        {
                                            user = s;
                                            break;
                                        }
                                    }
                                    // Both messages report an accepted request whose requester is
                                    // no longer in the distributor room. The request is still
                                    // removed below, so that person has to ask again.
                                    if (user?.VoiceChannel == null)
                                    {
                                        await Context.Channel.SendMessageAsync("Заявку " + requests[index].requestedUserMention + " приняли, но он в этот момент находился не в голосовом канале Distributor!");
                                    }
                                    else if (user.VoiceChannel.Id.ToString() != distributorVoiceChannelId)
                                    {
                                        await Context.Channel.SendMessageAsync("Заявку " + user.Mention + " приняли, но он в этот момент находился не в голосовом канале Distributor!");
                                    }
                                    // The target room is the voter's current channel, which is the
                                    // room the request was matched against above.
                                    SocketVoiceChannel channel = null;
                                    foreach (SocketVoiceChannel s in _client.Guilds.FirstOrDefault().VoiceChannels)
                                    {
                                        if (s.Id == (Context.User as SocketGuildUser).VoiceChannel.Id)
                                        {
                                            channel = s;
                                            break;
                                        }
                                    }
                                    if (user?.VoiceChannel != null && user.VoiceChannel.Id.ToString() == distributorVoiceChannelId)
                                    {
                                        // Setting Channel through ModifyAsync moves the member
                                        // into that voice channel.
                                        await user.ModifyAsync(x => x.Channel = channel);
                                    }
                                    // Removal and break happen together for the same reason as in
                                    // rej: the list must not be enumerated further once it has
                                    // changed.
                                    requests.RemoveAt(index);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Writes the library's log messages to the console. It returns a completed task because
        /// nothing here awaits.
        /// </summary>
        private Task Log(LogMessage arg)
        {
            Console.WriteLine(arg);
            return Task.CompletedTask;
        }

        public async Task RegisterCommandsAsync()
        {
            _client.MessageReceived += HandleCommandAsync;
            // Every module in the entry assembly is registered, including Program itself with its
            // three commands.
            await _commands.AddModulesAsync(System.Reflection.Assembly.GetEntryAssembly(), _services);
        }

        private async Task HandleCommandAsync(SocketMessage arg)
        {
            // System messages are not SocketUserMessage, so the cast gives null and they are
            // skipped together with messages from bots.
            var message = arg as SocketUserMessage;

            if (message == null || message.Author.IsBot) return;

            int argPos = 0;
            // argPos ends up just after the prefix or the bot mention, so command parsing starts
            // at the command name.
            if (message.HasStringPrefix(commandPrefix, ref argPos) || message.HasMentionPrefix(_client.CurrentUser, ref argPos))
            {
                var context = new SocketCommandContext(_client, message);
                var result = await _commands.ExecuteAsync(context, argPos, _services);
                // Failures, including unknown commands and bad arguments, are only written to the
                // console and never shown to the user.
                if (!result.IsSuccess)
                    Console.WriteLine(result.ErrorReason);
            }
        }

    }
}
