/*
 * Classifies the running version against stored update info as current, update recommended or
 * hard-locked, using semantic version precedence. Missing info or an unparsable running version
 * counts as current.
 */
using Semver;

namespace SirketAnaliz.Licensing;

public static class SurumKilidi
{
    public static SurumDurumu Değerlendir(string currentSurum, GuncellemeBilgi? bilgi, DateTimeOffset şuAn)
    {
        if (bilgi is null)
        {
            return SurumDurumu.Guncel;
        }

        if (!TryParse(currentSurum, out var mevcut))
        {
            return SurumDurumu.Guncel;
        }

        // Being below the minimum allowed version locks regardless of any deadline.
        if (TryParse(bilgi.MinAllowedDesktop, out var enAz) && mevcut.ComparePrecedenceTo(enAz) < 0)
        {
            return SurumDurumu.SertKilit;
        }

        // Once the mandatory deadline has passed, anything older than the latest version locks.
        // For example, 1.2.0 against a latest of 1.3.0 locks.
        if (bilgi.MandatoryAfter is { } zorunluSonra
            && şuAn > zorunluSonra
            && TryParse(bilgi.LatestDesktopVersion, out var enSon)
            && mevcut.ComparePrecedenceTo(enSon) < 0)
        {
            return SurumDurumu.SertKilit;
        }

        if (TryParse(bilgi.RecommendedBelowDesktop, out var önerilen) && mevcut.ComparePrecedenceTo(önerilen) < 0)
        {
            return SurumDurumu.GuncellemeOnerilir;
        }

        return SurumDurumu.Guncel;
    }

    /// <summary>
    /// Returns 0 when either side fails to parse, so unparsable versions compare as equal.
    /// </summary>
    public static int Karşılaştır(string a, string b)
    {
        if (!TryParse(a, out var ilk))
        {
            return 0;
        }

        if (!TryParse(b, out var ikinci))
        {
            return 0;
        }

        return ilk.ComparePrecedenceTo(ikinci);
    }

    /// <summary>
    /// Blank text fails without calling the parser. Other text is parsed leniently with
    /// SemVersionStyles.Any.
    /// </summary>
    private static bool TryParse(string? metin, out SemVersion sürüm)
    {
        sürüm = null!;
        if (string.IsNullOrWhiteSpace(metin))
        {
            return false;
        }

        return SemVersion.TryParse(metin, SemVersionStyles.Any, out sürüm);
    }
}
