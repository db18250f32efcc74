/*
 * Immutable positional record grouping two flags, a required string, three nullable timestamps,
 * two optional strings and an optional integer, compared by value.
 */
namespace SirketAnaliz.Host.Uygulama;

public sealed record TazelemeDurum(bool SnapshotVar, bool SnapshotBozuk, string AktifKademe,
    DateTime? SonTazelemeUtc, string? SonKademe, DateTime? WatermarkUtc, DateTime? SonKademeBUtc,
    string? SonHata, int? DakikaYaşı);
