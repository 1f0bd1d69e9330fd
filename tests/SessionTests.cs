/*
 * Runs the session calls of a signed-in MrUser against DynamoDB, S3 and local HTTP listeners. It
 * covers sign-in values and refusals, item writes and reads, sort-key queries, batch writes, file
 * listing, the request server with its routes and forwarding, and signed tokens. Each test gets
 * its own native user and temp folder. SignIn writes settings.json and serverinfo.json into that
 * folder and points MRAPP_SETTINGS at the settings before calling Login. ListFiles and StartServer
 * refuse with a message when called before sign-in.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.DocumentModel;
using Amazon.DynamoDBv2.Model;
using Amazon.S3;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Calls through a signed-in MrUser, against the DynamoDB/S3 stand-in (stubs/aws.sh).
public unsafe class SessionTests : IDisposable
{
    /// <summary>
    /// A fresh folder for each test instance; its name becomes the company value and the S3 key
    /// prefix.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private readonly MrUser* user = Module1.ConstructMrUser((MrUser*)Module1.@new((uint)sizeof(MrUser)));

    // Signs `user` in with settings and server info written to a folder of its own.
    private bool SignIn(string password = "secreta", string serverUrl = "http://127.0.0.1:8090/", string serverInfoUrl = "serverinfo.json")
    {
        Directory.CreateDirectory(dir);
        // The server list holds one full entry, a null and one entry without Url; ServerType names
        // the class whose members the server calls below reach.
        File.WriteAllText(Path.Combine(dir, "serverinfo.json"), "{\"ServerInfo\":{\"Url\":\"" + serverUrl + "\",\"Rmsal\":\"l\"},\"Servers\":[{\"Name\":\"uno\",\"Url\":\"http://127.0.0.1:8090/\",\"Rmsas\":\"clave\"},null,{\"Name\":\"dos\"}]}");
        File.WriteAllText(Path.Combine(dir, "settings.json"), "{\"Empresa\":\"" + Path.GetFileName(dir) + "\",\"Region\":\"us-east-1\",\"IdentityPoolId\":\"pool\",\"ServerInfoUrl\":\"" + serverInfoUrl + "\",\"ServerType\":\"StandInServer\"}");
        // The variable is process-wide, so tests running in parallel would overwrite each other's
        // settings.
        Environment.SetEnvironmentVariable("MRAPP_SETTINGS", Path.Combine(dir, "settings.json"));
        return Module1.Login(user, "ana", password);
    }

    /// <summary>
    /// Unknown names return the fallback "nada".
    /// </summary>
    private string Data(string name) => Module1.GetData(user, name, "nada");

    public void Dispose()
    {
        Module1.DestroyMrUser(user);
        Module1.delete(user, (uint)sizeof(MrUser));
    }

    [Fact]
    public void SignInFillsTheSessionValues()
    {
        Assert.True(SignIn());
        PCIdentifier id;
        // Empresa comes from the folder name, DispId is the machine id, and ServerUrl is
        // ServerInfo.Url.
        Assert.Equal(Path.GetFileName(dir), Data("Empresa"));
        Assert.EndsWith("_PROD", Data("Version"));
        Assert.Equal(Module1.GetMachineId(&id), Data("DispId"));
        Assert.Equal("http://127.0.0.1:8090/", Data("ServerUrl"));
        // The null entry is dropped, a missing Url reads as "NoUrl", and only name and url are
        // listed.
        Assert.Equal("[{\"nombre\":\"uno\",\"url\":\"http://127.0.0.1:8090/\"},{\"nombre\":\"dos\",\"url\":\"NoUrl\"}]", Data("ServerList"));
        Assert.Equal("http://127.0.0.1:8090/", Module1.GetServerUrl(user));
        Assert.Equal("Ok", Data("IsLoginOk"));
        Assert.Equal("", Data("LastError"));
        Assert.Equal("True", Data("IsServer"));
        Assert.Equal("nada", Data("Otro"));
    }

    [Fact]
    public void RefusedSignInsLeaveTheReason()
    {
        Assert.False(SignIn(password: ""));
        Assert.Equal("Error", Data("IsLoginOk"));
        Assert.Equal("Incorrect username or password.", Data("LastError"));
        Assert.False(SignIn(serverInfoUrl: "falta.json"));
        Assert.Equal("Error", Data("IsLoginOk"));
        Assert.StartsWith("Couldn't read a file:// file\n", Data("LastError"));
        Assert.Contains("falta.json", Data("LastError"));
        Assert.Equal("", Module1.GetServerUrl(user));
    }

    [Fact]
    public void ItemsAreInsertedPutUpdatedReadAndDeleted()
    {
        Assert.True(SignIn());
        string pk = Guid.NewGuid().ToString();
        Assert.Equal("Ok", Module1.InsertItem(user, "{\"pk\":\"" + pk + "\",\"sk\":\"a\",\"v\":1}"));
        // InsertItem refuses an existing pk/sk pair and keeps v at 1, while PutItem overwrites.
        Assert.Equal("El elemento ya existe y no puede ser sobrescrito.", Module1.InsertItem(user, "{\"pk\":\"" + pk + "\",\"sk\":\"a\",\"v\":2}"));
        Assert.Contains("\"v\": 1", Module1.GetItem(user, pk, "a"));
        Assert.Equal("Ok", Module1.PutItem(user, "{\"pk\":\"" + pk + "\",\"sk\":\"a\",\"v\":3}"));
        Assert.Contains("\"v\": 3", Module1.GetItem(user, pk, "a"));
        // UpdateItem adds w and keeps v. GetItem returns indented JSON, and carriage returns are
        // removed so the comparison holds with either line ending.
        Assert.Equal("Ok", Module1.UpdateItem(user, "{\"pk\":\"" + pk + "\",\"sk\":\"a\",\"w\":\"x\"}"));
        Assert.Equal("{\n  \"pk\": \"" + pk + "\",\n  \"sk\": \"a\",\n  \"v\": 3,\n  \"w\": \"x\"\n}", Module1.GetItem(user, pk, "a").Replace("\r", ""));
        // UpdateCatalogItem writes to the mrcat table, read back here directly through the SDK.
        Assert.Equal("Ok", Module1.UpdateCatalogItem(user, "{\"pk\":\"" + pk + "\",\"sk\":\"c\",\"w\":\"y\"}"));
        var catalog = new AmazonDynamoDBClient().GetItem("mrcat", new System.Collections.Generic.Dictionary<string, AttributeValue> { ["pk"] = new AttributeValue(pk), ["sk"] = new AttributeValue("c") });
        Assert.Equal("y", catalog.Item["w"].S);
        Assert.Equal("Ok", Module1.DeleteItem(user, pk, "a"));
        // A deleted item reads as this message, not as JSON.
        Assert.Equal("Elemento no encontrado", Module1.GetItem(user, pk, "a"));
    }

    [Fact]
    public void QueriesMatchTheSortKey()
    {
        Assert.True(SignIn());
        string pk = Guid.NewGuid().ToString();
        // Three sort keys share one pk. Equal finds one, BeginsWith "2024" finds two, and Between
        // "2024-02" and "2025-01" includes both ends and lists them in key order.
        foreach (string sk in new[] { "2024-01", "2024-02", "2025-01" })
        {
            Module1.PutItem(user, "{\"pk\":\"" + pk + "\",\"sk\":\"" + sk + "\"}");
        }
        Assert.Equal(1, Count(Module1.QueryItems(user, (int)QueryOperator.Equal, pk, "2024-02", null)));
        Assert.Equal(2, Count(Module1.QueryItems(user, (int)QueryOperator.BeginsWith, pk, "2024", null)));
        string between = Module1.QueryItems(user, (int)QueryOperator.Between, pk, "2024-02", "2025-01");
        Assert.Equal(2, Count(between));
        Assert.Matches("^\\[\\s*\\{[^\\]]*2024-02[^\\]]*\\}\\s*,\\{[^\\]]*2025-01[^\\]]*\\}\\s*\\]\\s*$", between);
        // No match gives an empty array split over two lines by the platform newline.
        Assert.Equal("[" + Environment.NewLine + "]" + Environment.NewLine, Module1.QueryItems(user, (int)QueryOperator.Equal, pk, "1999", null));
    }

    private static int Count(string json) => Newtonsoft.Json.Linq.JArray.Parse(json).Count;

    [Fact]
    public void BatchWritesLandInMrapp()
    {
        Assert.True(SignIn());
        string pk = Guid.NewGuid().ToString();
        // The batch is an int handle, nonzero on success, and ExecuteBatch takes the same value as
        // a pointer.
        int batch = Module1.DynamoDb_BatchWrite_Create();
        Assert.NotEqual(0, batch);
        foreach (string sk in new[] { "1", "2" })
        {
            // AddDocument reads a NUL-terminated UTF-8 string, hence the trailing \0 inside the
            // fixed buffer.
            fixed (byte* json = Encoding.UTF8.GetBytes("{\"pk\":\"" + pk + "\",\"sk\":\"" + sk + "\"}\0"))
            {
                Module1.DynamoDb_BatchWrite_AddDocument(batch, (sbyte*)json);
            }
        }
        Assert.Equal("Ok", Module1.ExecuteBatch((DynamoDbBatchWrite*)batch));
        Module1.DynamoDb_BatchWrite_Free(batch);
        // Freeing handle 0 is accepted; each sort key then yields one item.
        Module1.DynamoDb_BatchWrite_Free(0);
        Assert.Equal(2, Count(Module1.QueryItems(user, (int)QueryOperator.Equal, pk, "1", null)) + Count(Module1.QueryItems(user, (int)QueryOperator.Equal, pk, "2", null)));
    }

    [Fact]
    public void FilesAreListedForTheCompany()
    {
        Assert.Equal("El usuario no esta autentificado", Module1.ListFiles(user, ""));
        Assert.True(SignIn());
        var s3 = new AmazonS3Client();
        foreach (string name in new[] { "docs/a.txt", "docs/b.txt" })
        {
            // Objects sit under the company folder name. ListFiles returns names without that part
            // and sizes as strings ("hola" is 4 bytes), and [] when nothing matches.
            s3.PutObject(new Amazon.S3.Model.PutObjectRequest { BucketName = "mrapp", Key = Path.GetFileName(dir) + "/" + name, ContentBody = "hola" });
        }
        var files = Newtonsoft.Json.Linq.JArray.Parse(Module1.ListFiles(user, "docs/"));
        Assert.Equal(new[] { "docs/a.txt", "docs/b.txt" }, new[] { (string)files[0]["name"], (string)files[1]["name"] });
        Assert.Equal("4", (string)files[0]["size"]);
        Assert.Equal("[]", Module1.ListFiles(user, "nada/"));
    }

    private static int FreePort()
    {
        // Port 0 lets the system pick a free port, which is released at once for the test to use.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public void StartServerHandsRequestsOnOrRefuses()
    {
        // StartServer needs a sign-in and a non-empty ServerInfo.Url, and leaves the reason for
        // refusing in LastError.
        Assert.False(Module1.StartServer(user, "http://127.0.0.1:1/"));
        Assert.Equal("No esta autentificado", Data("LastError"));
        Assert.True(SignIn(serverUrl: ""));
        Assert.False(Module1.StartServer(user, "http://127.0.0.1:1/"));
        Assert.Equal("Este equipo no esta configurado para ser un servidor", Data("LastError"));

        string target = "http://127.0.0.1:" + FreePort() + "/";
        var redirect = new HttpListener();
        redirect.Prefixes.Add(target);
        redirect.Start();
        // This listener answers only one request, echoing the path it received.
        redirect.BeginGetContext(result =>
        {
            var context = redirect.EndGetContext(result);
            byte[] answer = Encoding.UTF8.GetBytes("desde destino " + context.Request.Url.AbsolutePath);
            context.Response.OutputStream.Write(answer, 0, answer.Length);
            context.Response.Close();
        }, null);
        string url = "http://127.0.0.1:" + FreePort() + "/";
        Assert.True(SignIn(serverUrl: url));
        // The server listens on ServerInfo.Url, and the argument here is where requests without a
        // route are forwarded, so /hola comes back from the target.
        Assert.True(Module1.StartServer(user, target));
        Assert.Equal("desde destino /hola", new WebClient().DownloadString(url + "hola"));

        // Routes name a type by its assembly-qualified name, here the nested Route class; an
        // unknown type gives the not-found message.
        Assert.Equal("Ok", Module1.AddRoute(user, "POST", "/eco", "SessionTests+Route, Tests", "Echo", "{}"));
        Assert.StartsWith("No se encontró", Module1.AddRoute(user, "GET", "/x", "Nada", "Echo", ""));
        // Mode 0 lists one line per route, and mode 1 gives a JSON array that keeps the jsd text.
        Assert.Matches("^POST /eco -> SessionTests\\+Route, Tests, [^\n]*\\.Echo\n$", Module1.GetRoutesInfo(user, 0));
        Assert.Contains("\"jsd\":\"{}\"", Module1.GetRoutesInfo(user, 1));
        // UploadString posts "hola", so POST /eco calls Echo with the body as its only argument.
        Assert.Equal("eco: hola", new WebClient().UploadString(url + "eco", "hola"));
    }

    public static class Route
    {
        /// <summary>
        /// Static, with one string parameter, so the server needs no instance and passes the body
        /// in.
        /// </summary>
        public static string Echo(string body) => "eco: " + body;
    }

    [Fact]
    public void SasTokensAreSignedWithTheServerKey()
    {
        Assert.True(SignIn());
        // An unknown server name yields an empty token.
        Assert.Equal("", Module1.GetSasToken(user, "tres", "/x"));
        string token = Module1.GetSasToken(user, "uno", "api");
        // ParseQueryString decodes each field, so sr shows the server Url plus the resource and
        // sig is plain Base64.
        var parts = System.Web.HttpUtility.ParseQueryString(token.Substring("SharedAccessSignature ".Length));
        Assert.Equal("http://127.0.0.1:8090/api", parts["sr"]);
        Assert.Equal("rmsas", parts["skn"]);
        // The expected signature is HMAC-SHA256 keyed by the server key "clave" over the
        // URL-encoded sr, a newline and the expiry, and the expiry must lie in the future.
        string signed = WebUtility.UrlEncode(parts["sr"]) + "\n" + parts["se"];
        Assert.Equal(Convert.ToBase64String(new HMACSHA256(Encoding.UTF8.GetBytes("clave")).ComputeHash(Encoding.UTF8.GetBytes(signed))), parts["sig"]);
        Assert.True(long.Parse(parts["se"]) > DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }
}
