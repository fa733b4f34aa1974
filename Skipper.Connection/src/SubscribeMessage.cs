/*
 * Describes subscribe and unsubscribe request messages for Newtonsoft.Json, each holding arrays of
 * path entries plus a context that defaults to "vessels.self".
 */
using Newtonsoft.Json;

namespace Skipper.Connection
{
    internal class SubscribeMessage
    {
        /// <summary>
        /// Null arrays are left out of the JSON, so one message can carry only a subscribe list,
        /// only an unsubscribe list, or both.
        /// </summary>
        [JsonProperty("subscribe", NullValueHandling = NullValueHandling.Ignore)]
        public SubscribeMessagePath[]? Subscribe { get; set; }
        [JsonProperty("unsubscribe", NullValueHandling = NullValueHandling.Ignore)]
        public SubscribeMessagePath[]? Unsubscribe { get; set; }
        [JsonProperty("context")]
        public string Context { get; set; } = "vessels.self";
    }

    internal class SubscribeMessagePath
    {
        [JsonProperty("path")]
        public string? Path { get; set; }
        [JsonProperty("period")]
        public int Period { get; set; }
        [JsonProperty("policy")]
        public string? Policy { get; set; }
        [JsonProperty("minPeriod")]
        public int MinPeriod { get; set; }
    }
}
