// Stands in for the Azure Mobile Apps client (SQLite local store), which is not served on NuGet.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.MobileServices.Sync;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLite;
using SQLitePCL;

namespace Microsoft.WindowsAzure.MobileServices.SQLiteStore
{
    internal enum ColumnKind { Text, Integer, Float, Boolean, DateTime, Json }

    /// <summary>
    /// One SQLite table per synced type (columns from its JSON properties plus id, updatedAt, version,
    /// deleted), and the system tables __operations (queued pushes), __config (pull tokens) and __types
    /// (column kinds).
    /// </summary>
    public class MobileServiceSQLiteStore
    {
        internal const string IdColumn = "id", UpdatedAtColumn = "updatedAt", VersionColumn = "version", DeletedColumn = "deleted";
        internal static readonly string[] SystemColumns = { IdColumn, UpdatedAtColumn, VersionColumn, DeletedColumn };
        const int LayoutVersion = 1;

        readonly object _sync = new object();
        readonly Dictionary<string, Dictionary<string, ColumnKind>> _tables =
            new Dictionary<string, Dictionary<string, ColumnKind>>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> _defined = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        SQLiteConnection _connection;

        public MobileServiceSQLiteStore(string fileName)
        {
            FileName = fileName ?? throw new ArgumentNullException(nameof(fileName));
        }

        internal string FileName { get; }

        /// <summary>Raised when opening the store or creating one of its tables fails.</summary>
        public event EventHandler<ErrorEventArgs> InitializationFailed;

        public Task<int> GetStoreVersionAsync()
        {
            lock (_sync)
                return Task.FromResult((int)(long)Query("PRAGMA user_version", null).First()[0]);
        }

        /// <summary>Defines (or widens) the table for T from its JSON contract.</summary>
        public void DefineTable<T>() => DefineTable(MobileServiceClient.ResolveTableName(typeof(T)), MobileServiceClient.CreateTableDefinition<T>());

        /// <summary>Defines (or widens) a table whose columns take the types of the definition's values.</summary>
        public void DefineTable(string tableName, JObject definition)
        {
            // The library throws ArgumentNullException for a null table name or definition and
            // refuses any definition once the store is initialized; this stub has no null checks
            // and accepts a definition at any time, keeping it for Initialize before the store
            // opens and creating or widening the table at once afterwards.
            var columns = new Dictionary<string, ColumnKind>(StringComparer.OrdinalIgnoreCase)
            {
                [IdColumn] = ColumnKind.Text, [UpdatedAtColumn] = ColumnKind.DateTime,
                [VersionColumn] = ColumnKind.Text, [DeletedColumn] = ColumnKind.Boolean
            };
            foreach (var property in definition.Properties())
                if (!columns.ContainsKey(property.Name))
                    columns[property.Name] = KindOf(property.Value.Type);
            lock (_sync)
            {
                try
                {
                    CreateTable(tableName, columns);
                }
                catch (Exception ex)
                {
                    InitializationFailed?.Invoke(this, new ErrorEventArgs(ex));
                    throw;
                }
                _defined.Add(tableName);
            }
        }

        /// <summary>Runs SQL against the store; the rows come back as JObjects typed by the named table's columns.</summary>
        public Task<IList<JObject>> ExecuteQueryAsync(string tableName, string sql, IDictionary<string, object> parameters = null)
        {
            lock (_sync)
            {
                EnsureOpen();
                return Task.FromResult<IList<JObject>>(ReadRows(tableName, sql, parameters));
            }
        }

        #region Used by the sync context and tables

        internal bool IsOpen => _connection != null;

        internal void Initialize()
        {
            lock (_sync)
            {
                if (_connection != null)
                    return;
                try
                {
                    _connection = new SQLiteConnection(FileName,
                        SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex);
                    // The library's store also keeps an __errors table for failed pushes, and this
                    // stub has none; __types is extra here and records each column's kind so that
                    // Initialize can rebuild _tables when the file is reopened.
                    Execute("CREATE TABLE IF NOT EXISTS __operations (id TEXT PRIMARY KEY, sequence INTEGER, kind INTEGER, state INTEGER, tableName TEXT, itemId TEXT, item TEXT)");
                    Execute("CREATE TABLE IF NOT EXISTS __config (id TEXT PRIMARY KEY, value TEXT)");
                    Execute("CREATE TABLE IF NOT EXISTS __types (tableName TEXT, name TEXT, type TEXT, PRIMARY KEY (tableName, name))");
                    if ((long)Query("PRAGMA user_version", null).First()[0] == 0)
                        Execute($"PRAGMA user_version = {LayoutVersion}");
                    foreach (var row in Query("SELECT tableName, name, type FROM __types", null))
                    {
                        var table = (string)row[0];
                        if (!_tables.TryGetValue(table, out var columns))
                            _tables[table] = columns = new Dictionary<string, ColumnKind>(StringComparer.OrdinalIgnoreCase);
                        columns[(string)row[1]] = (ColumnKind)Enum.Parse(typeof(ColumnKind), (string)row[2]);
                    }
                    foreach (var pending in _defined.ToList())
                        CreateTable(pending, _tables[pending]);
                }
                catch (Exception ex)
                {
                    _connection?.Dispose();
                    _connection = null;
                    InitializationFailed?.Invoke(this, new ErrorEventArgs(ex));
                    throw;
                }
            }
        }

        internal void EnsureTable(string tableName, Type type)
        {
            lock (_sync)
            {
                if (_defined.Contains(tableName))
                    return;
                DefineTable(tableName, MobileServiceClient.CreateTableDefinition(type));
            }
        }

        internal List<JObject> ReadAll(string tableName)
        {
            lock (_sync)
                return ReadRows(tableName, $"SELECT * FROM {Quote(tableName)}", null);
        }

        internal JObject Lookup(string tableName, string id)
        {
            lock (_sync)
                return ReadRows(tableName, $"SELECT * FROM {Quote(tableName)} WHERE id = ?", new object[] { id }).FirstOrDefault();
        }

        /// <summary>Applies a local insert/update/delete and queues it, folding it into a pending operation on the same item.</summary>
        internal void RecordOperation(MobileServiceTableOperationKind kind, string tableName, JObject item)
        {
            var id = (string)item[IdColumn];
            lock (_sync)
            {
                EnsureOpen();
                _connection.RunInTransaction(() =>
                {
                    var exists = RowExists(tableName, id);
                    var pending = Query("SELECT id, kind FROM __operations WHERE tableName = ? AND itemId = ? AND state = ? ORDER BY sequence DESC LIMIT 1",
                        new object[] { tableName, id, (int)MobileServiceTableOperationState.Pending }).FirstOrDefault();
                    var pendingId = (string)pending?[0];
                    var pendingKind = pending == null ? (MobileServiceTableOperationKind?)null : (MobileServiceTableOperationKind)(long)pending[1];
                    MobileServiceTableOperationKind? queued = kind;
                    switch (kind)
                    {
                        case MobileServiceTableOperationKind.Insert:
                            if (exists)
                                throw new InvalidOperationException($"An item with id '{id}' already exists in table '{tableName}'.");
                            WriteRow(tableName, item, false);
                            if (pendingKind == MobileServiceTableOperationKind.Delete)
                                queued = MobileServiceTableOperationKind.Update;
                            break;
                        case MobileServiceTableOperationKind.Update:
                            WriteRow(tableName, item, exists);
                            if (pendingKind == MobileServiceTableOperationKind.Insert)
                                queued = MobileServiceTableOperationKind.Insert;
                            break;
                        default:
                            Execute($"DELETE FROM {Quote(tableName)} WHERE id = ?", id);
                            if (pendingKind == MobileServiceTableOperationKind.Insert)
                                queued = null; // never reached the server
                            break;
                    }
                    var json = item.ToString(Formatting.None);
                    if (pendingId != null && queued == null)
                        Execute("DELETE FROM __operations WHERE id = ?", pendingId);
                    else if (pendingId != null)
                        Execute("UPDATE __operations SET kind = ?, item = ? WHERE id = ?", (int)queued.Value, json, pendingId);
                    else
                        Execute("INSERT INTO __operations (id, sequence, kind, state, tableName, itemId, item) " +
                                "VALUES (?, (SELECT IFNULL(MAX(sequence), 0) + 1 FROM __operations), ?, ?, ?, ?, ?)",
                            Guid.NewGuid().ToString(), (int)kind, (int)MobileServiceTableOperationState.Pending, tableName, id, json);
                });
            }
        }

        internal List<QueuedOperation> GetOperations()
        {
            lock (_sync)
                return Query("SELECT id, kind, state, tableName, itemId, item FROM __operations ORDER BY sequence", null)
                    .Select(r => new QueuedOperation((string)r[0], (MobileServiceTableOperationKind)(long)r[1],
                        (MobileServiceTableOperationState)(long)r[2], (string)r[3], (string)r[4], (JObject)ParseJson((string)r[5])))
                    .ToList();
        }

        internal long CountOperations(string tableName = null)
        {
            lock (_sync)
                return (long)Query("SELECT COUNT(*) FROM __operations WHERE ? IS NULL OR tableName = ?", new object[] { tableName, tableName })
                    .First()[0];
        }

        internal void SetOperationState(string operationId, MobileServiceTableOperationState state)
        {
            lock (_sync)
                Execute("UPDATE __operations SET state = ? WHERE id = ?", (int)state, operationId);
        }

        /// <summary>Drops a pushed operation and keeps the server's copy unless newer local changes are queued.</summary>
        internal void CompleteOperation(QueuedOperation operation, JObject result)
        {
            lock (_sync)
                _connection.RunInTransaction(() =>
                {
                    Execute("DELETE FROM __operations WHERE id = ?", operation.Id);
                    if (result == null || operation.Kind == MobileServiceTableOperationKind.Delete)
                        return;
                    var others = (long)Query("SELECT COUNT(*) FROM __operations WHERE tableName = ? AND itemId = ?",
                        new object[] { operation.TableName, operation.ItemId }).First()[0];
                    if (others == 0 && RowExists(operation.TableName, operation.ItemId))
                        WriteRow(operation.TableName, MobileServiceClient.NormalizeSystemProperties(result), true);
                });
        }

        /// <summary>Removes a queued operation and the local copy of its item.</summary>
        internal void Discard(QueuedOperation operation)
        {
            lock (_sync)
                _connection.RunInTransaction(() =>
                {
                    Execute("DELETE FROM __operations WHERE id = ?", operation.Id);
                    Execute($"DELETE FROM {Quote(operation.TableName)} WHERE id = ?", operation.ItemId);
                });
        }

        /// <summary>Stores a row pulled from the server, or deletes it locally when it is a tombstone.</summary>
        internal void ApplyServerRow(string tableName, JObject row)
        {
            var id = (string)row[IdColumn];
            lock (_sync)
            {
                if (row[DeletedColumn]?.Type == JTokenType.Boolean && (bool)row[DeletedColumn])
                    Execute($"DELETE FROM {Quote(tableName)} WHERE id = ?", id);
                else
                    WriteRow(tableName, row, RowExists(tableName, id));
            }
        }

        /// <summary>A server row as it reads back from the table (column types applied, unknown members dropped).</summary>
        internal JObject Normalize(string tableName, JObject row)
        {
            lock (_sync)
            {
                var columns = Columns(tableName);
                var result = new JObject();
                foreach (var property in row.Properties())
                    if (columns != null && columns.TryGetValue(property.Name, out var kind))
                        result[property.Name] = ToToken(ToStorage(property.Value, kind), kind);
                return result;
            }
        }

        internal string GetConfig(string key)
        {
            lock (_sync)
                return (string)Query("SELECT value FROM __config WHERE id = ?", new object[] { key }).FirstOrDefault()?[0];
        }

        internal void SetConfig(string key, string value)
        {
            lock (_sync)
                Execute("INSERT OR REPLACE INTO __config (id, value) VALUES (?, ?)", key, value);
        }

        #endregion

        #region SQLite

        void EnsureOpen()
        {
            if (_connection == null)
                throw new InvalidOperationException("The local store is not initialized. Call SyncContext.InitializeAsync first.");
        }

        static ColumnKind KindOf(JTokenType type)
        {
            switch (type)
            {
                case JTokenType.Integer: return ColumnKind.Integer;
                case JTokenType.Float: return ColumnKind.Float;
                case JTokenType.Boolean: return ColumnKind.Boolean;
                case JTokenType.Date: return ColumnKind.DateTime;
                case JTokenType.Object:
                case JTokenType.Array: return ColumnKind.Json;
                default: return ColumnKind.Text;
            }
        }

        static string SqlType(ColumnKind kind)
            => kind == ColumnKind.Float || kind == ColumnKind.DateTime ? "REAL"
                : kind == ColumnKind.Integer || kind == ColumnKind.Boolean ? "INTEGER" : "TEXT";

        static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";

        void CreateTable(string tableName, Dictionary<string, ColumnKind> columns)
        {
            if (!_tables.TryGetValue(tableName, out var known))
                _tables[tableName] = known = new Dictionary<string, ColumnKind>(StringComparer.OrdinalIgnoreCase);
            foreach (var column in columns)
                known[column.Key] = column.Value;
            if (_connection == null)
                return; // created when the store opens
            _connection.RunInTransaction(() =>
            {
                Execute($"CREATE TABLE IF NOT EXISTS {Quote(tableName)} (id TEXT PRIMARY KEY)");
                var existing = new HashSet<string>(Query($"PRAGMA table_info({Quote(tableName)})", null).Select(r => (string)r[1]),
                    StringComparer.OrdinalIgnoreCase);
                foreach (var column in known)
                {
                    if (!existing.Contains(column.Key))
                        Execute($"ALTER TABLE {Quote(tableName)} ADD COLUMN {Quote(column.Key)} {SqlType(column.Value)}");
                    Execute("INSERT OR REPLACE INTO __types (tableName, name, type) VALUES (?, ?, ?)", tableName, column.Key, column.Value.ToString());
                }
            });
        }

        Dictionary<string, ColumnKind> Columns(string tableName)
        {
            if (tableName == null)
                return null;
            if (_tables.TryGetValue(tableName, out var columns))
                return columns;
            // "FormData_2" aliases the second use of FormData in a query
            var match = Regex.Match(tableName, @"^(.+)_\d+$");
            return match.Success && _tables.TryGetValue(match.Groups[1].Value, out columns) ? columns : null;
        }

        bool RowExists(string tableName, string id)
            => Query($"SELECT 1 FROM {Quote(tableName)} WHERE id = ?", new object[] { id }).Any();

        void WriteRow(string tableName, JObject item, bool exists)
        {
            var columns = Columns(tableName);
            var values = item.Properties()
                .Where(p => columns.ContainsKey(p.Name) && !(exists && p.Name.Equals(IdColumn, StringComparison.OrdinalIgnoreCase)))
                .Select(p => new { Name = Quote(p.Name), Value = ToStorage(p.Value, columns[p.Name]) })
                .ToList();
            if (exists)
            {
                if (values.Count == 0)
                    return;
                Execute($"UPDATE {Quote(tableName)} SET {string.Join(", ", values.Select(v => v.Name + " = ?"))} WHERE id = ?",
                    values.Select(v => v.Value).Concat(new object[] { (string)item[IdColumn] }).ToArray());
            }
            else
            {
                Execute($"INSERT INTO {Quote(tableName)} ({string.Join(", ", values.Select(v => v.Name))}) " +
                        $"VALUES ({string.Join(", ", values.Select(v => "?"))})", values.Select(v => v.Value).ToArray());
            }
        }

        /// <summary>JSON value → SQLite value for a column: dates as Unix seconds, booleans as 0/1, objects and arrays as JSON text.</summary>
        static object ToStorage(JToken token, ColumnKind kind)
        {
            if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
                return null;
            var value = (token as JValue)?.Value;
            switch (kind)
            {
                case ColumnKind.Boolean:
                    return value is string s ? (bool.Parse(s) ? 1L : 0L) : (Convert.ToBoolean(value, CultureInfo.InvariantCulture) ? 1L : 0L);
                case ColumnKind.Integer:
                    return value is bool b ? (b ? 1L : 0L) : Convert.ToInt64(value, CultureInfo.InvariantCulture);
                case ColumnKind.Float:
                    return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                case ColumnKind.DateTime:
                    return ToUnixSeconds(value is string text ? DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal) : value);
                case ColumnKind.Json:
                    return token.ToString(Formatting.None);
                default:
                    if (token is JValue && value is byte[] bytes)
                        return Convert.ToBase64String(bytes);
                    if (token is JValue && (value is DateTime || value is DateTimeOffset))
                        return token.ToString(Formatting.None).Trim('"');
                    return token is JValue ? Convert.ToString(value, CultureInfo.InvariantCulture) : token.ToString(Formatting.None);
            }
        }

        static object ToUnixSeconds(object value)
        {
            if (!(value is DateTime) && !(value is DateTimeOffset))
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            var date = value is DateTime dt
                ? new DateTimeOffset(dt.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(dt, DateTimeKind.Utc) : dt)
                : (DateTimeOffset)value;
            return date.ToUnixTimeMilliseconds() / 1000.0;
        }

        /// <summary>SQLite value → JSON value, typed by the column kind when the column is known.</summary>
        static JToken ToToken(object value, ColumnKind? kind)
        {
            if (value == null)
                return JValue.CreateNull();
            switch (kind)
            {
                case ColumnKind.Boolean:
                    return new JValue(Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0);
                case ColumnKind.DateTime:
                    return new JValue(DateTimeOffset.FromUnixTimeMilliseconds(
                        (long)Math.Round(Convert.ToDouble(value, CultureInfo.InvariantCulture) * 1000)));
                case ColumnKind.Json:
                    try { return ParseJson((string)value); }
                    catch (JsonException) { return new JValue(value); }
                case ColumnKind.Float:
                    return new JValue(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                default:
                    return new JValue(value);
            }
        }

        internal static JToken ParseJson(string text)
        {
            using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
                return JToken.ReadFrom(reader);
        }

        /// <summary>
        /// Reads rows; a column aliased 'Alias.Property' goes into the nested object row[Alias], typed by the
        /// table Alias (or the table it numbers, e.g. FormData_2).
        /// </summary>
        List<JObject> ReadRows(string tableName, string sql, object parameters)
        {
            var rows = new List<JObject>();
            var columns = Columns(tableName);
            Run(sql, parameters, stmt =>
            {
                var row = new JObject();
                for (var i = 0; i < raw.sqlite3_column_count(stmt); i++)
                {
                    var name = raw.sqlite3_column_name(stmt, i).utf8_to_string();
                    var target = row;
                    var kinds = columns;
                    var dot = name.IndexOf('.');
                    if (dot > 0 && dot < name.Length - 1)
                    {
                        var alias = name.Substring(0, dot);
                        target = row[alias] as JObject ?? (JObject)(row[alias] = new JObject());
                        kinds = Columns(alias);
                        name = name.Substring(dot + 1);
                    }
                    ColumnKind? kind = kinds != null && kinds.TryGetValue(name, out var k) ? k : (ColumnKind?)null;
                    target[name] = ToToken(ColumnValue(stmt, i), kind);
                }
                rows.Add(row);
            });
            return rows;
        }

        List<JArray> Query(string sql, object[] args)
        {
            var rows = new List<JArray>();
            Run(sql, args, stmt =>
            {
                var row = new JArray();
                for (var i = 0; i < raw.sqlite3_column_count(stmt); i++)
                    row.Add(ToToken(ColumnValue(stmt, i), null));
                rows.Add(row);
            });
            return rows;
        }

        void Execute(string sql, params object[] args) => Run(sql, args, null);

        static object ColumnValue(sqlite3_stmt stmt, int index)
        {
            switch (raw.sqlite3_column_type(stmt, index))
            {
                case raw.SQLITE_INTEGER: return raw.sqlite3_column_int64(stmt, index);
                case raw.SQLITE_FLOAT: return raw.sqlite3_column_double(stmt, index);
                case raw.SQLITE_TEXT: return raw.sqlite3_column_text(stmt, index).utf8_to_string();
                case raw.SQLITE_BLOB: return raw.sqlite3_column_blob(stmt, index).ToArray();
                default: return null;
            }
        }

        /// <summary>Prepares, binds (object[] → ?1..?n, dictionary → named parameters) and steps one statement.</summary>
        void Run(string sql, object parameters, Action<sqlite3_stmt> onRow)
        {
            EnsureOpen();
            var db = _connection.Handle;
            if (raw.sqlite3_prepare_v2(db, sql, out var stmt) != raw.SQLITE_OK)
                throw SQLiteException.New((SQLite3.Result)raw.sqlite3_errcode(db), raw.sqlite3_errmsg(db).utf8_to_string());
            try
            {
                if (parameters is IDictionary<string, object> named)
                {
                    foreach (var parameter in named)
                    {
                        var index = raw.sqlite3_bind_parameter_index(stmt, parameter.Key);
                        foreach (var prefix in new[] { "@", ":", "$" })
                            if (index == 0)
                                index = raw.sqlite3_bind_parameter_index(stmt, prefix + parameter.Key);
                        if (index > 0)
                            Bind(stmt, index, parameter.Value);
                    }
                }
                else if (parameters is IList positional)
                {
                    for (var i = 0; i < positional.Count; i++)
                        Bind(stmt, i + 1, positional[i]);
                }
                int rc;
                while ((rc = raw.sqlite3_step(stmt)) == raw.SQLITE_ROW)
                    onRow?.Invoke(stmt);
                if (rc != raw.SQLITE_DONE)
                    throw SQLiteException.New((SQLite3.Result)rc, raw.sqlite3_errmsg(db).utf8_to_string());
            }
            finally
            {
                raw.sqlite3_finalize(stmt);
            }
        }

        static void Bind(sqlite3_stmt stmt, int index, object value)
        {
            if (value is JValue token)
                value = token.Value;
            switch (value)
            {
                case null:
                    raw.sqlite3_bind_null(stmt, index);
                    break;
                case string text:
                    raw.sqlite3_bind_text(stmt, index, text);
                    break;
                case bool flag:
                    raw.sqlite3_bind_int64(stmt, index, flag ? 1 : 0);
                    break;
                case byte[] bytes:
                    raw.sqlite3_bind_blob(stmt, index, bytes);
                    break;
                case double _:
                case float _:
                case decimal _:
                    raw.sqlite3_bind_double(stmt, index, Convert.ToDouble(value, CultureInfo.InvariantCulture));
                    break;
                case DateTime _:
                case DateTimeOffset _:
                    raw.sqlite3_bind_double(stmt, index, (double)ToUnixSeconds(value));
                    break;
                case IConvertible _: // enums and integers
                    raw.sqlite3_bind_int64(stmt, index, Convert.ToInt64(value, CultureInfo.InvariantCulture));
                    break;
                default:
                    raw.sqlite3_bind_text(stmt, index, Convert.ToString(value, CultureInfo.InvariantCulture));
                    break;
            }
        }

        #endregion
    }
}
