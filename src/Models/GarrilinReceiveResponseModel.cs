/*
 * JSON reply body holding a response code and a message, both strings, under camelCase field
 * names.
 */
using Newtonsoft.Json;

namespace JalneNia.DataInterfaceServer.Models
{
    public class GarrilinReceiveResponseModel
    {
        [JsonProperty("responseCode")]
        public string ResponseCode { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
