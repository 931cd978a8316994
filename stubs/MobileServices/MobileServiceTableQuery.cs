// Stands in for the Azure Mobile Apps client (table queries), which is not served on NuGet.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Microsoft.WindowsAzure.MobileServices
{
    public interface IMobileServiceTableQuery<T>
    {
        IMobileServiceTableQuery<T> Where(Expression<Func<T, bool>> predicate);

        IMobileServiceTableQuery<T> OrderBy<TKey>(Expression<Func<T, TKey>> keySelector);

        Task<IEnumerable<T>> ToEnumerableAsync();

        Task<List<T>> ToListAsync();

        Task<T[]> ToArrayAsync();
    }

    /// <summary>A query over the rows of a local table, evaluated in memory when it is read.</summary>
    internal sealed class MobileServiceTableQuery<T> : IMobileServiceTableQuery<T>
    {
        readonly Func<IEnumerable<T>> _source;
        readonly Func<IEnumerable<T>, IEnumerable<T>> _apply;

        public MobileServiceTableQuery(Func<IEnumerable<T>> source, Func<IEnumerable<T>, IEnumerable<T>> apply = null)
        {
            _source = source;
            _apply = apply ?? (items => items);
            IsFiltered = apply != null;
        }

        internal bool IsFiltered { get; }

        public IMobileServiceTableQuery<T> Where(Expression<Func<T, bool>> predicate)
        {
            // Any expression that compiles is accepted here; the client library throws for
            // predicates it cannot translate.
            var test = predicate.Compile();
            return new MobileServiceTableQuery<T>(_source, items => _apply(items).Where(test));
        }

        public IMobileServiceTableQuery<T> OrderBy<TKey>(Expression<Func<T, TKey>> keySelector)
        {
            var key = keySelector.Compile();
            return new MobileServiceTableQuery<T>(_source, items => _apply(items).OrderBy(key));
        }

        internal bool Matches(T item) => _apply(new[] { item }).Any();

        public async Task<IEnumerable<T>> ToEnumerableAsync() => await ToListAsync();

        /// <summary>
        /// Finishes synchronously on the caller's thread; the client library's query reads its
        /// table asynchronously.
        /// </summary>
        public async Task<List<T>> ToListAsync() => _apply(_source()).ToList();

        public async Task<T[]> ToArrayAsync() => _apply(_source()).ToArray();
    }
}
