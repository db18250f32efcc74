// Stand-in for Microsoft SQL Server, used only for tests and tries on this machine.
using System.Text;

namespace SqlSunucu;

/// <summary>TDS yanıt belirteçlerini (token) bir tampona yazar (MS-TDS 2.2.7); oturum tamponu paketlere böler.</summary>
internal sealed class TdsYazıcı
{
    public const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    public const ushort Daha = 0x01, HataVar = 0x02, SayımVar = 0x10, İptalOnayı = 0x20;

    private readonly MemoryStream _ms = new();
    public BinaryWriter W { get; }

    public TdsYazıcı() => W = new BinaryWriter(_ms, Encoding.Unicode);

    public byte[] Baytlar() { W.Flush(); return _ms.ToArray(); }

    public void Ekle(TdsYazıcı diğer) => W.Write(diğer.Baytlar());

    /// <summary>B_VARCHAR: 1 bayt karakter sayısı + UTF-16LE.</summary>
    public void BMetin(string s) { W.Write((byte)s.Length); W.Write(Encoding.Unicode.GetBytes(s)); }

    /// <summary>US_VARCHAR: 2 bayt karakter sayısı + UTF-16LE.</summary>
    public void UsMetin(string s) { W.Write((ushort)s.Length); W.Write(Encoding.Unicode.GetBytes(s)); }

    /// <summary>Uzunluk alanı (2 bayt) içeriğin önüne yazılan belirteç.</summary>
    private void Uzunluklu(byte belirteç, Action<TdsYazıcı> içerik)
    {
        var iç = new TdsYazıcı();
        içerik(iç);
        var b = iç.Baytlar();
        W.Write(belirteç); W.Write((ushort)b.Length); W.Write(b);
    }

    /// <summary>ENVCHANGE: 1 veritabanı, 2 dil, 4 paket boyu (metin); 7 harmanlama, 18 bağlantı sıfırlama (bayt).</summary>
    public void OrtamDeğişti(byte tip, string yeni, string eski) =>
        Uzunluklu(0xE3, y => { y.W.Write(tip); y.BMetin(yeni); y.BMetin(eski); });

    public void OrtamDeğişti(byte tip, byte[] yeni) =>
        Uzunluklu(0xE3, y => { y.W.Write(tip); y.W.Write((byte)yeni.Length); y.W.Write(yeni); y.W.Write((byte)0); });

    /// <summary>LOGINACK: arayüz T-SQL, TDS 7.4, program adı ve sürümü.</summary>
    public void GirişOnayı(string program, byte ana, byte ara, ushort yapı) =>
        Uzunluklu(0xAD, y =>
        {
            y.W.Write((byte)1);
            y.W.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            y.BMetin(program);
            y.W.Write(ana); y.W.Write(ara); y.W.Write((byte)(yapı >> 8)); y.W.Write((byte)yapı);
        });

    /// <summary>ERROR (0xAA) ya da INFO (0xAB).</summary>
    public void Hata(int numara, string mesaj, byte sınıf, byte durum = 1, byte belirteç = 0xAA) =>
        Uzunluklu(belirteç, y =>
        {
            y.W.Write(numara); y.W.Write(durum); y.W.Write(sınıf);
            y.UsMetin(mesaj.Length > 4000 ? mesaj[..4000] : mesaj);
            y.BMetin("SQLSUNUCU"); y.BMetin(""); y.W.Write(1);
        });

    public void Bitti(byte belirteç, ushort durum, long sayı = 0, ushort komut = 0xC1)
    {
        W.Write(belirteç); W.Write(durum); W.Write(komut); W.Write(sayı);
    }

    public void DönüşDurumu(int değer) { W.Write((byte)0x79); W.Write(değer); }

    /// <summary>COLMETADATA ve ardından her satır için ROW.</summary>
    public void SonuçKümesi(IReadOnlyList<(string Ad, SqlTip Tip)> kolonlar, IEnumerable<object?[]> satırlar)
    {
        W.Write((byte)0x81); W.Write((ushort)kolonlar.Count);
        foreach (var (ad, tip) in kolonlar)
        {
            W.Write(0u);               // UserType
            W.Write((ushort)0x0001);   // Flags: nullable
            tip.BilgiYaz(W);
            BMetin(ad.Length > 128 ? ad[..128] : ad);
        }
        foreach (var satır in satırlar)
        {
            W.Write((byte)0xD1);
            for (int i = 0; i < kolonlar.Count; i++) kolonlar[i].Tip.DeğerYaz(W, satır[i]);
        }
    }
}
