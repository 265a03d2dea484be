/*
 * Broker message envelopes. Reading only method classifies a message without knowing Data's type;
 * create_task and update_config messages arrive in this form.
 */
using Newtonsoft.Json;

namespace Plugin.App.Services.RemoteTerminal.Models
{
    public class TerminalMessage
    {
        [JsonProperty("method")]
        public string Method { get; set; }
    }

    public class TerminalMessage<T> : TerminalMessage
    {
        [JsonProperty("data")]
        public T Data { get; set; }
    }

    public class UpdateConfig<T>
    {
        [JsonProperty("data")]
        public T Data { get; set; }
    }
}
