/*
 * Task shapes: TerminalTask<T> is read from a create_task message's data (id, method, payload),
 * and CompleteTaskBody<T> is the completion body.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Plugin.App.Services.RemoteTerminal.Models
{
    public class TerminalTask
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }
        [JsonProperty("method")]
        public string Method { get; set; }
    }

    public class TerminalTask<T> : TerminalTask
    {
        [JsonProperty("payload")]
        public T Payload { get; set; }
    }

    /// <summary>
    /// StringEnumConverter sends the status by name, "Success" or "Failed", not as 0 or 1.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum TerminalTaskStatus
    {
        Success,
        Failed
    }

    public class CompleteTaskBody<T>
    {
        [JsonProperty("status")]
        public TerminalTaskStatus Status { get; set; }
        [JsonProperty("result")]
        public T Result { get; set; }
    }
}
