/*
 * Compares the live database with the model at startup and issues only additive DDL. UpgradeAsync
 * reads the live table list and splits the generated create script into statements. It then runs
 * the CREATE TABLE statements for absent tables, followed by their indexes. Next it adds absent
 * columns to tables that were already there, by walking the model's entity types. Last, it creates
 * any index whose name the catalog lacks. The set of newly created tables ties the steps together,
 * and the catalog queries, quoting and default literals choose SQLite syntax or SQL Server syntax.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Logging;

namespace BririVex.Infrastructure.Data;

/// <summary>
/// Brings an already-installed database up to the current model without losing data.
/// <para>
/// The usual route for a model change is a migration — but migrations keep a snapshot of the model
/// as of creation, so a database that already exists sometimes has no migration that reaches it. On
/// SQLite that is silent: the migration's columns simply don't exist until the install is rebuilt.
/// This runs once at startup and does only what creating a table once did the first time:
/// </para>
/// <list type="bullet">
///   <item>creates any missing table, skipping tables that already exist;</item>
///   <item>creates any missing column, with a default so existing rows are valid — via
///   <c>ALTER TABLE … ADD COLUMN</c> (no rebuild, so rows, keys and indexes survive);</item>
///   <item>creates any missing index.</item>
/// </list>
/// Renames, removals and key/type changes are deliberately not handled; those still ship as
/// migrations. It never drops anything and never touches data.
/// </summary>
public static partial class SchemaUpgrader
{
    public static async Task UpgradeAsync(BririVexDbContext db, ILogger logger, CancellationToken ct = default)
    {
        // Any provider that is not SQLite gets SQL Server syntax everywhere below.
        var sqlite = db.Database.IsSqlite();
        var conn = db.Database.GetDbConnection();

        if (conn.State != System.Data.ConnectionState.Open)
            await db.Database.OpenConnectionAsync(ct);
        try
        {
            // --- what exists now ---
            var existingTables = await ExistingTablesAsync(conn, sqlite, ct);

            // --- what the model wants: the statements of the generated create script ---
            var create = db.Database.GenerateCreateScript();
            // Splits at a ";" that ends a line, optionally followed by a "GO" line, or at a bare
            // "GO" line; "CREATE TABLE a (…);\nCREATE INDEX i ON a (x);" becomes two statements.
            var statements = Regex.Split(create, @";\s*(?:\r?\nGO\b)?\s*\r?\n|\r?\nGO\s*\r?\n", RegexOptions.IgnoreCase)
                                  .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

            // --- 1. missing tables ---
            var created = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in statements)
            {
                // The pattern is anchored at the statement start, so column and constraint text
                // inside a statement never matches.
                var m = CreateTableRx().Match(s);
                if (!m.Success) continue;                       // not CREATE TABLE (or a column/constraint line)
                var name = m.Groups["t"].Value;
                if (existingTables.Contains(name)) continue;    // already there — leave it alone

                // Runs the generated statement unchanged, so the new table gets its full
                // definition, keys included.
                await ExecAsync(conn, s, ct);
                // Tables in this set already have every column, so steps 3 and 4 skip them.
                created.Add(name);
                logger.LogWarning("Schema upgrade: created table {Table}", name);
            }

            // --- 2. indexes on the tables just created ---
            foreach (var s in statements)
            {
                var m = CreateIndexRx().Match(s);
                if (!m.Success) continue;
                if (!created.Contains(m.Groups["t"].Value)) continue;   // tables that already existed are handled in step 4
                // Unlike step 4, a failure here is not caught and ends the upgrade.
                await ExecAsync(conn, s, ct);
            }

            // --- 3. missing columns on EXISTING tables ---
            if (created.Count > 0)
                existingTables = await ExistingTablesAsync(conn, sqlite, ct); // recount after the creates above

            // Iterate the MODEL's entity types rather than `statements`: the generated script splits
            // on ";" at line ends and would break on any string default containing ";" — it just
            // doesn't today, which is luck. The model's types are the same source the script is
            // generated from.
            foreach (var group in db.Model.GetEntityTypes()
                                     .Where(e => e.GetTableName() is not null && e.GetViewName() is null)
                                     .GroupBy(e => e.GetTableName()!, StringComparer.OrdinalIgnoreCase))
            {
                var table = group.Key;
                // Step 1 already gave new tables every column; a table still absent from the
                // catalog is left alone rather than altered.
                if (created.Contains(table) || !existingTables.Contains(table)) continue;

                var schema = group.First().GetSchema();
                // One catalog query per table, compared case-insensitively against model column
                // names.
                var existingCols = await ExistingColumnsAsync(conn, sqlite, table, ct);
                // Column names are resolved against this table, because a property's column name
                // can differ per table.
                var storeObject = StoreObjectIdentifier.Table(table, schema);

                var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Every entity type mapped to the table contributes properties, so a table shared
                // by several types gets all their columns.
                foreach (var p in group.SelectMany(e => e.GetProperties()))
                {
                    var column = p.GetColumnName(storeObject);
                    // done.Add returns false when a second property maps to a column already added
                    // in this pass, so each column is added once.
                    if (column is null || existingCols.Contains(column) || !done.Add(column)) continue;

                    // The store type string comes from the model and is used as is, for example
                    // "TEXT" or "nvarchar(200)".
                    var type = p.GetColumnType();
                    // Nullable, unless the model pins the column NOT NULL. "NOT NULL DEFAULT x" is the
                    // cheapest statement ALTER accepts — no rebuild, so the rows and keys on the table
                    // survive untouched. Columns of owned types are always added nullable.
                    // A nullable column keeps the model's default when it declares one; on SQL Server
                    // WITH VALUES gives it to the existing rows too, as SQLite does by itself.
                    var nullability = p.IsColumnNullable(storeObject) || (p.DeclaringType as IEntityType)?.IsOwned() == true
                        ? (p.GetDefaultValue() ?? p.GetDefaultValueSql()) is null ? "NULL"
                            : $"NULL DEFAULT {DefaultLiteral(p, sqlite)}" + (sqlite ? "" : " WITH VALUES")
                        : $"NOT NULL DEFAULT {DefaultLiteral(p, sqlite)}";

                    // For a nullable Note column this gives ALTER TABLE "account" ADD "Note" TEXT
                    // NULL on SQLite, and ALTER TABLE [dbo].[account] ADD [Note] nvarchar(max)
                    // NULL on SQL Server with schema dbo.
                    var sql = $"ALTER TABLE {Q(table, schema, sqlite)} ADD {Q(column, sqlite)} {type} {nullability}";
                    await ExecAsync(conn, sql, ct);
                    logger.LogWarning("Schema upgrade: added column {Table}.{Column}", table, column);
                }
            }

            // --- 4. missing indexes on tables that already existed ---
            // Looked up by name in the live catalog; a failure is logged and the startup goes on.
            var existingIndexes = await ReadSetAsync(conn, sqlite
                    ? "SELECT name FROM sqlite_master WHERE type = 'index' AND name IS NOT NULL"
                    : "SELECT name FROM sys.indexes WHERE name IS NOT NULL", null, ct);

            foreach (var s in statements)
            {
                var m = CreateIndexRx().Match(s);
                if (!m.Success || created.Contains(m.Groups["t"].Value)) continue;   // created with its table in step 2
                // The captured name keeps its quoting, so brackets and double quotes are trimmed
                // before the catalog lookup.
                var index = m.Groups["n"].Value.Trim('[', ']', '"');
                // The match is by index name only, against names from every table in the database.
                if (existingIndexes.Contains(index)) continue;
                // Only DbException is caught; cancellation and other exceptions still propagate.
                try
                {
                    await ExecAsync(conn, s, ct);
                    logger.LogWarning("Schema upgrade: created index {Index}", index);
                }
                catch (DbException ex)
                {
                    logger.LogError("Schema upgrade: could not create index {Index}: {Error}", index, ex.Message);
                }
            }
        }
        finally
        {
            // Sits in finally so the connection is released even when a step throws.
            await db.Database.CloseConnectionAsync();
        }
    }

    /// <summary>A plain literal for <c>DEFAULT …</c>, from the model's declared value.</summary>
    private static string DefaultLiteral(Microsoft.EntityFrameworkCore.Metadata.IProperty p, bool sqlite)
    {
        var sql = p.GetDefaultValueSql();
        // Raw SQL defaults are wrapped in parentheses, so CURRENT_TIMESTAMP becomes
        // (CURRENT_TIMESTAMP). SQLite adds a column to a table with rows only with a constant
        // default, so there any SQL default but a plain number or string takes the literal below.
        if (!string.IsNullOrWhiteSpace(sql) && (!sqlite || Regex.IsMatch(sql, @"^[\s(]*(-?[0-9.]+|'([^']|'')*')[\s)]*$")))
            return $"({sql})";

        var v = p.GetDefaultValue();
        // The type decides the literal form: the declared default's runtime type wins, otherwise
        // the CLR type with Nullable stripped.
        var type = Nullable.GetUnderlyingType(p.ClrType) ?? p.ClrType;
        if (v is not null) type = v.GetType();

        // Bools, enums and numbers become bare numbers: true gives 1, an enum gives its Int64
        // value, 2.5m gives "2.5" in invariant culture, and a missing default gives 0.
        return type.IsEnum || type == typeof(bool) || type == typeof(byte) || type == typeof(short)
            || type == typeof(int) || type == typeof(long) || type == typeof(decimal) || type == typeof(double) || type == typeof(float)
                ? (v is null ? "0" : v switch { bool b => b ? "1" : "0", _ when type.IsEnum => Convert.ToInt64(v).ToString(CultureInfo.InvariantCulture), _ => Convert.ToString(v, CultureInfo.InvariantCulture)! })
            : type == typeof(Guid) ? "'00000000-0000-0000-0000-000000000000'"
            : type == typeof(DateTime) || type == typeof(DateTimeOffset)
                ? (sqlite ? "'0001-01-01 00:00:00'" : "'0001-01-01T00:00:00'")
            : type == typeof(DateOnly) ? "'0001-01-01'"
            : type == typeof(TimeOnly) || type == typeof(TimeSpan) ? "'00:00:00'"
            : type == typeof(byte[]) ? (sqlite ? "X''" : "0x")
            : v is string s ? "'" + s.Replace("'", "''") + "'"
            : "''";
    }

    /// <summary>All tables that exist in the live DB, case-insensitive by name.</summary>
    private static async Task<HashSet<string>> ExistingTablesAsync(DbConnection c, bool sqlite, CancellationToken ct)
        => await ReadSetAsync(c, sqlite
                ? "SELECT name FROM sqlite_master WHERE type = 'table'"
                : "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE = 'BASE TABLE'", null, ct);

    private static async Task<HashSet<string>> ExistingColumnsAsync(DbConnection c, bool sqlite, string table, CancellationToken ct)
        => await ReadSetAsync(c, sqlite
                ? $"SELECT name FROM pragma_table_info({Lit(table)})"
                : $"SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @t", table, ct);

    private static async Task<HashSet<string>> ReadSetAsync(DbConnection c, string sql, string? param, CancellationToken ct)
    {
        await using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        if (param is not null)
        {
            var p = cmd.CreateParameter();
            p.ParameterName = "@t";
            p.Value = param;
            cmd.Parameters.Add(p);
        }
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) set.Add(r.GetString(0));
        return set;
    }

    /// <summary>
    /// No transaction is set on the command, so statements are not grouped with one another.
    /// </summary>
    private static async Task ExecAsync(DbConnection c, string sql, CancellationToken ct)
    {
        await using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>Quoted identifiers — it matters: columns like <c>Order</c> are SQL keywords.</summary>
    private static string Q(string name, bool sqlite) => sqlite
        ? "\"" + name.Replace("\"", "\"\"") + "\""
        : "[" + name.Replace("]", "]]") + "]";

    /// <summary>
    /// SQLite ignores the schema; on SQL Server, Q("account", "dbo", false) gives [dbo].[account].
    /// </summary>
    private static string Q(string table, string? schema, bool sqlite)
        => schema is null || sqlite ? Q(table, sqlite) : Q(schema, false) + "." + Q(table, false);

    /// <summary>
    /// Embedded quotes are doubled, so O'Brien becomes 'O''Brien'.
    /// </summary>
    private static string Lit(string s) => "'" + s.Replace("'", "''") + "'";

    // The generated script writes tables as `CREATE TABLE "account" (…)` or
    // `CREATE TABLE [dbo].[account] (…)` and indexes as
    // `CREATE UNIQUE INDEX "ux_x" ON "account" ("Id")`. Only table and index names are read from it;
    // the columns and column types come from the model.
    [GeneratedRegex(@"^CREATE TABLE\s+(?:[\[""]?\w+[\]""]?\.)?[\[""](?<t>[^\]""]+)[\]""]", RegexOptions.IgnoreCase)]
    private static partial Regex CreateTableRx();

    /// <summary>
    /// Group n keeps the index name token as written, quotes included; group t is the table name
    /// without its optional schema prefix.
    /// </summary>
    [GeneratedRegex(@"^CREATE (?:UNIQUE )?INDEX\s+(?<n>\S+)\s+ON\s+(?:[\[""]?\w+[\]""]?\.)?[\[""](?<t>[^\]""]+)[\]""]", RegexOptions.IgnoreCase)]
    private static partial Regex CreateIndexRx();
}
