namespace Obrenix.Licensing;

/// <summary>
/// The gate a Spin-off program consults at start and from its timer: the result of
/// <see cref="ProductLicense.Check"/> cached for a few minutes, so a timer does not
/// re-run the key verification on every tick. Thread safe.
/// </summary>
public sealed class LicenseGate(ProductLicense license, TimeSpan? cacheFor = null)
{
    private readonly TimeSpan _cacheFor = cacheFor ?? TimeSpan.FromMinutes(10);
    private readonly object _lock = new();
    private ProductLicenseStatus? _last;
    private DateTime _checkedUtc;

    public ProductLicenseStatus Status
    {
        get
        {
            lock (_lock)
            {
                if (_last is { Allowed: true } && DateTime.UtcNow - _checkedUtc < _cacheFor)
                {
                    return _last;
                }
                _last = license.Check();
                _checkedUtc = DateTime.UtcNow;
                return _last;
            }
        }
    }

    public bool IsAllowed(out string message)
    {
        var status = Status;
        message = status.Message;
        return status.Allowed;
    }

    /// <summary>Call after installing a key so the next check sees the licence at once.</summary>
    public void Invalidate()
    {
        lock (_lock)
        {
            _last = null;
        }
    }
}
