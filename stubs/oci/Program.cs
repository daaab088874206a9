// Stand-in for the OCI REST API, written from SyncOCI's OCIManager calls alone; it is not OCI.
// It serves HTTPS on 127.0.0.1:443, checks each request's signature against the API keys in its
// data file, and answers the GET requests that OCIManager makes from the tenancy that file
// describes: the object storage namespace, compartments, availability domains, and the resources
// stored by "{service}{path}", filtered by the query parameters and paged by pageSize.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http.Features;

string dataPath = Path.GetFullPath(Environment.GetEnvironmentVariable("OCI_STUB_DATA") ?? "tenancy.json");
string certDir = Environment.GetEnvironmentVariable("OCI_STUB_CERTS") ?? "run";
JsonNode data = JsonNode.Parse(File.ReadAllText(dataPath));
int pageSize = (int)data["pageSize"];
var apiKeys = new Dictionary<string, RSA>();
foreach (var key in data["apiKeys"].AsObject())
{
    RSA rsa = RSA.Create();
    rsa.ImportFromPem(File.ReadAllText(Path.Combine(Path.GetDirectoryName(dataPath), (string)key.Value)));
    apiKeys.Add(key.Key, rsa);
}

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, 443, l => l.UseHttps(
    X509Certificate2.CreateFromPemFile(Path.Combine(certDir, "server.crt"), Path.Combine(certDir, "server.key")))));
var app = builder.Build();

app.Run(async context =>
{
    HttpRequest request = context.Request;
    string target = context.Features.Get<IHttpRequestFeature>().RawTarget;
    if (!SignatureIsValid(request, target))
    {
        await Answer(context, 401, new JsonObject { ["code"] = "NotAuthenticated", ["message"] = "The required information to complete authentication was not provided or was incorrect." });
        return;
    }
    string service = request.Host.Host.Split('.')[0];
    string path = request.Path.Value;
    var query = request.Query.ToDictionary(q => q.Key, q => q.Value.ToString());

    if (service == "objectstorage" && path == "/n/")
    {
        await Answer(context, 200, JsonValue.Create((string)data["namespace"]));
        return;
    }
    if (path.EndsWith("/availabilityDomains"))
    {
        await Answer(context, 200, data["availabilityDomains"].DeepClone());
        return;
    }

    JsonNode stored;
    JsonArray items;
    if (path.EndsWith("/compartments"))
    {
        stored = data["compartments"];
        items = stored.AsArray();
        if (query.GetValueOrDefault("compartmentIdInSubtree") == "true")
        {
            items = Subtree(query["compartmentId"]);
            query.Remove("compartmentId");
            query.Remove("compartmentIdInSubtree");
        }
    }
    else
    {
        stored = data["resources"][service + path];
        if (stored == null)
        {
            await Answer(context, 404, new JsonObject { ["code"] = "NotAuthorizedOrNotFound", ["message"] = "Unknown path " + path });
            return;
        }
        items = stored is JsonArray array ? array : stored["items"].AsArray();
    }

    var kept = items.Where(item => query.All(q => q.Key == "page" || q.Key == "limit"
        || item[q.Key] == null || item[q.Key].ToString() == q.Value)).ToList();
    int start = int.TryParse(query.GetValueOrDefault("page"), out int page) ? page : 0;
    var answer = new JsonArray(kept.Skip(start).Take(pageSize).Select(item => item.DeepClone()).ToArray());
    if (start + pageSize < kept.Count)
    {
        context.Response.Headers["opc-next-page"] = (start + pageSize).ToString();
    }
    await Answer(context, 200, stored is JsonArray ? answer : new JsonObject { ["items"] = answer });
});

app.Run();

// The Authorization header that OCIManager.GenerateSignature makes: keyId tenancy/user/fingerprint,
// headers "(request-target) date host", and an RSA-SHA256 PKCS#1 v1.5 signature over those lines.
bool SignatureIsValid(HttpRequest request, string target)
{
    var fields = Regex.Matches(request.Headers.Authorization.ToString(), "(\\w+)=\"([^\"]*)\"")
        .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
    if (!fields.TryGetValue("keyId", out string keyId) || !apiKeys.TryGetValue(keyId, out RSA rsa)
        || fields.GetValueOrDefault("headers") != "(request-target) date host" || !fields.ContainsKey("signature"))
    {
        return false;
    }
    string signingString = "(request-target): " + request.Method.ToLowerInvariant() + " " + target
        + "\ndate: " + request.Headers.Date + "\nhost: " + request.Host.Host;
    try
    {
        return rsa.VerifyData(Encoding.UTF8.GetBytes(signingString), Convert.FromBase64String(fields["signature"]),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }
    catch (FormatException)
    {
        return false;
    }
}

// Every compartment below the given one, at any depth.
JsonArray Subtree(string parentId)
{
    var below = new JsonArray();
    foreach (var compartment in data["compartments"].AsArray().Where(c => (string)c["compartmentId"] == parentId))
    {
        below.Add(compartment.DeepClone());
        foreach (var child in Subtree((string)compartment["id"]).ToList())
        {
            below.Add(child.DeepClone());
        }
    }
    return below;
}

static async Task Answer(HttpContext context, int status, JsonNode body)
{
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    await context.Response.WriteAsync(body.ToJsonString());
}
