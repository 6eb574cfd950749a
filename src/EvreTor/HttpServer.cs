/*
 * Serves HTTP on localhost at the given port, mapping each method and path to a registered
 * callback whose string result becomes a JSON response body. A background loop accepts each
 * request and hands it to the thread pool, so callbacks may run at the same time on pool threads.
 * Paths without a callback get 404, and so do requests whose Origin header is present but not
 * loopback; OPTIONS requests get 200 with CORS headers. Callbacks are registered before Run, since
 * the dictionary is read from pool threads without a lock.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Threading;

namespace EvreTor
{
public class HttpServer
{
  private readonly string baseURL;
  private readonly Dictionary<string, Func<HttpListenerRequest, string>> callbacks = new Dictionary<string, Func<HttpListenerRequest, string>>();
  private readonly HttpListener _listener = new HttpListener();
  
  public HttpServer(int port)
  {
    if (!HttpListener.IsSupported)
        throw new System.NotSupportedException("Needs Windows XP SP2, Server 2003 or later.");

    this.baseURL = "http://localhost:" + port+"/";
    _listener.Prefixes.Add(this.baseURL);
    _listener.Start();

  }

  private string onRequest(HttpListenerRequest request)
  {
    if (!isLocalOrigin(request.Headers.Get("origin")))
      return null;
    string method = request.HttpMethod;
    string path = request.Url.ToString();
    path = path.Substring(this.baseURL.Length);
    string id = method + "_" + path;
    if (callbacks.ContainsKey(id))
    {
        var call = callbacks[id];
        return call(request);
    }   
    return null;
  }

  public void addCallback(HttpMethod method, string url, Func<HttpListenerRequest, string> callback)
  {
    string id = method.ToString() + "_" + url;
    // Dictionary.Add throws on a second callback for the same method and path.
    callbacks.Add(id, callback);
  }

  // A browser names the page that sends a request in its Origin header; other programs send none.
  public static bool isLocalOrigin(string origin)
  {
    Uri uri;
    return origin == null || (Uri.TryCreate(origin, UriKind.Absolute, out uri) && uri.IsLoopback);
  }

  public void Run()
  {
    ThreadPool.QueueUserWorkItem(o =>
    {
      Console.WriteLine("Webserver running...");
      try
      {
        // GetContext blocks until a request arrives; Stop makes it throw, which ends the loop
        // through the outer catch.
        while (_listener.IsListening)
        {
          ThreadPool.QueueUserWorkItem((c) =>
          {
            var ctx = c as HttpListenerContext;
            try
            {
              ctx.Response.StatusCode = 500;
              string requestResult = onRequest(ctx.Request);
              ctx.Response.StatusCode = requestResult != null || ctx.Request.HttpMethod == "OPTIONS" ? 200 : 404;
              byte[] buf = Encoding.UTF8.GetBytes( requestResult ?? "" );
              var origin = ctx.Request.Headers.Get("origin");
              var access = ctx.Request.Headers.Get("Access-Control-Request-Headers");
              // Requests without an Origin header get a wildcard, and a non-loopback origin gets
              // no Allow-Origin header at all.
              if (origin == null)
                  origin = "*";
              if (origin == "*" || isLocalOrigin(origin))
                  ctx.Response.AddHeader("Access-Control-Allow-Origin", origin);
              if (access != null)
                  ctx.Response.AddHeader("Access-Control-Allow-Headers", access);
              ctx.Response.AddHeader("Access-Control-Allow-Methods", "POST, GET, OPTIONS");
              ctx.Response.AddHeader("Content-Type", "application/json");
              ctx.Response.Headers.Remove("server");
              ctx.Response.ContentLength64 = buf.Length;
              ctx.Response.OutputStream.Write(buf, 0, buf.Length);
            }
            catch (Exception e)
            {
              Console.WriteLine(e);
            } // the client gets status 500 unless its answer has begun
            finally
            {
              // always close the stream
              ctx.Response.OutputStream.Close();
            }
          }, _listener.GetContext());
        }
      }
      catch (Exception ex)
      {
        Console.WriteLine(ex);
      } // suppress any exceptions
    });
  }
  public void Stop()
  {
    _listener.Stop();
    _listener.Close();
  }
}
}
