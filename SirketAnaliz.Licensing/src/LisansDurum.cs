/*
 * License states: activation needed, active, offline tolerance and locked.
 */
namespace SirketAnaliz.Licensing;

public enum LisansDurum
{
    AktivasyonGerekli = 0,
    Aktif = 1,
    ÇevrimdışıTolerans = 2,
    Kilitli = 3,
}
