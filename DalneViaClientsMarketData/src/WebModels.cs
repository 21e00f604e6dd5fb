using System;
using System.Net;

namespace DalneVia.Clients.MarketData
{
    /// <summary>The body of POST /Administration/logon.</summary>
    internal class LogonRequest
    {
        public int applicationId { get; set; }

        public string applicationVersion { get; set; }

        public string apiKey { get; set; }

        public string userName { get; set; }

        public string password { get; set; }
    }

    /// <summary>What a successful logon returns: the access token and the session it opened.</summary>
    internal class TokenResponse
    {
        public string Token { get; set; }

        public string SessionId { get; set; }
    }

    /// <summary>
    /// A web call's outcome. On success the service's body supplies Data (and Message); the
    /// status is the HTTP status, or InternalServerError when the call itself failed.
    /// </summary>
    public class WebResult<T>
    {
        public T Data { get; set; }

        public string Message { get; set; }

        public HttpStatusCode StatusCode { get; set; }

        public bool IsSuccess { get { return StatusCode == HttpStatusCode.OK; } }
    }

    /// <summary>The same as WebResult for the calls whose body carries the payload as Obj.</summary>
    internal class WebResultObj<T>
    {
        public T Obj { get; set; }

        public string Message { get; set; }

        public HttpStatusCode StatusCode { get; set; }

        public bool IsSuccess { get { return StatusCode == HttpStatusCode.OK; } }
    }

    /// <summary>The fixed shape of every log line of the client, written as JSON.</summary>
    internal class LogHeader
    {
        public string userName { get; set; }

        public string version { get; set; }

        public string broker { get; set; }

        public string sessionId { get; set; }

        public string location { get; set; }

        public string message { get; set; }

        public object data { get; set; }
    }

    /// <summary>The service refused the logon's key or login (HTTP 401).</summary>
    public class InvalidCredentialsException : Exception
    {
        public InvalidCredentialsException(string message) : base(message)
        {
        }
    }
}
