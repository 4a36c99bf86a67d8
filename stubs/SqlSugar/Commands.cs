// Stand-in for the SqlSugar ORM (not served here): inserts, updates and deletes as SQL with
// parameters.
using System.Collections;
using System.Linq.Expressions;

namespace SqlSugar;

public sealed class Insertable<T> where T : class, new()
{
    private readonly SqlSugarClient _client;
    private readonly List<T> _entities;

    internal Insertable(SqlSugarClient client, List<T> entities)
    {
        _client = client;
        _entities = entities;
    }

    /// <summary>
    /// Calls the DataExecuting hook for each column of each entity first, so a value it sets is
    /// the one written. An identity key is left to the database.
    /// </summary>
    public int ExecuteCommand()
    {
        var entity = EntityInfo.Of(typeof(T));
        var columns = entity.Columns.Where(c => !c.IsIdentity).ToList();
        var sql = $"INSERT INTO [{entity.TableName}] ({string.Join(", ", columns.Select(c => $"[{c.Name}]"))}) " +
                  $"VALUES ({string.Join(", ", columns.Select((_, i) => "@p" + i))})";
        return _client.Execute(sql, _entities.Select(row =>
        {
            foreach (var column in entity.Columns)
            {
                _client.Aop.DataExecuting?.Invoke(column.PropertyInfo.GetValue(row), new DataFilterModel(column, row));
            }

            return columns.Select(c => c.PropertyInfo.GetValue(row)).ToArray();
        }));
    }

    public Task<int> ExecuteCommandAsync() => Task.FromResult(ExecuteCommand());
}

/// <summary>
/// Either updates the given entities by key (all columns, or those of UpdateColumns), or sets the
/// columns of SetColumns on the rows that Where selects.
/// </summary>
public sealed class Updateable<T> where T : class, new()
{
    private readonly SqlSugarClient _client;
    private readonly List<T>? _entities;
    private readonly List<(string Column, object? Value)> _sets = [];
    private string[]? _columns;
    private string? _where;
    private object?[] _whereValues = [];

    internal Updateable(SqlSugarClient client, List<T>? entities)
    {
        _client = client;
        _entities = entities;
    }

    /// <summary>
    /// Takes the assignments of <c>x => new T { P = value }</c>; each value is worked out once.
    /// </summary>
    public Updateable<T> SetColumns(Expression<Func<T, T>> columns)
    {
        foreach (var binding in ((MemberInitExpression)columns.Body).Bindings.Cast<MemberAssignment>())
        {
            _sets.Add((binding.Member.Name, Sql.Evaluate(binding.Expression)));
        }

        return this;
    }

    /// <summary>
    /// Takes the members of <c>x => new { x.A, x.B }</c>.
    /// </summary>
    public Updateable<T> UpdateColumns(Expression<Func<T, object>> columns)
    {
        _columns = ((NewExpression)columns.Body).Members!.Select(m => m.Name).ToArray();
        return this;
    }

    /// <summary>
    /// A SQL condition, used as it is.
    /// </summary>
    public Updateable<T> Where(string whereSql)
    {
        _where = whereSql;
        return this;
    }

    public Updateable<T> Where(Expression<Func<T, bool>> expression)
    {
        (_where, _whereValues) = Sql.Condition(expression);
        return this;
    }

    public int ExecuteCommand()
    {
        var entity = EntityInfo.Of(typeof(T));
        if (_entities is null)
        {
            var set = string.Join(", ", _sets.Select((s, i) => $"[{s.Column}] = @p{i}"));
            return _client.Execute($"UPDATE [{entity.TableName}] SET {set} WHERE {_where}", [_sets.Select(s => s.Value).ToArray()], _whereValues);
        }

        var columns = entity.Columns
            .Where(c => !c.IsPrimarykey && (_columns is null || _columns.Contains(c.Name)))
            .Append(entity.Key)
            .ToList();
        var assignments = string.Join(", ", columns.SkipLast(1).Select((c, i) => $"[{c.Name}] = @p{i}"));
        var sql = $"UPDATE [{entity.TableName}] SET {assignments} WHERE [{entity.Key.Name}] = @p{columns.Count - 1}";
        return _client.Execute(sql, _entities.Select(row => columns.Select(c => c.PropertyInfo.GetValue(row)).ToArray()));
    }

    public Task<int> ExecuteCommandAsync() => Task.FromResult(ExecuteCommand());
}

public sealed class Deleteable<T> where T : class, new()
{
    private readonly SqlSugarClient _client;
    private string? _where;
    private object?[] _whereValues = [];

    internal Deleteable(SqlSugarClient client) => _client = client;

    public Deleteable<T> Where(Expression<Func<T, bool>> expression)
    {
        (_where, _whereValues) = Sql.Condition(expression);
        return this;
    }

    public Deleteable<T> In(object primaryKeyValue) => In([primaryKeyValue]);

    public Deleteable<T> In(List<object> primaryKeyValues)
    {
        (_where, _whereValues) = Sql.In(EntityInfo.Of(typeof(T)).Key.Name, primaryKeyValues);
        return this;
    }

    public int ExecuteCommand()
        => _client.Execute($"DELETE FROM [{EntityInfo.Of(typeof(T)).TableName}] WHERE {_where}", where: _whereValues);

    public Task<int> ExecuteCommandAsync() => Task.FromResult(ExecuteCommand());
}

/// <summary>
/// Turns the conditions that updates and deletes use into SQL: <c>x => x.P == value</c> and
/// <c>x => values.Contains(x.P)</c>.
/// </summary>
internal static class Sql
{
    public static (string Where, object?[] Values) Condition(LambdaExpression expression) => expression.Body switch
    {
        BinaryExpression { NodeType: ExpressionType.Equal } equal => ($"[{Member(equal.Left)}] = @w0", [Evaluate(equal.Right)]),
        MethodCallExpression { Method.Name: "Contains" } contains => In(
            Member(contains.Arguments[^1]),
            ((IEnumerable)Evaluate(contains.Object ?? contains.Arguments[0])!).Cast<object?>()),
        _ => throw new NotSupportedException($"Condition not supported: {expression}")
    };

    public static (string Where, object?[] Values) In(string column, IEnumerable<object?> values)
    {
        var array = values.ToArray();
        return ($"[{column}] IN ({string.Join(", ", array.Select((_, i) => "@w" + i))})", array);
    }

    public static object? Evaluate(Expression expression) => Expression.Lambda(expression).Compile().DynamicInvoke();

    private static string Member(Expression expression)
        => ((MemberExpression)(expression is UnaryExpression unary ? unary.Operand : expression)).Member.Name;
}
