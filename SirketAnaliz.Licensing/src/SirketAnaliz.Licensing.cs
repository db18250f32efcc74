using Microsoft.Win32;
using Semver;
using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Velopack;
using Velopack.Locators;

namespace SirketAnaliz.Licensing;

/// <summary>
/// Installed version's standing against the latest release; the three members are the only states.
/// </summary>
public enum SurumDurumu
{
    Guncel,
    GuncellemeOnerilir,
    /// <summary>
    /// Version is locked: it must be updated before the program can be used.
    /// </summary>
    SertKilit
}
