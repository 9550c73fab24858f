// Stand-in for the SharePoint web server (IIS): `mono Host.exe <siteDir> [port]` runs the site folder in an ASP.NET
// application domain (ApplicationHost) and serves it with an HttpListener on 127.0.0.1 (Debian's xsp4 does not start).
// Port 0 or none: a free port. Prints the site URL once listening; serves until killed.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace StandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1 || !Directory.Exists(args[0])) { Console.Error.WriteLine("usage: mono Host.exe <siteDir> [port]"); return 2; }
            string site = Path.GetFullPath(args[0]);
            int port = args.Length > 1 ? int.Parse(args[1]) : 0;
            if (port == 0) { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); }
            // ASP.NET loads the Server type from <site>/bin: make sure this assembly is there (the build copies it too)
            string me = typeof(Program).Assembly.Location, copy = Path.Combine(site, "bin", Path.GetFileName(me));
            if (!File.Exists(copy) || File.GetLastWriteTimeUtc(copy) < File.GetLastWriteTimeUtc(me))
            { Directory.CreateDirectory(Path.GetDirectoryName(copy)); File.Copy(me, copy, true); }
            for (bool first = true; ; first = false)
            {
                var server = (Server)ApplicationHost.CreateApplicationHost(typeof(Server), "/", site);
                for (int i = 0; ; i++)
                    try { server.Start(port); break; }
                    catch (Exception) when (!first && i < 50) { Thread.Sleep(100); } // old listener still closing
                if (first) Console.WriteLine("http://127.0.0.1:" + port + "/");
                // ASP.NET unloads its app domain when the site's files change: then start a new one on the same port
                try { while (true) { Thread.Sleep(200); server.Ping(); } } catch (Exception) { }
            }
        }
    }

    /// <summary>Lives in the ASP.NET app domain; an HttpListener there hands each request to HttpRuntime.</summary>
    public class Server : MarshalByRefObject
    {
        HttpListener listener;
        public override object InitializeLifetimeService() { return null; }
        public void Ping() { }

        public void Start(int port)
        {
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            AppDomain.CurrentDomain.DomainUnload += (s, e) => listener.Close();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext c;
                    try { c = listener.GetContext(); } catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try { HttpRuntime.ProcessRequest(new Request(c)); }
                        catch (Exception ex) { Console.Error.WriteLine(ex); try { c.Response.StatusCode = 500; c.Response.Close(); } catch (Exception) { } }
                    });
                }
            }) { IsBackground = true }.Start();
        }
    }

    /// <summary>One HTTP request: what IIS tells ASP.NET about it, and the response sent back through the listener.</summary>
    class Request : SimpleWorkerRequest
    {
        readonly HttpListenerContext c;
        readonly string path, query;
        readonly byte[] body;
        readonly MemoryStream output = new MemoryStream();
        bool done;

        public Request(HttpListenerContext c) : this(c, c.Request.RawUrl.Split(new[] { '?' }, 2)) { }
        Request(HttpListenerContext c, string[] url) : base(Uri.UnescapeDataString(url[0]).TrimStart('/'), url.Length > 1 ? url[1] : "", TextWriter.Null)
        {
            this.c = c;
            path = "/" + Uri.UnescapeDataString(url[0]).TrimStart('/');
            query = url.Length > 1 ? url[1] : "";
            var ms = new MemoryStream();
            if (c.Request.HasEntityBody) c.Request.InputStream.CopyTo(ms);
            body = ms.ToArray();
        }

        public override string GetHttpVerbName() { return c.Request.HttpMethod; }
        // the host buffers the whole response and HttpListener sends it: ASP.NET must not chunk a flushed response itself
        public override string GetHttpVersion() { return "HTTP/1.0"; }
        public override string GetRawUrl() { return c.Request.RawUrl; }
        public override string GetUriPath() { return path; }
        public override string GetFilePath() { return path; }
        /// <summary>
        /// The whole URL path is taken as the file path, so a request such as /page.aspx/extra is
        /// not split into file path and path info the way IIS splits it.
        /// </summary>
        public override string GetPathInfo() { return ""; }
        public override string GetFilePathTranslated() { return Path.Combine(HttpRuntime.AppDomainAppPath, path.TrimStart('/')); }
        public override string GetQueryString() { return query; }
        public override string GetRemoteAddress() { return c.Request.RemoteEndPoint.Address.ToString(); }
        public override int GetRemotePort() { return c.Request.RemoteEndPoint.Port; }
        public override string GetLocalAddress() { return c.Request.LocalEndPoint.Address.ToString(); }
        public override int GetLocalPort() { return c.Request.LocalEndPoint.Port; }
        public override string GetServerName() { return c.Request.Url.Host; }
        public override string GetKnownRequestHeader(int index) { return c.Request.Headers[GetKnownRequestHeaderName(index)]; }
        public override string GetUnknownRequestHeader(string name) { return c.Request.Headers[name]; }
        public override string[][] GetUnknownRequestHeaders()
        {
            return c.Request.Headers.AllKeys.Where(k => GetKnownRequestHeaderIndex(k) < 0)
                .Select(k => new[] { k, c.Request.Headers[k] }).ToArray();
        }
        public override byte[] GetPreloadedEntityBody() { return body; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }
        public override int GetTotalEntityBodyLength() { return body.Length; }
        public override int ReadEntityBody(byte[] buffer, int size) { return 0; }

        public override void SendStatus(int statusCode, string statusDescription)
        { c.Response.StatusCode = statusCode; c.Response.StatusDescription = statusDescription; }
        public override void SendKnownResponseHeader(int index, string value) { SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value); }
        public override void SendUnknownResponseHeader(string name, string value)
        {
            switch (name.ToLowerInvariant())
            {
                // These headers from ASP.NET are dropped because HttpListener writes its own: the
                // length comes from ContentLength64, which Finish sets.
                case "content-length": case "transfer-encoding": case "connection": case "keep-alive": case "server": case "date": break;
                case "content-type": c.Response.ContentType = value; break;
                default: c.Response.Headers.Add(name, value); break;
            }
        }
        /// <summary>
        /// Output is only collected here. Nothing reaches the client until Finish, so a flushed
        /// partial response is not sent early.
        /// </summary>
        public override void SendResponseFromMemory(byte[] data, int length) { output.Write(data, 0, length); }
        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (var f = File.OpenRead(filename))
            {
                if (length < 0) length = f.Length - offset;
                var buf = new byte[length];
                f.Position = offset;
                int n = 0, r;
                while (n < length && (r = f.Read(buf, n, (int)length - n)) > 0) n += r;
                output.Write(buf, 0, n);
            }
        }
        /// <summary>
        /// Only the file-name overload can send a file; a send by handle throws.
        /// </summary>
        public override void SendResponseFromFile(IntPtr handle, long offset, long length) { throw new NotSupportedException(); }
        public override void FlushResponse(bool finalFlush) { if (finalFlush) Finish(); }
        public override void EndOfRequest() { Finish(); }

        void Finish()
        {
            lock (output)
            {
                // Finish runs once. When EndOfRequest follows a final flush, it does nothing.
                if (done) return;
                done = true;
                try
                {
                    c.Response.ContentLength64 = output.Length;
                    // A HEAD response still reports the buffered length but carries no body bytes.
                    if (c.Request.HttpMethod != "HEAD") c.Response.OutputStream.Write(output.GetBuffer(), 0, (int)output.Length);
                    c.Response.Close();
                }
                catch (Exception) { c.Response.Abort(); }
            }
        }
    }
}
