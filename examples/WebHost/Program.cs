/*
 * Serves an ASP.NET app without IIS. HttpListener takes each request on the main thread and hands
 * it to a pool thread, which passes it to Host, running in the app's own AppDomain. There, Worker
 * gives ASP.NET the request and gathers the status, headers and body into a Reply. Host.Process
 * blocks until Worker signals Done, and the Reply is copied back to be written out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;

/// <summary>
/// Serves the Census web app (ServiceCensusCore) on 127.0.0.1 at the port of its first argument: does IIS's part and no more.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        // The optional second argument is the app's folder; otherwise the folder is five levels
        // above the program's, and GetFullPath resolves the ../ parts.
        string dir = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../ServiceCensusCore"));
        string self = typeof(Program).Assembly.Location;
        // The app's domain looks for the Host type in the app's bin folder, so this program's
        // assembly is copied there first, overwriting any older copy.
        File.Copy(self, Path.Combine(dir, "bin", Path.GetFileName(self)), true);
        Host host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", dir);
        var listener = new HttpListener();
        // args[0] is required. Only loopback requests on that port are heard.
        listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        listener.Start();
        Console.WriteLine("Census web app on http://127.0.0.1:" + args[0] + "/");
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            // Each request runs on a pool thread, so a slow one does not hold up the next
            // GetContext.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    Serve(host, context);
                }
                catch (Exception)
                {
                    // Any failure drops the connection instead of sending an error response.
                    context.Response.Abort();
                }
            });
        }
    }

    private static void Serve(Host host, HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        var body = new MemoryStream();
        // The whole body is read into memory so it can cross to the app's domain as a byte array,
        // which Worker then reports as fully preloaded.
        request.InputStream.CopyTo(body);
        string[] keys = request.Headers.AllKeys;
        string[][] headers = new string[keys.Length][];
        for (int i = 0; i < keys.Length; i++)
        {
            // Headers are flattened to name and value pairs; a header sent more than once arrives
            // as one comma-joined value.
            headers[i] = new[] { keys[i], request.Headers[keys[i]] };
        }
        Reply reply = host.Process(request.HttpMethod, request.Url.AbsolutePath, request.Url.Query.TrimStart('?'), headers, body.ToArray());
        context.Response.StatusCode = reply.Status;
        foreach (string[] header in reply.Headers)
        {
            // Content-Length is not copied from ASP.NET's reply; the listener handles the length
            // itself.
            if (header[0] == "Content-Length")
            {
                continue;
            }
            context.Response.Headers.Add(header[0], header[1]);
        }
        context.Response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
        context.Response.Close();
    }
}

/// <summary>
/// Serializable, so the Reply is copied by value from the app's domain back to the listener's.
/// </summary>
[Serializable]
public class Reply
{
    public int Status = 200;
    public List<string[]> Headers = new List<string[]>();
    public byte[] Body;
}

/// <summary>Runs in the web app's domain and hands each request to ASP.NET.</summary>
public class Host : MarshalByRefObject
{
    public override object InitializeLifetimeService()
    {
        // A null lease means the proxy never expires, so Host stays reachable for the life of the
        // process.
        return null;
    }

    public Reply Process(string verb, string path, string query, string[][] headers, byte[] body)
    {
        var worker = new Worker(verb, path, query, headers, body);
        HttpRuntime.ProcessRequest(worker);
        // ProcessRequest can finish asynchronously, so the code waits for EndOfRequest before
        // reading Output and Reply.
        worker.Done.WaitOne();
        worker.Reply.Body = worker.Output.ToArray();
        return worker.Reply;
    }
}

/// <summary>One request: verb, path, query, headers (cookies too) and body in; status, headers and body out.</summary>
public class Worker : SimpleWorkerRequest
{
    private readonly string _verb, _path;
    private readonly string[][] _headers;
    private readonly byte[] _body;
    public readonly Reply Reply = new Reply();
    public readonly MemoryStream Output = new MemoryStream();
    public readonly ManualResetEvent Done = new ManualResetEvent(false);

    /// <summary>
    /// The base class gets the path without its leading slash and a discarding writer, because
    /// output is collected through SendResponseFromMemory instead.
    /// </summary>
    public Worker(string verb, string path, string query, string[][] headers, byte[] body) : base(path.TrimStart('/'), query, TextWriter.Null)
    {
        _verb = verb;
        _path = path;
        _headers = headers;
        _body = body;
    }

    public override string GetHttpVerbName()
    {
        return _verb;
    }

    public override int GetLocalPort()
    {
        return new Uri("http://" + GetKnownRequestHeader(HeaderHost)).Port;
    }

    public override string GetUriPath()
    {
        return _path;
    }

    public override string GetRawUrl()
    {
        return _path + (GetQueryString() == "" ? "" : "?" + GetQueryString());
    }

    public override string GetKnownRequestHeader(int index)
    {
        // Known headers are looked up by name in the same list, matched ignoring case.
        return GetUnknownRequestHeader(GetKnownRequestHeaderName(index));
    }

    public override string GetUnknownRequestHeader(string name)
    {
        foreach (string[] h in _headers)
        {
            if (string.Equals(h[0], name, StringComparison.OrdinalIgnoreCase))
            {
                return h[1];
            }
        }
        return null;
    }

    public override string[][] GetUnknownRequestHeaders()
    {
        var unknown = new List<string[]>();
        foreach (string[] h in _headers)
        {
            // Only headers that ASP.NET has no index for are listed; it fetches the others through
            // GetKnownRequestHeader.
            if (GetKnownRequestHeaderIndex(h[0]) < 0)
            {
                unknown.Add(h);
            }
        }
        return unknown.ToArray();
    }

    public override byte[] GetPreloadedEntityBody()
    {
        return _body;
    }

    public override bool IsEntireEntityBodyIsPreloaded()
    {
        return true;
    }

    public override void SendStatus(int statusCode, string statusDescription)
    {
        // Only the code is kept; the description is dropped.
        Reply.Status = statusCode;
    }

    public override void SendKnownResponseHeader(int index, string value)
    {
        Reply.Headers.Add(new[] { GetKnownResponseHeaderName(index), value });
    }

    public override void SendUnknownResponseHeader(string name, string value)
    {
        Reply.Headers.Add(new[] { name, value });
    }

    public override void SendResponseFromMemory(byte[] data, int length)
    {
        // Data can arrive in several calls and is appended in order.
        Output.Write(data, 0, length);
    }

    public override void EndOfRequest()
    {
        Done.Set();
    }
}
