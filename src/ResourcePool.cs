using System;
using System.Collections.Generic;
using System.Threading;

/// <summary>
/// Keeps the resources that entries hand back, so that renting for an equal key reuses one. Idle
/// resources of another key are freed on the next Rent, since the video size has changed. Entries
/// are rented on the UI thread and handed back on the render thread, hence the lock.
/// </summary>
internal abstract class ResourcePool<TResource, TKey> : IDisposable where TResource : class
{
    private readonly object _lock = new();
    private readonly List<(TKey Key, TResource Resource)> _idle = [];
    private bool _disposed;

    protected abstract TResource CreateResource(TKey key);

    protected abstract void DisposeResource(TResource target);

    public PoolEntry Rent(TKey key)
    {
        TResource? resource = null;
        lock (_lock)
        {
            foreach (var idle in _idle)
            {
                if (resource is null && EqualityComparer<TKey>.Default.Equals(idle.Key, key))
                    resource = idle.Resource;
                else
                    DisposeResource(idle.Resource);
            }
            _idle.Clear();
        }
        return new PoolEntry(this, key, resource ?? CreateResource(key));
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _disposed = true;
            foreach (var idle in _idle)
                DisposeResource(idle.Resource);
            _idle.Clear();
        }
    }

    private void Return(TKey key, TResource resource)
    {
        lock (_lock)
        {
            if (_disposed)
                DisposeResource(resource);
            else
                _idle.Add((key, resource));
        }
    }

    /// <summary>
    /// One resource on loan. The producer writes newer frames into Target and calls Commit; the
    /// handler calls Release after it drew, to learn whether a newer frame waits.
    /// </summary>
    public class PoolEntry(ResourcePool<TResource, TKey> _pool, TKey _key, TResource resource) : IDisposable
    {
        private int _committed;

        private TResource? _target = resource;

        public TResource? Target => _target;

        public void Commit() => Interlocked.Exchange(ref _committed, 1);

        public bool Release() => Interlocked.Exchange(ref _committed, 0) == 1;

        public void Dispose()
        {
            // The render thread and the producer may both let go of an entry; it goes back once.
            if (Interlocked.Exchange(ref _target, null) is { } target)
                _pool.Return(_key, target);
        }
    }
}
