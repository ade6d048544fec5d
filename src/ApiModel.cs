/*
 * Carries a single API key, bound to the JSON field "APIKey".
 */
using Newtonsoft.Json;

namespace JalneNia.DataInterfaceServer
{
    public class ApiModel
    {
        [JsonProperty("APIKey")]
        public string APIKey { get; set; }
    }
}
