/*
 * Generic contract for querying, adding, updating and soft-deleting entities of one type with a
 * key of type TKey. Predicates and includes are expression trees, so a store can translate them
 * into queries.
 */
using System.Linq.Expressions;

namespace Sydavo.Pakages.Contracts;

public interface IBaseService<TEntity, TKey>
{
    Task<TEntity> GetAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken);

    Task<TEntity> GetAsync<TProperty>(Expression<Func<TEntity, bool>> predicate,
        Expression<Func<TEntity, TProperty>> include, CancellationToken cancellationToken);

    Task<IEnumerable<TEntity>> GetListAsync<TProperty>(Expression<Func<TEntity, bool>> predicate,
        Expression<Func<TEntity, TProperty>> include, CancellationToken cancellationToken);

    /// <summary>
    /// pageNumber counts from 1, and by default the first 50 rows are returned.
    /// </summary>
    Task<IEnumerable<TEntity>> GetSortedListDESCAsync(Expression<Func<TEntity, object>> orderByDesc,
        Expression<Func<TEntity, bool>> predicate, int pageSize = 50, int pageNumber = 1,
        CancellationToken cancellationToken = default);

    Task<IEnumerable<TEntity>> GetSortedListASCAsync(Expression<Func<TEntity, object>> orderBy,
        CancellationToken cancellationToken);

    Task AddAsync(TEntity entity, CancellationToken cancellationToken);

    Task UpdateAsync(TEntity entity, CancellationToken cancellationToken);

    Task SoftDeleteAsync(TEntity entity, CancellationToken cancellationToken);
}
