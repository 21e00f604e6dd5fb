namespace BrokerInterfaceMibeVio.Api.Models
{
    public class LogData
    {
        public string endpoint { get; set; }
        public string content { get; set; }
    }
}
