namespace SirketAnaliz.Adapters.Melsania;

/// <summary>Birim tespitinin doğrulama durumu.</summary>
public enum BirimDurum { Dogrulandi, TekBirim, Dogrulanamadi }
