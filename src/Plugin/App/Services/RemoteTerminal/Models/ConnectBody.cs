/*
 * JSON shapes for the connect call to the remote terminal server: the request carries key/value
 * attributes, and the reply gives RabbitMQ connection settings. JsonProperty fixes the lower-case
 * wire names, whatever the C# property names are.
 */
using Newtonsoft.Json;

namespace Plugin.App.Services.RemoteTerminal.Models
{
    public class UpdateAttributeBody
    {
        [JsonProperty("key")]
        public string Key { get; set; }
        [JsonProperty("value")]
        public string Value { get; set; }
    }

    public class ConnectBody
    {
        [JsonProperty("attributes")]
        public UpdateAttributeBody[] Attributes { get; set; }
    }

    public class ConnectDTO
    {
        [JsonProperty("rabbitMqConfig")]
        public RabbitMqConfig RabbitMqConfig { get; set; }
    }

    public class RabbitMqConfig
    {
        [JsonProperty("host")]
        public string Host { get; set; }
        [JsonProperty("vhost")]
        public string Vhost { get; set; }
        /// <summary>
        /// If the reply has no port, Newtonsoft leaves this at 0.
        /// </summary>
        [JsonProperty("port")]
        public int Port { get; set; }
        [JsonProperty("user")]
        public string User { get; set; }
        [JsonProperty("password")]
        public string Password { get; set; }
    }
}
