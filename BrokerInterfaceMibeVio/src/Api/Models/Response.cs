using System.Net;

namespace BrokerInterfaceMibeVio.Api.Models
{
    /// <summary>
    /// The outcome of one api call: the HTTP status (Conflict also stands for a rejection the
    /// broker sent in its body), the error text and the data read from the reply.
    /// </summary>
    public class Response<T>
    {
        public Response()
        {
        }

        public Response(HttpStatusCode status, string errorMessage)
        {
            Status = status;
            ErrorMessage = errorMessage;
        }

        public HttpStatusCode Status { get; set; }
        public string ErrorMessage { get; set; }
        public T Data { get; set; }

        public bool IsSuccess
        {
            get { return Status == HttpStatusCode.OK; }
        }
    }
}
