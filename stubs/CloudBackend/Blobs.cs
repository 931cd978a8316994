// Stand-in for the clinic cloud backend's blob token API (api/AttachmentStorage, api/ImageStorage) and for the
// Azure Blob storage its links point at (Put Blob, Put Block, Put Block List, Get/Head/Delete Blob, checked SAS).
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

static class Blobs
{
    public static void MapBlobs(this WebApplication app, Store store, string baseUrl)
    {
        foreach (var (endpoint, container) in new[] { ("AttachmentStorage", "attachments"), ("ImageStorage", "images") })
        {
            // GET gives a read link, POST a link to create (and later remove) the blob.
            app.MapGet($"/api/{endpoint}/{{id}}", (string id, HttpRequest request) => Link(request, store, baseUrl, container, id, "r"));
            app.MapPost($"/api/{endpoint}/{{id}}", (string id, HttpRequest request) => Link(request, store, baseUrl, container, id, "cwd"));
            app.MapDelete($"/api/{endpoint}/{{id}}", (string id, HttpRequest request) =>
            {
                lock (store)
                {
                    if (Zumo.Deny(request, store, out var session) is IResult denied) return denied;
                    var path = $"{container}/{session.TenantId}/{id}";
                    store.PendingBlocks.Remove(path);
                    return store.Blobs.Remove(path) ? Results.Ok() : Results.NotFound();
                }
            });
        }

        app.MapMethods("/storage/{container}/{tenant}/{id}", new[] { "GET", "HEAD", "PUT", "DELETE" },
            async (HttpContext context, string container, string tenant, string id) =>
            {
                var request = context.Request;
                var path = $"{container}/{tenant}/{id}";
                var need = request.Method switch { "PUT" => "w", "DELETE" => "d", _ => "r" };
                if (!SasValid(store, request, path, need))
                    return Error(403, "AuthenticationFailed", "The SAS token is invalid, expired or lacks the permission.");

                var body = new MemoryStream();
                await request.Body.CopyToAsync(body);
                lock (store)
                {
                    store.Blobs.TryGetValue(path, out var blob);
                    switch (request.Method)
                    {
                        case "PUT":
                            return Put(store, request, path, body.ToArray(), context.Response);
                        case "DELETE":
                            if (blob == null) return Error(404, "BlobNotFound", "The specified blob does not exist.");
                            store.Blobs.Remove(path);
                            return Results.StatusCode(202);
                        default:
                            if (blob == null) return Error(404, "BlobNotFound", "The specified blob does not exist.");
                            Headers(context.Response, blob);
                            context.Response.Headers["x-ms-blob-type"] = "BlockBlob";
                            if (blob.ContentMd5 != null) context.Response.Headers["Content-MD5"] = blob.ContentMd5;
                            if (request.Method == "HEAD")
                            {
                                context.Response.ContentLength = blob.Content.Length;
                                context.Response.ContentType = blob.ContentType;
                                return Results.Empty;
                            }
                            return Results.Bytes(blob.Content, blob.ContentType);
                    }
                }
            });
    }

    static IResult Link(HttpRequest request, Store store, string baseUrl, string container, string id, string permissions)
    {
        lock (store)
        {
            if (Zumo.Deny(request, store, out var session) is IResult denied) return denied;
            var path = $"{container}/{session.TenantId}/{id}";
            var expiry = DateTimeOffset.UtcNow.AddHours(1).ToString("yyyy-MM-ddTHH:mm:ssZ");
            var sig = Sign(store, permissions, expiry, path);
            return Results.Ok(new
            {
                BlobUri = $"{baseUrl}storage/{container}/{session.TenantId}/{Uri.EscapeDataString(id)}",
                SasToken = $"?sv=2018-03-28&sr=b&sp={permissions}&se={Uri.EscapeDataString(expiry)}&sig={Uri.EscapeDataString(sig)}"
            });
        }
    }

    static string Sign(Store store, string permissions, string expiry, string path) =>
        Convert.ToBase64String(HMACSHA256.HashData(store.SasKey, Encoding.UTF8.GetBytes($"{permissions}\n{expiry}\n{path}")));

    static bool SasValid(Store store, HttpRequest request, string path, string need)
    {
        string sp = request.Query["sp"], se = request.Query["se"], sig = request.Query["sig"];
        if (sp == null || se == null || sig == null || !sp.Contains(need)
            || !DateTimeOffset.TryParse(se, null, System.Globalization.DateTimeStyles.AssumeUniversal, out var expiry) || expiry < DateTimeOffset.UtcNow)
            return false;
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(Sign(store, sp, se, path)), Encoding.UTF8.GetBytes(sig));
    }

    static IResult Put(Store store, HttpRequest request, string path, byte[] data, HttpResponse response)
    {
        switch (request.Query["comp"].ToString())
        {
            case "block":
                var blockId = request.Query["blockid"].ToString();
                if (blockId == "") return Error(400, "InvalidQueryParameterValue", "blockid is required.");
                if (!store.PendingBlocks.TryGetValue(path, out var pending))
                    store.PendingBlocks[path] = pending = new Dictionary<string, byte[]>();
                pending[blockId] = data;
                return Results.StatusCode(201);
            case "blocklist":
                store.PendingBlocks.TryGetValue(path, out pending);
                store.Blobs.TryGetValue(path, out var old);
                var blocks = new List<(string, byte[])>();
                foreach (var e in XDocument.Load(new MemoryStream(data)).Root.Elements())
                {
                    byte[] block = null;
                    if (e.Name.LocalName != "Committed" && pending != null) pending.TryGetValue(e.Value, out block);
                    if (block == null && e.Name.LocalName != "Uncommitted") block = old?.Blocks.FirstOrDefault(b => b.Id == e.Value).Data;
                    if (block == null) return Error(400, "InvalidBlockList", $"Block {e.Value} was not found.");
                    blocks.Add((e.Value, block));
                }
                store.PendingBlocks.Remove(path);
                return Save(store, request, path, blocks.SelectMany(b => b.Item2).ToArray(), blocks, response);
            case "":
                if (request.Headers["x-ms-blob-type"] != "BlockBlob")
                    return Error(400, "InvalidHeaderValue", "x-ms-blob-type must be BlockBlob.");
                return Save(store, request, path, data, new List<(string, byte[])>(), response);
            default:
                return Error(400, "InvalidQueryParameterValue", "This comp is not supported.");
        }
    }

    static IResult Save(Store store, HttpRequest request, string path, byte[] content, List<(string, byte[])> blocks, HttpResponse response)
    {
        var blob = new Blob
        {
            Content = content,
            Blocks = blocks,
            ContentType = request.Headers["x-ms-blob-content-type"].FirstOrDefault() ?? "application/octet-stream",
            ContentMd5 = request.Headers["x-ms-blob-content-md5"].FirstOrDefault() ?? (blocks.Count == 0 ? request.Headers.ContentMD5.FirstOrDefault() : null),
            ETag = $"\"0x{Convert.ToHexString(RandomNumberGenerator.GetBytes(8))}\"",
            Modified = DateTimeOffset.UtcNow
        };
        store.Blobs[path] = blob;
        Headers(response, blob);
        return Results.StatusCode(201);
    }

    static void Headers(HttpResponse response, Blob blob)
    {
        response.Headers.ETag = blob.ETag;
        response.Headers.LastModified = blob.Modified.ToString("R");
        response.Headers["x-ms-version"] = "2018-03-28";
        response.Headers["x-ms-request-id"] = Guid.NewGuid().ToString();
    }

    static IResult Error(int status, string code, string message) =>
        Results.Content($"<?xml version=\"1.0\" encoding=\"utf-8\"?><Error><Code>{code}</Code><Message>{message}</Message></Error>",
            "application/xml", Encoding.UTF8, status);
}
