/*
 * Stand-in of the host platform's queryable tables, written for this repo (not the real platform):
 * LINQ to objects wrapped in EF6's async query interfaces, so System.Data.Entity's AnyAsync and
 * friends work on GetTable().
 */
using System.Collections;
using System.Collections.Generic;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace Jalnotec.Data
{
    /// <summary>A LINQ-to-objects query that EF6's async extensions accept.</summary>
    internal sealed class AsyncQuery<T> : IOrderedQueryable<T>, IDbAsyncEnumerable<T>
    {
        private readonly IQueryable<T> inner;

        public AsyncQuery(IEnumerable<T> source)
        {
            this.inner = source as IQueryable<T> ?? source.AsQueryable();
            this.Provider = new AsyncQueryProvider(this.inner.Provider);
        }

        public System.Type ElementType => typeof(T);

        public Expression Expression => this.inner.Expression;

        public IQueryProvider Provider { get; }

        public IEnumerator<T> GetEnumerator()
        {
            return this.inner.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        public IDbAsyncEnumerator<T> GetAsyncEnumerator()
        {
            return new AsyncEnumerator<T>(this.GetEnumerator());
        }

        IDbAsyncEnumerator IDbAsyncEnumerable.GetAsyncEnumerator()
        {
            return this.GetAsyncEnumerator();
        }
    }

    /// <summary>Runs queries with the LINQ-to-objects provider, synchronously for the async calls.</summary>
    internal sealed class AsyncQueryProvider : IDbAsyncQueryProvider
    {
        private readonly IQueryProvider inner;

        public AsyncQueryProvider(IQueryProvider inner)
        {
            this.inner = inner;
        }

        public IQueryable CreateQuery(Expression expression)
        {
            var query = this.inner.CreateQuery(expression);
            return (IQueryable)System.Activator.CreateInstance(typeof(AsyncQuery<>).MakeGenericType(query.ElementType), query);
        }

        public IQueryable<TElement> CreateQuery<TElement>(Expression expression)
        {
            return new AsyncQuery<TElement>(this.inner.CreateQuery<TElement>(expression));
        }

        public object Execute(Expression expression)
        {
            return this.inner.Execute(expression);
        }

        public TResult Execute<TResult>(Expression expression)
        {
            return this.inner.Execute<TResult>(expression);
        }

        public Task<object> ExecuteAsync(Expression expression, CancellationToken cancellationToken)
        {
            // The query runs to completion before the task is returned and the cancellation token
            // is ignored in this stub, whereas EF6's own provider runs the query against the
            // database asynchronously and honors the token.
            return Task.FromResult(this.Execute(expression));
        }

        public Task<TResult> ExecuteAsync<TResult>(Expression expression, CancellationToken cancellationToken)
        {
            return Task.FromResult(this.Execute<TResult>(expression));
        }
    }

    /// <summary>Async view of a plain enumerator.</summary>
    internal sealed class AsyncEnumerator<T> : IDbAsyncEnumerator<T>
    {
        private readonly IEnumerator<T> inner;

        public AsyncEnumerator(IEnumerator<T> inner)
        {
            this.inner = inner;
        }

        public T Current => this.inner.Current;

        object IDbAsyncEnumerator.Current => this.Current;

        public Task<bool> MoveNextAsync(CancellationToken cancellationToken)
        {
            // The token is ignored here too, so a cancelled enumeration still moves on; EF6's own
            // enumerator reads rows asynchronously and honors it.
            return Task.FromResult(this.inner.MoveNext());
        }

        public void Dispose()
        {
            this.inner.Dispose();
        }
    }
}
