using System.Collections.Generic;

namespace VoiceChannelBot
{
    /// <summary>
    /// This is a struct, so a copy has its own vote count while still sharing the same two lists.
    /// </summary>
    struct requestt
    {
        public string requestedUserId; //id того, кто вызвал команду !выгнать
        public string requestedUserMention; // упоминание этого чела
        public string requestedChannelId; //id войса, из которого он вызвал команду
        public string requestedChannelMaxUsers; // макс. кол-во юзеров в этом войсе, на случай, если во время ивента админ изменит макс. кол-во юзеров в войсе.
        
        /// <summary>
        /// Changing this on a copy leaves the stored request's count unchanged.
        /// </summary>
        public int requestedChannelCurrentVotes;

        public List<string> needVotesUsers;
        public List<string> votedUsers;

        /// <summary>
        /// Argument order differs from field order: votedUsers comes before needVotesUsers.
        /// </summary>
        public requestt(string requestedUserId, string requestedUserMention, string requestedChannelId, string requestedChannelMaxUsers, int requestedChannelCurrentVotes, List<string> votedUsers, List<string> needVotesUsers)
        {
            this.requestedUserId = requestedUserId;
            this.requestedUserMention = requestedUserMention;
            this.requestedChannelId = requestedChannelId;
            this.requestedChannelMaxUsers = requestedChannelMaxUsers;
            this.requestedChannelCurrentVotes = requestedChannelCurrentVotes;
            this.votedUsers = votedUsers;
            this.needVotesUsers = needVotesUsers;
        }
    }
}
