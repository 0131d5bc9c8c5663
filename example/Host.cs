// Stands in for the SharePoint web server: an HTTP front end on 127.0.0.1 that hands every request to
// ASP.NET, hosted in the site's app domain (this folder, with Host.exe and the web part in bin/).
// Usage: mono bin/Host.exe [port], 8080 by default.
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;

/// <summary>
/// Derives from MarshalByRefObject so that Main calls the instance CreateApplicationHost builds in
/// the ASP.NET app domain through a proxy. Process and everything it starts run in that domain, and
/// only byte arrays, ints and strings cross back.
/// </summary>
public class Host : MarshalByRefObject
{
    public static void Main(string[] args)
    {
        string port = args.Length > 0 ? args[0] : "8080";
        // The site is the parent of the bin folder: a base directory of /srv/example/bin/ is
        // trimmed to /srv/example/bin, whose directory name is /srv/example.
        string site = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'));
        // Maps the virtual path / onto that folder in a new app domain, whose bin holds the web
        // part assemblies.
        Host host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", site);
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.WriteLine("http://127.0.0.1:" + port + "/Default.aspx");
        while (true)
        {
            // GetContext blocks, so requests are served strictly one after another on this thread.
            HttpListenerContext context = listener.GetContext();
            MemoryStream body = new MemoryStream();
            // The whole body is read up front because Request tells ASP.NET that the body is
            // entirely preloaded.
            context.Request.InputStream.CopyTo(body);
            int status;
            string type;
            // SimpleWorkerRequest wants the page relative to the application and the query without
            // its question mark, hence the trims.
            byte[] output = host.Process(context.Request.HttpMethod, context.Request.Url.AbsolutePath.TrimStart('/'),
                context.Request.Url.Query.TrimStart('?'), context.Request.ContentType, body.ToArray(), out status, out type);
            context.Response.StatusCode = status;
            context.Response.ContentType = type;
            context.Response.OutputStream.Write(output, 0, output.Length);
            context.Response.Close();
        }
    }

    public byte[] Process(string verb, string page, string query, string contentType, byte[] body, out int status, out string type)
    {
        Request request = new Request(verb, page, query, contentType, body);
        HttpRuntime.ProcessRequest(request);
        // ProcessRequest can return before the page finishes, so this waits for the final flush
        // before Status, Type and Output are read.
        request.Done.WaitOne();
        status = request.Status;
        type = request.Type;
        return request.Output.ToArray();
    }
}

// A request as ASP.NET sees it; what ASP.NET answers is kept in Status, Type and Output.
public class Request : SimpleWorkerRequest
{
    string verb;
    string contentType;
    byte[] body;
    /// <summary>
    /// Defaults that stand when ASP.NET never sends a status or a Content-Type.
    /// </summary>
    public int Status = 200;
    public string Type = "text/html";
    public MemoryStream Output = new MemoryStream();
    public ManualResetEvent Done = new ManualResetEvent(false);

    /// <summary>
    /// The base writer is TextWriter.Null because the response bytes arrive through
    /// SendResponseFromMemory into Output instead.
    /// </summary>
    public Request(string verb, string page, string query, string contentType, byte[] body) : base(page, query, TextWriter.Null)
    {
        this.verb = verb;
        this.contentType = contentType;
        this.body = body;
    }

    public override string GetHttpVerbName() { return verb; }
    public override byte[] GetPreloadedEntityBody() { return body; }
    public override bool IsEntireEntityBodyIsPreloaded() { return true; }
    public override void SendStatus(int statusCode, string statusDescription) { Status = statusCode; }
    public override void SendResponseFromMemory(byte[] data, int length) { Output.Write(data, 0, length); }
    public override void FlushResponse(bool finalFlush) { if (finalFlush) Done.Set(); }

    public override string GetKnownRequestHeader(int index)
    {
        if (index == HeaderContentType) return contentType;
        if (index == HeaderContentLength) return body.Length.ToString();
        return base.GetKnownRequestHeader(index);
    }

    public override void SendKnownResponseHeader(int index, string value)
    {
        // Only Content-Type is kept; every other known response header is dropped.
        if (index == HeaderContentType) Type = value;
    }
}
