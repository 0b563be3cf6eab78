using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SqlSage.Contracts;

namespace SqlSage.Core
{
    /// <summary>
    /// Keeps a fetched model list for a while so the picker doesn't call the provider each time it
    /// opens. A fetch that returns nothing, or throws, gives the fallback list (which is not kept).
    /// </summary>
    public sealed class ModelListCache
    {
        private readonly TimeSpan _lifetime;
        private IReadOnlyList<ModelInfo> _models;
        private DateTime _fetchedAtUtc;

        public ModelListCache(TimeSpan? lifetime = null)
        {
            _lifetime = lifetime ?? TimeSpan.FromMinutes(30);
        }

        public async Task<IReadOnlyList<ModelInfo>> GetOrFetchAsync(
            Func<CancellationToken, Task<IReadOnlyList<ModelInfo>>> fetch,
            IReadOnlyList<ModelInfo> fallback,
            CancellationToken ct)
        {
            // The field is read once, so the null check and the returned list are the same
            // reference.
            IReadOnlyList<ModelInfo> cached = _models;
            if (cached != null && DateTime.UtcNow - _fetchedAtUtc < _lifetime)
                return cached;

            IReadOnlyList<ModelInfo> fetched;
            try
            {
                fetched = await fetch(ct).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Cancellation is caught here too, so a cancelled fetch returns the fallback
                // instead of throwing.
                return fallback;
            }

            // A null or empty result is never stored, so the next call fetches again instead of
            // serving an empty list for the whole lifetime.
            if (fetched == null || fetched.Count == 0)
                return fallback;

            _models = fetched;
            _fetchedAtUtc = DateTime.UtcNow;
            return fetched;
        }
    }
}
