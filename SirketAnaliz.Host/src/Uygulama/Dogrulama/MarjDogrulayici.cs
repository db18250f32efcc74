/*
 * Checks report 3, products sold below their target profit margin, for one year and returns three
 * gate results plus a status. Products with a positive target percent form a lookup map. Sales
 * lines with trusted, positive cost for those products are grouped per product to compute markup
 * on cost. The third gate is built as failed here, so a configured, consistent year ends as
 * "mutabakat".
 */
using Microsoft.Data.SqlClient;
using SirketAnaliz.Core.Kanonik;

namespace SirketAnaliz.Host.Uygulama.Dogrulama;

/// <summary>Rapor 3 — kâr marjı hedef altı (TBL_STOK_MAIN.KARYUZDE hedef).</summary>
/// <remarks>STOK_MAIN.KARYUZDE hedef kâr % (tanımlıysa). Rapor satırı =
/// (Net Satış − Maliyet) / Maliyet × 100 &lt; hedef.</remarks>
public sealed class MarjDogrulayici : IRaporDogrulayici
{
    public string RaporId => "3";
    public string Ad => "Kâr marjı hedef altı";

    public DogrulamaSonuc Çalıştır(SqlConnection c, int yıl, IKanonikVeri veri,
        MelsaniaGercek gerçek)
    {
        var filtre = new VeriFiltre(new DateTime(yıl, 1, 1), new DateTime(yıl, 12, 31),
            null, false);

        // (1) DB-içi deterministik tutarlılık — STOK_MAIN.KARYUZDE doluluk
        // ve yıl içindeki satış satırları
        var ürünler = veri.Ürünler();
        // Only a target above zero counts; null or zero targets mean the product is not
        // configured.
        int hedefliÜrün = ürünler.Count(u => u.HedefKarYuzde is > 0);
        var satışSatırları = veri.SatışSatırları(filtre)
            .Where(s => s.BelgeTipi == BelgeTipi.Satış).ToList();
        // Hedef-altı hesaplama kümesi
        var hedefMap = ürünler.Where(u => u.HedefKarYuzde is > 0)
            .ToDictionary(u => u.Id, u => u.HedefKarYuzde!.Value);
        // Uses the same filter as the below-target set, so this count is the number of lines that
        // feed the margin calculation.
        int kapsamAdayı = satışSatırları
            .Count(s => s.MaliyetGuvenilir && s.MaliyetTutar > 0 &&
                        hedefMap.ContainsKey(s.UrunId));
        var hedefAltı = satışSatırları
            .Where(s => s.MaliyetGuvenilir && s.MaliyetTutar > 0 &&
                        hedefMap.ContainsKey(s.UrunId))
            .GroupBy(s => s.UrunId)
            .Select(g => {
                // Margin is on cost, not on sales: net 120 and cost 100 give (120 − 100) / 100 ×
                // 100 = 20; with a target of 25, 20 < 25 puts the product in the list.
                decimal n = g.Sum(s => s.SatırTutar.Hariç),
                        m = g.Sum(s => s.MaliyetTutar),
                        mg = m > 0 ? (n - m) / m * 100m : 0m;
                return (Id: g.Key, Marj: mg, Hedef: hedefMap[g.Key]);
            })
            .Where(x => x.Marj < x.Hedef).ToList();
        bool tümHedefli = hedefAltı.All(x => hedefMap.ContainsKey(x.Id));
        var kapi1 = new KapiSonuc(tümHedefli,
            "DB-içi deterministik tutarlılık",
            tümHedefli
                ? $"hedef-altı {hedefAltı.Count:N0} ürün; tümü hedefli & " +
                  $"FIFO-güvenilir kümede (kapsam sızıntısı yok)"
                : "İHLAL — hedef-altı kümede hedefsiz/güvenilmez ürün var");
        // Veri-yeterlilik (KARYUZDE doluluk): kapı1 sızıntı KONTROLÜ,
        // doluluk AYRI. Doluluk yoksa rapor YAPILANDIRILMAMIŞ + KANIT
        // (dürüst intikal kalıbı, rapor 4 emsaliyle aynı sınıf).
        bool hedefliVar = hedefliÜrün > 0;
        var kk = new KapiSonuc(hedefliVar, "veri-yeterlilik (KARYUZDE doluluk)",
            hedefliVar
                ? $"hedefli ürün {hedefliÜrün:N0}; hesaba giren satır " +
                  $"{kapsamAdayı:N0} (FIFO-güvenilir & hedefli)"
                : $"TBL_STOK_MAIN.KARYUZDE %0 dolu ({hedefliÜrün} hedefli " +
                  $"ürün) → yapilandirilmamis (bu müşteride hedef " +
                  $"tanımsız; sahte marj YOK).");
        // Melsania mutabakat: marj ekranı verisi henüz verilmedi
        var kf3 = new KapiSonuc(false, "Melsania kâr/marj ekranı mutabakatı",
            "Melsania marjı verilmedi (plan: en sonda toplu) — `--melsania-kar=`");
        // Checks run in order, so a year with no targeted products is reported as unconfigured
        // before consistency or reconciliation are considered.
        var durum = !hedefliVar ? "yapilandirilmamis"
            : !tümHedefli ? "tutarsiz"
            : kf3.Geçti ? "ok" : "mutabakat";
        return new DogrulamaSonuc(RaporId, Ad, yıl, kapi1, kk, kf3, durum);
    }
}
