// Stand-in for the SqlSugar ORM (not served here): queries, run in memory over the loaded rows.
using System.Linq.Expressions;

namespace SqlSugar;

public interface ISugarQueryable<T>
{
    ISugarQueryable<T> Where(Expression<Func<T, bool>> expression);
    ISugarQueryable<T> WhereIF(bool isWhere, Expression<Func<T, bool>> expression);
    ISugarQueryable<T> OrderBy(Expression<Func<T, object>> expression, OrderByType type = OrderByType.Asc);
    ISugarQueryable<T> OrderByDescending(Expression<Func<T, object>> expression);
    ISugarQueryable<TResult> Select<TResult>(Expression<Func<T, TResult>> expression);
    List<T> ToList();
    T? First(Expression<Func<T, bool>> expression);
    Task<List<T>> ToListAsync(CancellationToken token = default);
    Task<T?> FirstAsync(CancellationToken token = default);
    Task<T?> FirstAsync(Expression<Func<T, bool>> expression);
    Task<int> CountAsync(CancellationToken token = default);
    Task<List<T>> ToPageListAsync(int pageIndex, int pageSize);
    Task<T?> InSingleAsync(object pkValue);
}

/// <summary>
/// Each operator returns a new query over the rows of the one before, so a query can be counted
/// and then paged. The rows are read when a result is asked for.
/// </summary>
internal sealed class SugarQueryable<T>(Func<IEnumerable<T>> rows) : ISugarQueryable<T>
{
    /// <summary>
    /// Orders strings ordinally and other keys by their own comparison.
    /// </summary>
    private static readonly Comparer<object> KeyComparer = Comparer<object>.Create(
        (x, y) => x is string a && y is string b ? string.CompareOrdinal(a, b) : Comparer<object>.Default.Compare(x, y));

    public ISugarQueryable<T> Where(Expression<Func<T, bool>> expression)
    {
        var predicate = ((Expression<Func<T, bool>>)new LikeRewriter().Visit(expression)).Compile();
        return new SugarQueryable<T>(() => rows().Where(row =>
        {
            // As in SQL, a condition on a NULL member does not match.
            try
            {
                return predicate(row);
            }
            catch (NullReferenceException)
            {
                return false;
            }
        }));
    }

    public ISugarQueryable<T> WhereIF(bool isWhere, Expression<Func<T, bool>> expression)
        => isWhere ? Where(expression) : this;

    public ISugarQueryable<T> OrderBy(Expression<Func<T, object>> expression, OrderByType type = OrderByType.Asc)
    {
        var key = expression.Compile();
        return new SugarQueryable<T>(() => type == OrderByType.Asc
            ? rows().OrderBy(key, KeyComparer)
            : rows().OrderByDescending(key, KeyComparer));
    }

    public ISugarQueryable<T> OrderByDescending(Expression<Func<T, object>> expression)
        => OrderBy(expression, OrderByType.Desc);

    public ISugarQueryable<TResult> Select<TResult>(Expression<Func<T, TResult>> expression)
    {
        var selector = expression.Compile();
        return new SugarQueryable<TResult>(() => rows().Select(selector));
    }

    public List<T> ToList() => rows().ToList();

    public T? First(Expression<Func<T, bool>> expression) => Where(expression).ToList().FirstOrDefault();

    public Task<List<T>> ToListAsync(CancellationToken token = default) => Task.FromResult(ToList());

    public Task<T?> FirstAsync(CancellationToken token = default) => Task.FromResult(rows().FirstOrDefault());

    public Task<T?> FirstAsync(Expression<Func<T, bool>> expression) => Task.FromResult(First(expression));

    public Task<int> CountAsync(CancellationToken token = default) => Task.FromResult(rows().Count());

    /// <summary>
    /// The page index counts from 1.
    /// </summary>
    public Task<List<T>> ToPageListAsync(int pageIndex, int pageSize)
        => Task.FromResult(rows().Skip((pageIndex - 1) * pageSize).Take(pageSize).ToList());

    public Task<T?> InSingleAsync(object pkValue)
    {
        var key = EntityInfo.Of(typeof(T)).Key.PropertyInfo;
        var value = Convert.ChangeType(pkValue, key.PropertyType);
        return Task.FromResult(rows().FirstOrDefault(row => Equals(key.GetValue(row), value)));
    }

    /// <summary>
    /// Makes string Contains and StartsWith ignore case, as SQLite's LIKE does for ASCII letters.
    /// </summary>
    private sealed class LikeRewriter : ExpressionVisitor
    {
        protected override Expression VisitMethodCall(MethodCallExpression node)
        {
            node = (MethodCallExpression)base.VisitMethodCall(node);
            return node.Object?.Type == typeof(string)
                && node.Method.Name is nameof(string.Contains) or nameof(string.StartsWith)
                && node.Arguments.Count == 1 && node.Arguments[0].Type == typeof(string)
                ? Expression.Call(node.Object, node.Method.Name, null, node.Arguments[0], Expression.Constant(StringComparison.OrdinalIgnoreCase))
                : node;
        }
    }
}
