/*
 * Seven values naming the stages and end states of a pairing.
 */
namespace SirketAnaliz.Host.Eslesme;
public enum PairAsama { QrAcik, M2Gonderildi, OnayBekliyor, OnaylandiBekleniyor, Tamamlandi, IptalEdildi, Hata }
