namespace BrokerInterfaceMibeVio.Api.Models
{
    /// <summary>
    /// The request or content that goes with a log line.
    /// </summary>
    public class LogData
    {
        public string endpoint { get; set; }
        public string content { get; set; }
    }
}
