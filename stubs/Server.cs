// Stand-in for the server type that the library loads by the name in its settings and drives by
// reflection; the real server is outside code that cannot be had here. The four members the
// library calls: it listens on a local URL and hands each request on to the method registered for
// its method and path, else to the redirect address, and it computes shared-access signatures.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

internal class StandInServer
{
    private readonly Dictionary<string, Tuple<MethodInfo, string>> routes = new Dictionary<string, Tuple<MethodInfo, string>>();
    private HttpListener listener;
    private string redirectTo;

    public bool LevantaServidor3(string url, string keyName, string key, string redirectTo)
    {
        this.redirectTo = redirectTo.TrimEnd('/');
        listener = new HttpListener();
        listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
        try
        {
            listener.Start();
        }
        catch (HttpListenerException)
        {
            return false;
        }
        new Thread(() => { while (listener.IsListening) { HttpListenerContext context = listener.GetContext(); ThreadPool.QueueUserWorkItem(_ => Handle(context)); } }) { IsBackground = true }.Start();
        return true;
    }

    public string AddRoute(string method, string path, string className, string methodName, string jsd)
    {
        MethodInfo target = Type.GetType(className)?.GetMethod(methodName);
        if (target == null)
        {
            return "No se encontró el método " + className + "." + methodName;
        }
        lock (routes)
        {
            routes[method.ToUpperInvariant() + " " + path] = Tuple.Create(target, jsd);
        }
        return "Ok";
    }

    /// <summary>
    /// The registered routes: a JSON array for tipo 1, else one line each.
    /// </summary>
    public string GetRoutesInfo(int tipo)
    {
        lock (routes)
        {
            var info = routes.Select(route => new Dictionary<string, string> {
                ["route"] = route.Key, ["class"] = route.Value.Item1.DeclaringType.AssemblyQualifiedName, ["method"] = route.Value.Item1.Name, ["jsd"] = route.Value.Item2 }).ToList();
            return tipo == 1 ? JsonConvert.SerializeObject(info) : string.Concat(info.Select(route => route["route"] + " -> " + route["class"] + "." + route["method"] + "\n"));
        }
    }

    /// <summary>
    /// SharedAccessSignature sr=&lt;resource&gt;&amp;sig=&lt;HMAC-SHA256 of resource and expiry&gt;&amp;se=&lt;expiry&gt;&amp;skn=&lt;key name&gt;, valid one hour.
    /// </summary>
    public string GenerateSasToken(string resourceUri, string keyName, string key)
    {
        string resource = WebUtility.UrlEncode(resourceUri);
        string expiry = (DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600).ToString();
        using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
        {
            string signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(resource + "\n" + expiry)));
            return string.Format("SharedAccessSignature sr={0}&sig={1}&se={2}&skn={3}", resource, WebUtility.UrlEncode(signature), expiry, keyName);
        }
    }

    private void Handle(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        byte[] body;
        using (var input = new MemoryStream())
        {
            request.InputStream.CopyTo(input);
            body = input.ToArray();
        }
        Tuple<MethodInfo, string> route;
        lock (routes)
        {
            routes.TryGetValue(request.HttpMethod + " " + request.Url.AbsolutePath, out route);
        }
        byte[] answer;
        try
        {
            if (route != null)
            {
                MethodInfo method = route.Item1;
                object target = method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType);
                object result = method.Invoke(target, method.GetParameters().Length == 0 ? null : new object[] { Encoding.UTF8.GetString(body) });
                answer = Encoding.UTF8.GetBytes(result?.ToString() ?? "");
            }
            else
            {
                using (var client = new WebClient())
                {
                    string url = redirectTo + request.Url.PathAndQuery;
                    answer = request.HttpMethod == "GET" ? client.DownloadData(url) : client.UploadData(url, request.HttpMethod, body);
                }
            }
        }
        catch (Exception ex)
        {
            context.Response.StatusCode = 502;
            answer = Encoding.UTF8.GetBytes(ex.Message);
        }
        context.Response.OutputStream.Write(answer, 0, answer.Length);
        context.Response.Close();
    }
}
