using Newtonsoft.Json;

namespace BrokerInterfaceMibeVio.Api.Models
{
    /// <summary>
    /// One log4net entry of the api or of the manager, written as a single JSON line.
    /// </summary>
    public class LogHeader
    {
        public string userName { get; set; }
        public string version { get; set; }
        public string broker { get; set; }
        public string sessionId { get; set; }
        public string location { get; set; }
        public string message { get; set; }
        public object data { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        }
    }

    public class LogData
    {
        public string endpoint { get; set; }
        public string content { get; set; }
    }
}
