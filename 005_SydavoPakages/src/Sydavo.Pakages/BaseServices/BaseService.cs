/*
 * Generic Entity Framework data access shared by the concrete services. Each method works on the
 * DbContext set for TEntity. The write methods save immediately, and SoftDeleteAsync goes through
 * UpdateAsync. TService only types the logger category.
 */
using System.Linq.Expressions;
using Sydavo.Pakages.Contracts;
using Sydavo.Pakages.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Sydavo.Pakages.BaseServices;

public abstract class BaseService<TEntity, TKey, TService> : IBaseService<TEntity, TKey>
    where TEntity : BaseEntity<TKey>
{
    protected readonly DbContext _dbContext;
    protected readonly ILogger<TService> _logger;

    protected BaseService(DbContext dbContext, ILogger<TService> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    /// <summary>
    /// Returns the first match, or null when nothing matches. Soft-deleted rows are included unless
    /// the predicate excludes them.
    /// </summary>
    public virtual async Task<TEntity> GetAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken)
        => await _dbContext.Set<TEntity>().FirstOrDefaultAsync(predicate, cancellationToken);

    public virtual async Task<TEntity> GetAsync<TProperty>(Expression<Func<TEntity, bool>> predicate,
        Expression<Func<TEntity, TProperty>> include, CancellationToken cancellationToken)
        => await _dbContext.Set<TEntity>().Include(include).FirstOrDefaultAsync(predicate, cancellationToken);

    /// <summary>
    /// This and the other predicate-based queries do not filter IsDeleted; callers must add that
    /// condition themselves.
    /// </summary>
    public virtual async Task<IEnumerable<TEntity>> GetListAsync<TProperty>(Expression<Func<TEntity, bool>> predicate,
        Expression<Func<TEntity, TProperty>> include, CancellationToken cancellationToken)
        => await _dbContext.Set<TEntity>().Include(include).Where(predicate).ToListAsync(cancellationToken);

    /// <summary>
    /// Filters before sorting and then pages the result. For example, pageSize 50 and pageNumber 3
    /// skip 100 rows and take the next 50; pageNumber is 1-based.
    /// </summary>
    public virtual async Task<IEnumerable<TEntity>> GetSortedListDESCAsync(Expression<Func<TEntity, object>> orderByDesc,
        Expression<Func<TEntity, bool>> predicate, int pageSize = 50, int pageNumber = 1,
        CancellationToken cancellationToken = default)
        => await _dbContext.Set<TEntity>()
                           .Where(predicate)
                           .OrderByDescending(orderByDesc)
                           .Skip((pageNumber - 1) * pageSize)
                           .Take(pageSize)
                           .ToListAsync(cancellationToken);

    /// <summary>
    /// The only query here that drops soft-deleted rows by itself; it returns all of them without
    /// paging.
    /// </summary>
    public virtual async Task<IEnumerable<TEntity>> GetSortedListASCAsync(Expression<Func<TEntity, object>> orderBy,
        CancellationToken cancellationToken)
        => await _dbContext.Set<TEntity>().Where(c => !c.IsDeleted).OrderBy(orderBy).ToListAsync(cancellationToken);

    /// <summary>
    /// Saves at once; SaveChangesAsync also saves any other pending changes in the same context.
    /// </summary>
    public virtual async Task AddAsync(TEntity entity, CancellationToken cancellationToken)
    {
        await _dbContext.Set<TEntity>().AddAsync(entity, cancellationToken);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    public virtual async Task UpdateAsync(TEntity entity, CancellationToken cancellationToken)
    {
        // A tracked entity's changes are already detected, whereas Update on a detached one marks
        // it and its reachable graph as modified.
        if (_dbContext.Entry(entity).State == EntityState.Detached)
            _dbContext.Set<TEntity>().Update(entity);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Sets IsDeleted and stamps ModifiedDateTime; the row stays in the database.
    /// </summary>
    public virtual async Task SoftDeleteAsync(TEntity entity, CancellationToken cancellationToken)
    {
        entity.Delete();
        await UpdateAsync(entity, cancellationToken);
    }
}
