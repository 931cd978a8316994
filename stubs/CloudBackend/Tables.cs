// Stand-in for the clinic cloud backend's sync tables, as stubs/MobileServices calls them: insert, update, delete,
// and paged pull of the rows changed since a time (/tables/{table}), rows kept per tenant.
using System.Globalization;
using System.Text.Json.Nodes;

static class Tables
{
    public static void MapTables(this WebApplication app, Store store)
    {
        app.MapPost("/tables/{table}", async (string table, HttpRequest request) =>
        {
            var item = await ReadItem(request);
            lock (store)
            {
                if (Zumo.Deny(request, store, out var session) is IResult denied) return denied;
                if (item == null) return Results.BadRequest();
                var rows = store.Rows(session.TenantId, table);
                var id = item["id"]?.GetValue<string>() ?? Store.NewId();
                if (rows.TryGetValue(id, out var existing))
                    return Results.Json(existing.DeepClone(), statusCode: 409);
                item.Remove("id");
                item["id"] = id;
                store.Stamp(item, false);
                rows[id] = item;
                return Results.Json(item.DeepClone(), statusCode: 201);
            }
        });

        app.MapPatch("/tables/{table}/{id}", async (string table, string id, HttpRequest request) =>
        {
            var item = await ReadItem(request);
            lock (store)
            {
                if (Zumo.Deny(request, store, out var session) is IResult denied) return denied;
                if (item == null) return Results.BadRequest();
                if (!store.Rows(session.TenantId, table).TryGetValue(id, out var row) || Store.IsDeleted(row))
                    return Results.NotFound();
                foreach (var (name, value) in item.ToList())
                    row[name] = value?.DeepClone();
                row.Remove("id");
                row["id"] = id;
                store.Stamp(row, false);
                return Results.Json(row.DeepClone());
            }
        });

        app.MapDelete("/tables/{table}/{id}", (string table, string id, HttpRequest request) =>
        {
            lock (store)
            {
                if (Zumo.Deny(request, store, out var session) is IResult denied) return denied;
                if (!store.Rows(session.TenantId, table).TryGetValue(id, out var row) || Store.IsDeleted(row))
                    return Results.NotFound();
                store.Stamp(row, true);
                return Results.NoContent();
            }
        });

        app.MapGet("/tables/{table}", (string table, HttpRequest request) =>
        {
            var q = request.Query;
            DateTimeOffset since = DateTimeOffset.MinValue;
            int skip = 0, top = int.MaxValue;
            if ((q.ContainsKey("since") && !DateTimeOffset.TryParse(q["since"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out since))
                || (q.ContainsKey("skip") && !int.TryParse(q["skip"], out skip))
                || (q.ContainsKey("top") && !int.TryParse(q["top"], out top)))
                return Results.BadRequest();
            lock (store)
            {
                if (Zumo.Deny(request, store, out var session) is IResult denied) return denied;
                var rows = store.Rows(session.TenantId, table).Values
                    .Where(r => Store.UpdatedAt(r) > since).OrderBy(Store.UpdatedAt)
                    .Skip(skip).Take(top).Select(r => r.DeepClone()).ToList();
                return Results.Json(rows);
            }
        });
    }

    static async Task<JsonObject> ReadItem(HttpRequest request)
    {
        try
        {
            return JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync(), Store.NodeOptions) as JsonObject;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }
}
