using System.Collections.Concurrent;

namespace SirketAnaliz.Host.Uygulama;

/// <summary>
/// RAM'deki veri önbelleği: anahtar başına bir değer, verilen ömür dolana kadar. Aynı anahtarı
/// eşzamanlı isteyenler tek üretimi bekler; üretim hata verirse kayıt tutulmaz.
/// </summary>
public sealed class VeriOnbellek
{
    private sealed record Kayit(Lazy<object?> Değer, DateTime BitişUtc);

    private readonly ConcurrentDictionary<string, Kayit> _kayıtlar = new();

    /// <summary>Kaynaktan son gerçek çekimin (önbellekten olmayan üretimin) zamanı.</summary>
    public DateTime? SonGerçekÇekimUtc { get; private set; }

    public T Al<T>(string anahtar, TimeSpan ömür, Func<T> üret)
    {
        var şimdi = DateTime.UtcNow;
        var kayıt = _kayıtlar.AddOrUpdate(anahtar, _ => Yeni(), (_, eski) => eski.BitişUtc > şimdi ? eski : Yeni());
        try
        {
            return (T)kayıt.Değer.Value!;
        }
        catch
        {
            _kayıtlar.TryRemove(KeyValuePair.Create(anahtar, kayıt));
            throw;
        }

        Kayit Yeni() => new(new Lazy<object?>(() =>
        {
            var değer = üret();
            SonGerçekÇekimUtc = DateTime.UtcNow;
            return değer;
        }), şimdi + ömür);
    }

    public void Temizle() => _kayıtlar.Clear();
}
