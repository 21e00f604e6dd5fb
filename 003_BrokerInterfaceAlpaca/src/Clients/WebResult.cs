using System.Net;

namespace DalneVia.Clients.Brokerage
{
    /// <summary>
    /// The outcome of one broker-services call: the HTTP status (InternalServerError when the
    /// call itself failed), the data read from a successful reply, or the error text.
    /// </summary>
    public class WebResult<T>
    {
        public T Data { get; set; }

        public string Message { get; set; }

        public HttpStatusCode StatusCode { get; set; }

        public bool IsSuccess { get { return StatusCode == HttpStatusCode.OK; } }
    }
}
