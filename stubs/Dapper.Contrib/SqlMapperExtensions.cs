// Stand-in for the Dapper.Contrib package, which the package registry here does not serve.
// It holds only the members the repositories call: it writes plain T-SQL over the columns of
// typeof(T), keyed by the property "Id" (an identity column), and runs it through Dapper.
using System.Data;
using System.Reflection;

namespace Dapper.Contrib.Extensions;

/// <summary>
/// Names the table that an entity type is stored in.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class TableAttribute : Attribute
{
    public TableAttribute(string tableName)
    {
        Name = tableName;
    }

    public string Name { get; }
}

public static class SqlMapperExtensions
{
    private const string KeyName = "Id";

    /// <summary>
    /// The row with this key, or null when there is none.
    /// </summary>
    public static async Task<T?> GetAsync<T>(this IDbConnection connection, int id, IDbTransaction? transaction = null)
        where T : class
    {
        return await connection.QueryFirstOrDefaultAsync<T>(
            $"SELECT * FROM [{TableName<T>()}] WHERE [{KeyName}] = @{KeyName}",
            new Dictionary<string, object> { [KeyName] = id }, transaction);
    }

    /// <summary>
    /// Inserts every column but the key, sets the generated key on the entity and returns it.
    /// </summary>
    public static async Task<int> InsertAsync<T>(this IDbConnection connection, T entity, IDbTransaction? transaction = null)
        where T : class
    {
        var columns = Columns<T>().Where(p => p.Name != KeyName).ToList();
        var sql = $"INSERT INTO [{TableName<T>()}] ({string.Join(", ", columns.Select(p => $"[{p.Name}]"))}) " +
                  $"VALUES ({string.Join(", ", columns.Select(p => "@" + p.Name))}); " +
                  "SELECT CAST(SCOPE_IDENTITY() AS int);";
        var id = await connection.ExecuteScalarAsync<int>(sql, Parameters(entity, columns), transaction);
        typeof(T).GetProperty(KeyName)!.SetValue(entity, id);
        return id;
    }

    /// <summary>
    /// Writes every column of the row with the entity's key; true when a row was changed.
    /// </summary>
    public static async Task<bool> UpdateAsync<T>(this IDbConnection connection, T entity, IDbTransaction? transaction = null)
        where T : class
    {
        var columns = Columns<T>().ToList();
        var sql = $"UPDATE [{TableName<T>()}] SET " +
                  string.Join(", ", columns.Where(p => p.Name != KeyName).Select(p => $"[{p.Name}] = @{p.Name}")) +
                  $" WHERE [{KeyName}] = @{KeyName}";
        return await connection.ExecuteAsync(sql, Parameters(entity, columns), transaction) > 0;
    }

    /// <summary>
    /// Deletes the row with the entity's key; true when a row was deleted.
    /// </summary>
    public static async Task<bool> DeleteAsync<T>(this IDbConnection connection, T entity, IDbTransaction? transaction = null)
        where T : class
    {
        if (entity is null) throw new ArgumentException("Cannot delete a null entity", nameof(entity));

        var key = typeof(T).GetProperty(KeyName)!.GetValue(entity);
        return await connection.ExecuteAsync($"DELETE FROM [{TableName<T>()}] WHERE [{KeyName}] = @{KeyName}",
            new Dictionary<string, object?> { [KeyName] = key }, transaction) > 0;
    }

    private static string TableName<T>()
    {
        return typeof(T).GetCustomAttribute<TableAttribute>()?.Name ?? typeof(T).Name;
    }

    /// <summary>
    /// The writable properties of typeof(T) that hold one value; lists and other objects are no columns.
    /// </summary>
    private static IEnumerable<PropertyInfo> Columns<T>()
    {
        return typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite && IsColumnType(Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType));
    }

    private static bool IsColumnType(Type type)
    {
        return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) ||
               type == typeof(DateTime) || type == typeof(Guid);
    }

    /// <summary>
    /// Values are read through the properties of typeof(T), so a derived object passes only its entity's columns.
    /// </summary>
    private static DynamicParameters Parameters<T>(T entity, IEnumerable<PropertyInfo> columns)
    {
        var parameters = new DynamicParameters();
        foreach (var column in columns)
        {
            parameters.Add(column.Name, column.GetValue(entity));
        }
        return parameters;
    }
}
