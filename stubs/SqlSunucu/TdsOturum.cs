// Stand-in for Microsoft SQL Server, used only for tests and tries on this machine.
using System.Net.Sockets;
using System.Text;

namespace SqlSunucu;

/// <summary>Tek bir istemci bağlantısı: TDS paketlerini okur (MS-TDS 2.2.3), PRELOGIN, LOGIN7, SQLBatch,
/// RPC ve ATTENTION isteklerine yanıt verir. TLS yoktur: PRELOGIN şifrelemeye ENCRYPT_NOT_SUP der.</summary>
internal sealed class TdsOturum(Sunucu sunucu, TcpClient istemci)
{
    private const byte PaketSonu = 0x01, BağlantıSıfırla = 0x08, BağlantıSıfırlaİşlemKalsın = 0x10;
    private static readonly IReadOnlyDictionary<string, object?> Parametresiz = new Dictionary<string, object?>();

    private readonly NetworkStream _akış = istemci.GetStream();
    private int _paketBoyu = 4096;
    private byte _paketNo;
    private SqliteOturum? _db;

    public void Çalıştır()
    {
        try
        {
            while (MesajOku() is var (tip, durum, veri))
            {
                var y = new TdsYazıcı();
                bool sürsün = true;
                switch (tip)
                {
                    case 0x12: ÖnGiriş(y); break;
                    case 0x10: sürsün = Giriş(y, veri); break;
                    case 0x01 or 0x03 when _db is not null:
                        // Havuzdan gelen bağlantı: oturumda sıfırlanacak durum yok (USE desteklenmez), yalnız onay.
                        if ((durum & (BağlantıSıfırla | BağlantıSıfırlaİşlemKalsın)) != 0) y.OrtamDeğişti(18, []);
                        if (tip == 0x01) Toplu(y, veri); else Rpc(y, veri);
                        break;
                    case 0x06: y.Bitti(TdsYazıcı.Done, TdsYazıcı.İptalOnayı, 0, 0); break;
                    default:
                        y.Hata(8009, $"TDS message type 0x{tip:X2} is not supported by this stand-in.", 16);
                        y.Bitti(TdsYazıcı.Done, TdsYazıcı.HataVar, 0, 0);
                        sürsün = _db is not null;
                        break;
                }
                Gönder(y.Baytlar());
                if (!sürsün) break;
            }
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or EndOfStreamException) { }
        catch (Exception e) { Console.Error.WriteLine("SqlSunucu: oturum hatası, bağlantı kapatıldı: " + e); }
        finally
        {
            _db?.Dispose();
            istemci.Dispose();
            sunucu.Çıkar(this);
        }
    }

    /// <summary>Bir mesajın tüm paketlerini (EOM bitine kadar) okur; bağlantı kapandıysa null.</summary>
    private (byte Tip, byte Durum, byte[] Veri)? MesajOku()
    {
        var başlık = new byte[8];
        var veri = new MemoryStream();
        byte tip = 0, durum = 0;
        for (bool ilk = true; ; ilk = false)
        {
            try { _akış.ReadExactly(başlık); }
            catch (EndOfStreamException) { return null; }
            if (ilk) (tip, durum) = (başlık[0], başlık[1]);
            var parça = new byte[((başlık[2] << 8) | başlık[3]) - 8];
            _akış.ReadExactly(parça);
            veri.Write(parça);
            if ((başlık[1] & PaketSonu) != 0) return (tip, durum, veri.ToArray());
        }
    }

    /// <summary>Yanıtı paket boyunu aşmayan "tabular result" (0x04) paketlerine bölerek gönderir.</summary>
    private void Gönder(byte[] v)
    {
        int yük = _paketBoyu - 8, o = 0;
        do
        {
            int n = Math.Min(yük, v.Length - o);
            var p = new byte[n + 8];
            p[0] = 0x04;
            p[1] = o + n >= v.Length ? PaketSonu : (byte)0;
            p[2] = (byte)((n + 8) >> 8); p[3] = (byte)(n + 8);
            // Every session sends the same SPID in its packets here, while SQL Server gives each
            // connection its own.
            p[5] = 51;                  // SPID
            p[6] = ++_paketNo;
            Array.Copy(v, o, p, 8, n);
            _akış.Write(p);
            o += n;
        } while (o < v.Length);
    }

    /// <summary>PRELOGIN yanıtı: VERSION 15.0.2000, ENCRYPTION = ENCRYPT_NOT_SUP (2), INSTOPT, THREADID, MARS kapalı.</summary>
    private static void ÖnGiriş(TdsYazıcı y)
    {
        (byte Seçenek, byte[] Veri)[] s = [(0, [15, 0, 0x07, 0xD0, 0, 0]), (1, [2]), (2, [0]), (3, [0, 0, 0, 0]), (4, [0])];
        int konum = s.Length * 5 + 1;
        foreach (var (seçenek, veri) in s)
        {
            y.W.Write(seçenek);
            y.W.Write((byte)(konum >> 8)); y.W.Write((byte)konum);
            y.W.Write((byte)0); y.W.Write((byte)veri.Length);
            konum += veri.Length;
        }
        y.W.Write((byte)0xFF);
        foreach (var (_, veri) in s) y.W.Write(veri);
    }

    /// <summary>LOGIN7 (MS-TDS 2.2.6.4): kullanıcı, şifre (XOR 0xA5 sonra yarım bayt takası geri alınır),
    /// veritabanı ve paket boyu okunur. Yanlış şifre 18456; bilinmeyen veritabanı 4060 (+18456).</summary>
    private bool Giriş(TdsYazıcı y, byte[] v)
    {
        ushort U16(int o) => BitConverter.ToUInt16(v, o);
        string Alan(int o) => Encoding.Unicode.GetString(v, U16(o), U16(o + 2) * 2);
        var istenenBoy = BitConverter.ToInt32(v, 8);
        _paketBoyu = istenenBoy == 0 ? 4096 : Math.Clamp(istenenBoy, 512, 32767);
        var kullanıcı = Alan(40);
        var şifre = v.AsSpan(U16(44), U16(46) * 2).ToArray();
        for (int i = 0; i < şifre.Length; i++)
        {
            var b = (byte)(şifre[i] ^ 0xA5);
            şifre[i] = (byte)((b << 4) | (b >> 4));
        }
        var veritabanı = Alan(68);
        if (veritabanı.Length == 0) veritabanı = "master";

        if (Encoding.Unicode.GetString(şifre) != sunucu.Şifre)
        {
            y.Hata(18456, $"Login failed for user '{kullanıcı}'.", 14);
            y.Bitti(TdsYazıcı.Done, TdsYazıcı.HataVar, 0, 0);
            return false;
        }
        var sistem = Sunucu.SistemVeritabanları.FirstOrDefault(s => s.Equals(veritabanı, StringComparison.OrdinalIgnoreCase));
        var dosya = sistem is null ? sunucu.DosyaBul(veritabanı) : null;
        try
        {
            if (sistem is null && dosya is null) throw new FileNotFoundException();
            _db = new SqliteOturum(sunucu, sistem ?? Path.GetFileNameWithoutExtension(dosya)!, dosya);
        }
        catch (Exception)
        {
            y.Hata(4060, $"Cannot open database \"{veritabanı}\" requested by the login. The login failed.", 11);
            y.Hata(18456, $"Login failed for user '{kullanıcı}'.", 14);
            y.Bitti(TdsYazıcı.Done, TdsYazıcı.HataVar, 0, 0);
            return false;
        }
        y.OrtamDeğişti(1, _db.Ad, "master");
        y.Hata(5701, $"Changed database context to '{_db.Ad}'.", 0, 2, belirteç: 0xAB);
        y.OrtamDeğişti(7, SqlTip.Harmanlama);
        y.OrtamDeğişti(2, "us_english", "");
        y.GirişOnayı("Microsoft SQL Server", 15, 0, 2000);
        y.OrtamDeğişti(4, _paketBoyu.ToString(), "4096");
        y.Bitti(TdsYazıcı.Done, 0, 0, 0);
        return true;
    }

    private void Toplu(TdsYazıcı y, byte[] v)
    {
        int o = TdsOkuyucu.BaşlıkBoyu(v);
        var sql = Encoding.Unicode.GetString(v, o, v.Length - o);
        bool tamam = SonuçlarıYaz(y, sql, Parametresiz, TdsYazıcı.Done);
        y.Bitti(TdsYazıcı.Done, tamam ? (ushort)0 : TdsYazıcı.HataVar, 0, 0);
    }

    /// <summary>RPC isteği (bir ya da birkaç çağrı): sp_executesql (ProcID 10 ya da adıyla) ve sp_reset_connection.</summary>
    private void Rpc(TdsYazıcı y, byte[] v)
    {
        var o = new TdsOkuyucu(v, TdsOkuyucu.BaşlıkBoyu(v));
        while (o.Kalan > 0)
        {
            bool tamam;
            bool son;
            try
            {
                int adBoy = o.U16();
                // Only ProcID 10 gets a name. Any other ProcID, such as the prepare and execute
                // procedures, becomes "#" plus the id and then fails in Çağır with 2812, while SQL
                // Server runs those system procedures.
                var ad = adBoy == 0xFFFF ? (o.U16() is var id && id == 10 ? "sp_executesql" : "#" + id) : o.Metin(adBoy);
                o.U16(); // seçenek bayrakları
                var değerler = new List<(string Ad, object? Değer)>();
                while (o.Kalan > 0 && o.Bak() is not (0xFF or 0x80 or 0xFE)) değerler.Add(o.Parametre());
                son = o.Kalan == 0;
                if (!son) o.Atla(1);
                tamam = Çağır(y, ad, değerler);
            }
            catch (TdsHata h)
            {
                y.Hata(h.Numara, h.Message, h.Sınıf, h.Durum);
                tamam = son = false;
            }
            if (!tamam) { y.Bitti(TdsYazıcı.DoneProc, TdsYazıcı.HataVar, 0, 0); return; }
            y.DönüşDurumu(0);
            y.Bitti(TdsYazıcı.DoneProc, son ? (ushort)0 : TdsYazıcı.Daha, 0, 0);
        }
    }

    private bool Çağır(TdsYazıcı y, string ad, List<(string Ad, object? Değer)> değerler)
    {
        switch (ad.ToLowerInvariant())
        {
            case "sp_executesql" or "sys.sp_executesql":
                if (değerler is not [(_, string sql), ..])
                    throw new TdsHata(214, "Procedure expects parameter '@statement' of type 'ntext/nchar/nvarchar'.");
                var p = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                // The parameter declaration list in the second argument is skipped without any
                // check, so undeclared or mismatched parameters pass, while SQL Server checks the
                // passed parameters against that list.
                foreach (var (pad, pv) in değerler.Skip(2)) p[pad.TrimStart('@')] = pv;
                return SonuçlarıYaz(y, sql, p, TdsYazıcı.DoneInProc);
            case "sp_reset_connection" or "sys.sp_reset_connection":
                // Nothing is reset and the call just succeeds, while SQL Server clears session
                // state such as temporary tables, SET options and open transactions.
                return true;
            default:
                throw new TdsHata(2812, $"Could not find stored procedure '{ad}'.", 16, 62);
        }
    }

    /// <summary>Her cümlenin sonuç kümesini ve DONE/DONEINPROC belirtecini yazar; hata olursa ERROR yazıp false döner.</summary>
    private bool SonuçlarıYaz(TdsYazıcı y, string sql, IReadOnlyDictionary<string, object?> p, byte bitti)
    {
        try
        {
            foreach (var s in _db!.Yürüt(sql, p))
            {
                var ara = new TdsYazıcı();
                if (s.Kolonlar is not null) ara.SonuçKümesi(s.Kolonlar, s.Satırlar);
                ara.Bitti(bitti, (ushort)(TdsYazıcı.Daha | (s.Sayım ? TdsYazıcı.SayımVar : 0)), s.Sayı, s.Kolonlar is null ? (ushort)0 : (ushort)0xC1);
                y.Ekle(ara);
            }
            return true;
        }
        catch (TdsHata h) { y.Hata(h.Numara, h.Message, h.Sınıf, h.Durum); }
        catch (Exception e) { y.Hata(50000, e.Message, 16); }
        return false;
    }

    /// <summary>Sunucu kapanırken başka iş parçacığından çağrılır: soket kapanınca oturum döngüsü kendisi biter.</summary>
    public void Kapat() => istemci.Dispose();
}
