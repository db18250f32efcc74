/*
 * Holds an ambient cancellation token per async flow. Baglat sets it and returns a handle whose
 * Dispose restores the previous token only once, so nested scopes should be disposed in reverse
 * order. When unset, Token is the default, non-cancelable token.
 */
namespace SirketAnaliz.Core.Ortak;

public static class IptalKaynak
{
    private static readonly AsyncLocal<CancellationToken> _token = new();

    public static CancellationToken Token => _token.Value;

    public static IDisposable Baglat(CancellationToken iptal)
    {
        var önce = _token.Value;
        _token.Value = iptal;
        return new GeriYükle(önce);
    }

    private sealed class GeriYükle : IDisposable
    {
        private readonly CancellationToken _önce;
        private bool _bitti;
        public GeriYükle(CancellationToken önce) => _önce = önce;
        public void Dispose()
        {
            if (_bitti) return;
            _bitti = true;
            _token.Value = _önce;
        }
    }
}
