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
        /// Argument order differs from field order: s6 becomes votedUsers and s7 becomes
        /// needVotesUsers.
        /// </summary>
        public requestt(string s1, string s2, string s3, string s4, int s5, List<string> s6, List<string> s7)
        {
            requestedUserId = s1;
            requestedUserMention = s2;
            requestedChannelId = s3;
            requestedChannelMaxUsers = s4;
            requestedChannelCurrentVotes = s5;
            votedUsers = s6;
            needVotesUsers = s7;
        }
    }
}
