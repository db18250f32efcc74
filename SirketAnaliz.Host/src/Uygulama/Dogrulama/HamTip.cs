namespace SirketAnaliz.Host.Uygulama.Dogrulama;

/// <summary>
/// Ham sorguların belge türü: satış ya da satış iadesi (hareket kodları adaptörün HareketTipi'nden).
/// </summary>
public enum HamTip { Satış, İade }
