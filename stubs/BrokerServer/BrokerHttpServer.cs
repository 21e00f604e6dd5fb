// Stand-in HTTP front (part of stubs/BrokerServer): one HttpListener on loopback that hands
// /oauth/... and /v1/... to the MibeVio service and /brokerage/... to the broker services.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BrokerServer
{
    public class Reply
    {
        public Reply(int status, string body, string contentType = "application/json")
        {
            Status = status;
            Body = body;
            ContentType = contentType;
        }

        public int Status { get; }
        public string Body { get; }
        public string ContentType { get; }
    }

    /// <summary>
    /// What a service sees of one request.
    /// </summary>
    public class Request
    {
        public string Method;
        public Uri Url;
        public string Path;
        public string Body;
        public string Authorization;
        public string TargetGroup;

        public string Query(string name)
        {
            return System.Web.HttpUtility.ParseQueryString(Url.Query)[name];
        }
    }

    public class BrokerHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private volatile bool _running;

        public BrokerHttpServer(int port)
        {
            Port = port;
            BaseAddress = "http://localhost:" + port;
            _listener.Prefixes.Add(BaseAddress + "/");
            Market = new Market();
            MibeVio = new MibeVioService(Market, BaseAddress);
            BrokerServices = new BrokerServices(Market, BaseAddress);
        }

        public int Port { get; }
        public string BaseAddress { get; }
        public Market Market { get; }
        public MibeVioService MibeVio { get; }
        public BrokerServices BrokerServices { get; }

        public void Start()
        {
            _running = true;
            _listener.Start();
            new Thread(acceptLoop) { IsBackground = true, Name = "BrokerServer" }.Start();
        }

        private void acceptLoop()
        {
            while (_running)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    if (!_running)
                    {
                        return;
                    }
                    continue;
                }
                Task.Run(() => handle(context));
            }
        }

        private void handle(HttpListenerContext context)
        {
            Reply reply;
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                var request = new Request
                {
                    Method = context.Request.HttpMethod,
                    Url = context.Request.Url,
                    Path = context.Request.Url.AbsolutePath.TrimEnd('/'),
                    Body = body,
                    Authorization = context.Request.Headers["Authorization"],
                    TargetGroup = context.Request.Headers["TI-Target-Group"]
                };

                if (request.Path.StartsWith("/oauth/") || request.Path.StartsWith("/v1/"))
                {
                    reply = MibeVio.Handle(request);
                }
                else if (request.Path.StartsWith("/brokerage/"))
                {
                    reply = BrokerServices.Handle(request);
                }
                else
                {
                    reply = new Reply(404, "not found", "text/plain");
                }
            }
            catch (Exception e)
            {
                reply = new Reply(500, e.Message, "text/plain");
            }

            try
            {
                var bytes = Encoding.UTF8.GetBytes(reply.Body ?? "");
                context.Response.StatusCode = reply.Status;
                context.Response.ContentType = reply.ContentType;
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.OutputStream.Close();
            }
            catch (Exception)
            {
                // the client went away
            }
        }

        public void Dispose()
        {
            _running = false;
            try
            {
                _listener.Stop();
                _listener.Close();
            }
            catch (Exception)
            {
            }
        }
    }
}
