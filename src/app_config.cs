namespace VoiceChannelBot
{
    /// <summary>
    /// The settings written to a new config.json on the first start.
    /// </summary>
    class app_config
    {
        public string token;
        public string commandPrefix;
        public string requestTextChannelId;
        public string distributorVoiceChannelId;
    }
}
