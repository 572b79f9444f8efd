namespace VoiceChannelBot.Tests
{
    /// <summary>
    /// The stand-in's guild.json: alice (11) waits in Distributor (300); bob (12) and carol (13)
    /// fill Room2 (301, limit 2); dave (14) sits in Room3 (302, limit 3); Lounge (304) has no
    /// limit; Closed (303) is not on the bot's list; helper (2) is a bot; requests (200) is the
    /// request channel.
    /// </summary>
    public class CommandTests
    {
        const string AliceAsked = "#requests alice подал запрос на подключение в канал Room2";
        const string AskedDm = " alice подал запрос на подключение в ваш канал. Чтобы принять, напишите !acpt <@11> в канал запросы";
        const string NotInDistributor = "#requests Вы не находитесь в Distributor";

        /// <summary>
        /// Room2 holds 2 of its limit of 2, so it counts as full. Its two occupants each get a
        /// direct message, and the request channel gets one line. Expect compares these three lines
        /// in any order.
        /// </summary>
        static void AliceAsksForRoom2(Session session)
        {
            session.Say("11 200 .req Room2");
            session.Expect("DM bob" + AskedDm, "DM carol" + AskedDm, AliceAsked);
        }

        [Fact]
        public void CommandsRunOnThePrefixOrAMentionOfTheBotFromMembersInTheRequestChannel()
        {
            using var session = new Session();
            // The author is helper (2), a bot, so nothing is printed. The next line has the right
            // author but channel 201 is not the request channel, so it is ignored too. Either
            // reply would have shown up as the line at 146.
            session.Say("2 200 .acpt");
            session.Say("11 201 .acpt");
            session.Say("11 200 .acpt");
            Assert.Equal("#requests Используйте .acpt <@mention>", session.Next());
            // Here the mention <@1> stands where the prefix would be. The reply still shows the
            // usage text with the prefix.
            session.Say("11 200 <@1> rej");
            Assert.Equal("#requests Используйте .rej <@mention>", session.Next());
        }

        [Fact]
        public void ReqMessagesTheMembersOfAFullRoomOrSaysWhyNot()
        {
            using var session = new Session();
            // bob (12) is in Room2, not Distributor, so the Distributor check fails before the
            // room name is looked at.
            session.Say("12 200 .req Room3");
            Assert.Equal(NotInDistributor, session.Next());
            session.Say("11 200 .req");
            Assert.Equal("#requests Используйте .req <название канала>", session.Next());
            // room2 in lower case is not found, so the name must match the channel's exact case.
            session.Say("11 200 .req room2");
            Assert.Equal("#requests Канал с таким названием не найден!", session.Next());
            session.Say("11 200 .req Closed");
            Assert.Equal("#requests В этот канал нельзя подать запрос!", session.Next());
            // Room3 holds 1 of its limit of 3. Lounge has no limit. Both are refused as having
            // free places, which makes a full room the only case that gets through.
            session.Say("11 200 .req Room3");
            Assert.Equal("#requests В голосовом канале есть места", session.Next());
            session.Say("11 200 .req Lounge");
            Assert.Equal("#requests В голосовом канале есть места", session.Next());
            AliceAsksForRoom2(session);
            session.Say("11 200 .req Room2");
            Assert.Equal("#requests Вы уже подавали запрос в этот канал", session.Next());
        }

        [Fact]
        public void AsManyDistinctAcceptsAsTheLimitMoveTheRequester()
        {
            using var session = new Session();
            AliceAsksForRoom2(session);
            // bob accepts twice, but the request is still open at 179. A repeated vote from the
            // same member therefore counts once, and one more distinct accept is needed to reach
            // the limit of 2.
            session.Say("12 200 .acpt <@11>");
            session.Say("12 200 .acpt <@11>");
            session.Say("11 200 .req Room2");
            Assert.Equal("#requests Вы уже подавали запрос в этот канал", session.Next());
            session.Say("13 200 .acpt <@11>");
            Assert.Equal("MOVE alice Room2", session.Next());
        }

        [Fact]
        public void ARequesterWhoLeftDistributorIsNotMoved()
        {
            using var session = new Session();
            AliceAsksForRoom2(session);
            session.Say("12 200 .acpt <@11>");
            // alice leaves voice before carol's accept makes the second vote. The bot reports that
            // she could not be moved.
            session.Say("voice 11 -");
            session.Say("13 200 .acpt <@11>");
            Assert.Equal("#requests Заявку <@11> приняли, но он в этот момент находился не в голосовом канале Distributor!", session.Next());
            // alice is now out of every voice channel, so the Distributor check refuses her again.
            session.Say("11 200 .req Room2");
            Assert.Equal(NotInDistributor, session.Next());
        }

        [Fact]
        public void OnlyMembersInTheRoomAtTheRequestMayVote()
        {
            using var session = new Session();
            AliceAsksForRoom2(session);
            // alice is not in Room2, so she may not vote on her own request.
            session.Say("11 200 .acpt <@11>");
            Assert.Equal("#requests Вы не находитесь в голосовом канале/в голосовой канал никто не подавал запрос", session.Next());
            // dave joins Room2 after the request was made. Neither his accept nor his reject
            // prints anything, and bob's single accept is below the limit of 2, so at 209 the
            // request is still open.
            session.Say("voice 14 301");
            session.Say("14 200 .acpt <@11>");
            session.Say("14 200 .rej <@11>");
            session.Say("12 200 .acpt <@11>");
            session.Say("11 200 .req Room2");
            Assert.Equal("#requests Вы уже подавали запрос в этот канал", session.Next());
        }

        [Fact]
        public void RejDropsTheRequestSoLaterAcceptsMoveNoOne()
        {
            using var session = new Session();
            AliceAsksForRoom2(session);
            // bob's reject removes the request. The two accepts after it would otherwise reach the
            // limit and move alice. Instead, at 222 she can ask again and gets the same three
            // lines, and no MOVE line appears among them.
            session.Say("12 200 .rej <@11>");
            Assert.Equal("#requests <@12> отклонил заявку <@11>", session.Next());
            session.Say("12 200 .acpt <@11>");
            session.Say("13 200 .acpt <@11>");
            AliceAsksForRoom2(session);
        }
    }
}
