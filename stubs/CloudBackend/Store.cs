// Stand-in for the clinic cloud backend's storage: clinic accounts, sessions, table rows and blobs, kept in memory.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

class Account
{
    public string Id, Name, Email, ResetToken;
    public byte[] Salt, Hash;
    public DateTimeOffset ResetExpires;
}

record Session(string TenantId, string UserId);

class Blob
{
    public byte[] Content;
    public List<(string Id, byte[] Data)> Blocks = new();
    public string ContentType, ContentMd5, ETag;
    public DateTimeOffset Modified;
}

class Store
{
    public readonly Dictionary<string, Account> Tenants = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, Session> Sessions = new();
    public readonly Dictionary<string, Dictionary<string, JsonObject>> Tables = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, Blob> Blobs = new();
    public readonly Dictionary<string, Dictionary<string, byte[]>> PendingBlocks = new();
    public readonly byte[] SasKey = RandomNumberGenerator.GetBytes(32);
    DateTimeOffset _lastStamp;
    long _version;

    public static readonly JsonNodeOptions NodeOptions = new() { PropertyNameCaseInsensitive = true };

    public static string NewId() => Guid.NewGuid().ToString("N");

    public static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static void SetPassword(Account account, string password)
    {
        account.Salt = RandomNumberGenerator.GetBytes(16);
        account.Hash = HashPassword(password, account.Salt);
    }

    public static bool CheckPassword(Account account, string password) =>
        password != null && CryptographicOperations.FixedTimeEquals(account.Hash, HashPassword(password, account.Salt));

    static byte[] HashPassword(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);

    public Dictionary<string, JsonObject> Rows(string tenantId, string table)
    {
        var key = tenantId + "/" + table;
        if (!Tables.TryGetValue(key, out var rows))
            Tables[key] = rows = new Dictionary<string, JsonObject>();
        return rows;
    }

    // Every write gets a later updatedAt (whole milliseconds, never repeated) and a new version.
    public void Stamp(JsonObject row, bool deleted)
    {
        var now = DateTimeOffset.UtcNow;
        now = new DateTimeOffset(now.Ticks - now.Ticks % TimeSpan.TicksPerMillisecond, TimeSpan.Zero);
        if (now <= _lastStamp)
            now = _lastStamp.AddMilliseconds(1);
        _lastStamp = now;
        row["updatedAt"] = now;
        row["version"] = (++_version).ToString();
        row["deleted"] = deleted;
    }

    public static DateTimeOffset UpdatedAt(JsonObject row) => row["updatedAt"].GetValue<DateTimeOffset>();

    public static bool IsDeleted(JsonObject row) => row["deleted"].GetValue<bool>();

    // Users are the tenant's "User" table rows; a user name seen for the first time at login is added.
    public JsonObject FindOrAddUser(string tenantId, string userName)
    {
        var rows = Rows(tenantId, "User");
        var user = rows.Values.FirstOrDefault(u => !IsDeleted(u) && string.Equals((string)u["Username"], userName, StringComparison.OrdinalIgnoreCase));
        if (user == null)
        {
            user = new JsonObject(NodeOptions) { ["id"] = NewId(), ["Username"] = userName, ["TenantId"] = tenantId };
            Stamp(user, false);
            rows[(string)user["id"]] = user;
        }
        return user;
    }
}
