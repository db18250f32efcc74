using System.Data.Common;
using Dapper;
using SirketAnaliz.Core.Matematik;
using SirketAnaliz.Core.Ortak;
using SirketAnaliz.Core.SQL;

namespace SirketAnaliz.Adapters.Melsania;

/// <summary>
/// Mal girişi partisi — Miktar / Net / BirimCarpan.
/// </summary>
internal readonly record struct AlisPartisi(
    int    UrunId,
    DateTime Tarih,
    decimal Miktar,
    decimal Net,
    decimal BirimCarpan);
