// Stand-in for SQL Server: runs the T-SQL that this project sends on SQLite (Microsoft.Data.Sqlite).
// It translates only the forms that src/ and db/schema.sql use; it is no general T-SQL engine.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Galrodex.RecyclingGuide.SqlServer;

/// <summary>
/// What one statement gave: its columns and rows when it returned any, else the rows it changed.
/// </summary>
public class StatementResult
{
    public List<string> Columns { get; } = new();
    public List<string?> DeclaredTypes { get; } = new();
    public List<object?[]> Rows { get; } = new();
    public int RecordsAffected { get; set; } = -1;
    public bool IsQuery => Columns.Count > 0;
}

public class SqlEngine
{
    public const string Collation = "Finnish_Swedish_CI_AS";
    public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fffffff";

    private readonly string _connectionString;
    private readonly List<SqlFunction> _functions = new();

    /// <summary>
    /// A function of the schema: its parameter names and the statements of its body.
    /// </summary>
    private record SqlFunction(string Name, string[] Parameters, List<string> Body);

    public SqlEngine(string databasePath, string schemaPath)
    {
        _connectionString = new SqliteConnectionStringBuilder { DataSource = databasePath, Pooling = false }.ToString();

        var batches = Regex.Split(File.ReadAllText(schemaPath), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        using var db = Open();
        Execute(db, "PRAGMA journal_mode=WAL", new());
        var fresh = Execute(db, "SELECT count(*) FROM sqlite_master", new())[0].Rows[0][0] is 0L;
        foreach (var batch in batches.Where(b => !string.IsNullOrWhiteSpace(StripComments(b))))
        {
            var function = Regex.Match(batch, @"CREATE\s+FUNCTION\s+(?:dbo\.)?(\w+)\s*\(([^)]*)\)\s*RETURNS\s+\w+(?:\s*\(\w+\))?\s+AS\s+BEGIN(.*)END",
                RegexOptions.Singleline | RegexOptions.IgnoreCase);
            if (function.Success)
            {
                var parameters = Regex.Matches(function.Groups[2].Value, @"@\w+").Select(m => m.Value).ToArray();
                _functions.Add(new SqlFunction(function.Groups[1].Value, parameters, SplitStatements(function.Groups[3].Value)));
            }
            else if (fresh)
            {
                Execute(db, batch, new());
            }
        }
    }

    /// <summary>
    /// A new session's connection, with the collation, GetDate(), LIKE and the schema's functions.
    /// </summary>
    public SqliteConnection Open()
    {
        var db = new SqliteConnection(_connectionString);
        db.Open();
        using (var pragma = db.CreateCommand())
        {
            pragma.CommandText = "PRAGMA foreign_keys = ON; PRAGMA busy_timeout = 30000;";
            pragma.ExecuteNonQuery();
        }

        var finnish = CultureInfo.GetCultureInfo("fi-FI").CompareInfo;
        db.CreateCollation(Collation, (x, y) => finnish.Compare(x, y, CompareOptions.IgnoreCase));
        db.CreateFunction("GetDate", () => DateTime.Now.ToString(DateFormat, CultureInfo.InvariantCulture), isDeterministic: false);
        // X LIKE Y calls like(Y, X): "%" and "_" are wildcards, the case of every letter is ignored
        // and accents are kept, as under the collation.
        db.CreateFunction("like", (string? pattern, string? value) => pattern == null || value == null ? (bool?)null
            : Regex.IsMatch(value, "^" + string.Concat(pattern.Select(c => c switch { '%' => ".*", '_' => ".", _ => Regex.Escape(c.ToString()) })) + "$",
                RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant));
        foreach (var function in _functions)
        {
            // The body runs on the calling session's connection, so it sees that session's
            // uncommitted rows.
            db.CreateFunction(function.Name, (object? argument) =>
            {
                var variables = new Dictionary<string, object?> { [function.Parameters[0]] = argument };
                return ExecuteStatements(db, function.Body, variables, null);
            }, isDeterministic: false);
        }
        return db;
    }

    /// <summary>
    /// Runs a batch: its statements one after another, with the parameters of the call as variables.
    /// </summary>
    public List<StatementResult> Execute(SqliteConnection db, string batch, Dictionary<string, object?> parameters)
    {
        var results = new List<StatementResult>();
        ExecuteStatements(db, SplitStatements(batch), parameters, results);
        return results;
    }

    /// <summary>
    /// Runs the statements and gives the value of a RETURN, if one is reached.
    /// </summary>
    private object? ExecuteStatements(SqliteConnection db, List<string> statements,
        Dictionary<string, object?> variables, List<StatementResult>? results)
    {
        foreach (var text in statements)
        {
            var declare = Regex.Match(text, @"^DECLARE\s+(@\w+)\s+\w+(\s*\(\w+\))?$", RegexOptions.IgnoreCase);
            if (declare.Success)
            {
                variables[declare.Groups[1].Value] = null;
                continue;
            }

            var returnStatement = Regex.Match(text, @"^RETURN\s+(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            var sql = Translate(returnStatement.Success ? "SELECT " + returnStatement.Groups[1].Value : text, out var assignTo);
            var result = Run(db, sql, variables);
            if (returnStatement.Success) return result.Rows.FirstOrDefault()?[0];
            if (assignTo != null)
            {
                // T-SQL assigns for every row, so the last row's value stays.
                if (result.Rows.Count > 0) variables[assignTo] = result.Rows[^1][0];
                result = new StatementResult { RecordsAffected = result.Rows.Count };
            }
            results?.Add(result);
        }
        return null;
    }

    /// <summary>
    /// The T-SQL forms of this project that SQLite lacks, written as SQLite has them.
    /// </summary>
    private static string Translate(string sql, out string? assignTo)
    {
        sql = Regex.Replace(sql, @"@@version", VersionLiteral, RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bdbo\.", "", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bSCOPE_IDENTITY\(\)", "last_insert_rowid()", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bint\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)\s+PRIMARY\s+KEY", "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\(\s*max\s*\)", "", RegexOptions.IgnoreCase);

        // UPDATE alias SET alias.Col = ... FROM [Table] alias WHERE ...
        var update = Regex.Match(sql, @"^UPDATE\s+(\w+)\s+SET\s+(.*?)\s+FROM\s+(\[?\w+\]?)\s+(\w+)\s+(WHERE\s.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (update.Success && update.Groups[1].Value == update.Groups[4].Value)
        {
            var alias = update.Groups[1].Value;
            var set = Regex.Replace(update.Groups[2].Value, $@"\b{alias}\.(\w+)(\s*=)", "$1$2");
            sql = $"UPDATE {update.Groups[3].Value} AS {alias} SET {set} {update.Groups[5].Value}";
        }

        // SELECT @v = expression ..., also after a WITH
        assignTo = null;
        var assignment = Regex.Match(sql, @"\bSELECT\s+(@\w+)\s*=(?!=)", RegexOptions.IgnoreCase);
        if (assignment.Success)
        {
            assignTo = assignment.Groups[1].Value;
            sql = sql.Remove(assignment.Index, assignment.Length).Insert(assignment.Index, "SELECT ");
        }
        return sql;
    }

    private static readonly string VersionLiteral = $"'SQL Server stand-in on SQLite {SQLitePCL.raw.sqlite3_libversion().utf8_to_string()}'";

    private static StatementResult Run(SqliteConnection db, string sql, Dictionary<string, object?> variables)
    {
        using var command = db.CreateCommand();
        command.CommandText = sql;
        foreach (var name in Regex.Matches(sql, @"(?<!@)@\w+").Select(m => m.Value).Distinct())
        {
            var key = variables.Keys.FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase))
                      ?? throw new SqlStandInException($"Must declare the scalar variable \"{name}\".");
            command.Parameters.AddWithValue(name, ToSqlite(variables[key]));
        }

        var result = new StatementResult();
        using var reader = command.ExecuteReader();
        for (var i = 0; i < reader.FieldCount; i++)
        {
            result.Columns.Add(reader.GetName(i));
            result.DeclaredTypes.Add(DeclaredType(reader, i));
        }
        while (reader.Read())
        {
            var row = new object?[reader.FieldCount];
            for (var i = 0; i < row.Length; i++)
            {
                row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            }
            result.Rows.Add(row);
        }
        result.RecordsAffected = reader.RecordsAffected;
        return result;
    }

    /// <summary>
    /// The declared type of a column that comes straight from a table, else null.
    /// </summary>
    private static string? DeclaredType(SqliteDataReader reader, int ordinal)
    {
        try
        {
            var name = reader.GetDataTypeName(ordinal);
            return name is "INTEGER" or "REAL" or "TEXT" or "BLOB" ? null : name;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Dates are stored as fixed-width text, so that text comparison orders them.
    /// </summary>
    private static object ToSqlite(object? value) => value switch
    {
        null => DBNull.Value,
        DateTime date => date.ToString(DateFormat, CultureInfo.InvariantCulture),
        Guid guid => guid.ToString(),
        bool flag => flag ? 1L : 0L,
        _ => value
    };

    /// <summary>
    /// Statements split at each ';' that stands outside quotes and parentheses.
    /// </summary>
    private static List<string> SplitStatements(string batch)
    {
        batch = StripComments(batch);
        var statements = new List<string>();
        var current = new StringBuilder();
        var depth = 0;
        var quoted = false;
        foreach (var c in batch)
        {
            if (c == '\'') quoted = !quoted;
            else if (!quoted && c == '(') depth++;
            else if (!quoted && c == ')') depth--;
            if (c == ';' && !quoted && depth == 0)
            {
                statements.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }
        statements.Add(current.ToString());
        return statements.Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
    }

    private static string StripComments(string sql) => Regex.Replace(sql, @"--[^\n]*", "");
}

/// <summary>
/// An error of the stand-in itself, reported to the client like one of SQLite's.
/// </summary>
public class SqlStandInException : Exception
{
    public SqlStandInException(string message) : base(message) { }
}
