/*
 * Wraps a relay server reply: success needs a 2xx status and an envelope status other than ERROR,
 * and Data reads its data member.
 */
using Newtonsoft.Json.Linq;

namespace TorraLia.HuginS1.CloudLink
{
    public class RelayResponse
    {
        public int HttpStatus { get; set; }
        public JObject Body { get; set; }

        public JToken Data => Body?["data"];
        public string ErrorMessage { get; set; }

        public bool IsSuccess => HttpStatus >= 200 && HttpStatus < 300 && Body?.Value<string>("status") != "ERROR";
    }
}
