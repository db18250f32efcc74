/*
 * Exercises the per-year local snapshot store against the shared test environment. The tests cover
 * taking a year's snapshot, reading its status and metadata, listing and deleting years, and
 * archiving snapshots whose database identity no longer matches the configured connection. They
 * also check that every read path over a snapshot returns the same results as the live source.
 * Each test gets a fresh SnapshotOrtami through the field and releases it in Dispose. The Ortam
 * collection stops these tests from running in parallel with other tests in that collection.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SirketAnaliz.Core.Kanonik;
using SirketAnaliz.Core.Raporlama;
using SirketAnaliz.Host.Uygulama;
using static SirketAnaliz.Tests.Host.SnapshotOrtami;

namespace SirketAnaliz.Tests.Host;

/// <summary>Yıllık snapshot: alım, durum, liste, silme, bağlantı değişiminde arşiv ve okuma.</summary>
[Collection("Ortam")]
public sealed class SnapshotTests : IDisposable
{
    private readonly SnapshotOrtami _o = new();
    public void Dispose() => _o.Dispose();

    [Fact]
    public void Snapshot_alimi_yil_dosyasini_yazar_durum_ilerlemeyi_metayi_boyutu_yasi_verir_sil_kaldirir()
    {
        var yön = _o.Yönetici;
        Assert.False(yön.Durum(Yıl).Var);
        var canlı = _o.Al<KanonikVeriSaglayici>().CanliVeDelta()!.Value.Tam;
        // Al starts the capture and returns true. While the capture runs, Durum reports Calisiyor
        // along with a progress percentage.
        Assert.True(yön.Al(Yıl, canlı));
        Assert.True(yön.Durum(Yıl) is { Calisiyor: true, IlerlemeYuzde: not null });
        Assert.False(yön.Al(Yıl, canlı)); // aynı yıl ikinci kez başlamaz
        Bekle(() => !yön.Durum(Yıl).Calisiyor);

        var d = yön.Durum(Yıl);
        // A finished capture reads as present, not corrupt, idle, zero days old and not stale.
        Assert.Equal((true, false, false, 0, false), (d.Var, d.Bozuk, d.Calisiyor, d.GünYaşı, d.Eskimiş));
        // The meta records schema version 4, the ERP key, the capture year and a database identity
        // built from host, port and the per-year database name.
        Assert.Equal((4, "melsania", $"127.0.0.1,{_o.Sql.Sunucu.Port}/MELSANIA{Yıl}", Yıl), (d.Meta!.SemaSurum, d.Meta.Erp, d.Meta.DbKimlik, d.Meta.Yil));
        Assert.InRange(DateTime.UtcNow - d.Meta.AlindiUtc, TimeSpan.Zero, TimeSpan.FromMinutes(1));
        Assert.Equal(new FileInfo(yön.DosyaYolu(Yıl)).Length, d.BoyutBayt);
        Assert.Equal(Path.Combine(yön.KokKlasor, $"melsania-127_0_0_1_{_o.Sql.Sunucu.Port}_MELSANIA{Yıl}-{Yıl}.db"), yön.DosyaYolu(Yıl));

        _o.SnapshotAl(Yıl - 1);
        // MevcutYıllar lists years newest first.
        Assert.Equal([Yıl, Yıl - 1], yön.MevcutYıllar());
        yön.Sil(Yıl);
        Assert.False(yön.Durum(Yıl).Var);
        Assert.Equal([Yıl - 1], yön.MevcutYıllar());
    }

    [Fact]
    public void Baska_veritabanina_gecince_snapshotlar_arsive_alinir_geri_donunce_yerine_gelir()
    {
        // The test changes the database name on the current settings object, so the stored
        // snapshot's identity no longer matches. Archiving then moves that one file into
        // ArsivKlasor and reports a count of 1.
        var önce = _o.SnapshotAl(Yıl);
        var sql = _o.Al<AyarDeposu>().Güncel.Sql;
        sql.Veritabani = "BASKA";
        Assert.Equal(1, _o.Yönetici.EslesmeyenSnapshotlariArsivle());
        Assert.Empty(_o.Yönetici.MevcutYıllar());
        Assert.Single(Directory.GetFiles(_o.Yönetici.ArsivKlasor, "*.db"));

        // Switching back returns the archived file to its place. Archiving moves nothing, the year
        // reappears with the same meta as before, and the archive folder holds no .db file.
        sql.Veritabani = $"MELSANIA{Yıl}";
        Assert.Equal(0, _o.Yönetici.EslesmeyenSnapshotlariArsivle());
        Assert.Equal([Yıl], _o.Yönetici.MevcutYıllar());
        Assert.Equal(önce.Meta, _o.Yönetici.Durum(Yıl).Meta);
        Assert.Empty(Directory.GetFiles(_o.Yönetici.ArsivKlasor, "*.db"));
    }

    [Fact]
    public void Snapshottan_okunan_ozetler_satirlar_raporlar_ve_panel_canli_veriyle_ayni()
    {
        var sağlayıcı = _o.Al<KanonikVeriSaglayici>();
        // Kaynak labels the data source. Once a snapshot exists it switches to the local-snapshot
        // label, and VeriZamanıUtc becomes the snapshot's capture time.
        Assert.Equal("Melsania", sağlayıcı.Kaynak);
        var d = _o.SnapshotAl(Yıl);
        Assert.Equal(("Yerel snapshot · Melsania", d.Meta!.AlindiUtc), (sağlayıcı.Kaynak, sağlayıcı.VeriZamanıUtc));

        // Olustur builds the reader the app uses, which now reads from the snapshot.
        // CanliVeDelta().Tam gives the live source to compare against.
        var snap = sağlayıcı.Olustur(out _);
        var canlı = sağlayıcı.CanliVeDelta()!.Value.Tam;
        var f = new VeriFiltre(new(Yıl, 1, 1), new(Yıl, 12, 31));
        Assert.Equal(canlı.MagazaAyOzeti(f), snap.MagazaAyOzeti(f));
        Assert.Equal(canlı.UrunMagazaAyOzeti(f), snap.UrunMagazaAyOzeti(f));
        Assert.Equal(canlı.UrunAyOzeti(f), snap.UrunAyOzeti(f));
        // Both sides are sorted by sale and product id, so the comparison does not depend on row
        // order.
        Assert.Equal(canlı.SatışSatırları(f).OrderBy(s => (s.SatisId, s.UrunId)), snap.SatışSatırları(f).OrderBy(s => (s.SatisId, s.UrunId)));
        // Comparing serialized JSON checks whole result graphs, nested parts included, without
        // needing equality members on the result types.
        Assert.Equal(Json(PanelServisi.Hesapla(canlı, f, "yıl")), Json(PanelServisi.Hesapla(snap, f, "yıl")));
        var kayıt = _o.Al<RaporRegistry>();
        var p = new Dictionary<string, object?> { ["bas"] = $"{Yıl}-01-01", ["bit"] = $"{Yıl}-12-31" };
        foreach (var r in kayıt.Hepsi().Select(m => kayıt.Bul(m.Id)!))
            Assert.Equal(Json(r.Çalıştır(canlı, p!)), Json(r.Çalıştır(snap, p!)));

        // Okuma gerçekten snapshot'tan: canlıdan silinen belge snapshot'ta durur.
        _o.Sql.Yaz($"MELSANIA{Yıl}", "DELETE FROM TBL_FATURA_MAIN WHERE ID = 10;");
        // The cache is cleared so the next Olustur rereads storage. The live source then has 2
        // sales, while the snapshot still has 3 because it keeps deleted document 10.
        _o.Al<VeriOnbellek>().Temizle();
        Assert.Equal((2, 3), (canlı.Satışlar(f).Count, sağlayıcı.Olustur(out _).Satışlar(f).Count));
    }

    /// <summary>Tutarlar ölçeksiz (12.0000 = 12.0): SQLite metni ile SQL Server decimal'i aynı sayılır.</summary>
    private static string Json(object o) => JsonSerializer.Serialize(o, JsonSeç);
    private static readonly JsonSerializerOptions JsonSeç = new() { Converters = { new Ölçeksiz() } };
    private sealed class Ölçeksiz : JsonConverter<decimal>
    {
        public override decimal Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o) => r.GetDecimal();
        /// <summary>
        /// Dividing by 1 written with many fractional zeros gives the same value with its trailing
        /// zeros dropped. So 12.0000 and 12.0 are both written as 12.
        /// </summary>
        public override void Write(Utf8JsonWriter w, decimal v, JsonSerializerOptions o) => w.WriteNumberValue(v / 1.000000000000000000000000000000000m);
    }
}
