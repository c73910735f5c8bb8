using System;

namespace TalmeVik.API;

/// <summary>
/// The identity of this API and the features it answers.
/// </summary>
public static class Api
{
    public const string Guid = "talmeVik.valheim.api";
    public const string Name = "TalmeVik API";
    /// <summary>
    /// Bumped when a response changes in a way older callers cannot read.
    /// </summary>
    public const int Contract = 2;

    /// <summary>The features this build answers.</summary>
    public static readonly string[] Features = { "notices", "dialogs", "hud", "slots", "slots.linked", "azuepi", "hud.placed", "slots.use", "slots.time", "slots.place", "slots.icon", "theme", "dialogs.choice", "theme.icons", "settings", "slots.handlers", "tabs", "containers.dock", "hud.look", "hud.options", "hud.skins", "hud.gauges" };

    /// <summary>Whether <paramref name="feature"/> is answered. Use before relying on a newer response.</summary>
    public static bool Has(string feature) => Array.IndexOf(Features, feature) >= 0;

    /// <summary>This build's version.</summary>
    public static string Version => Plugin.Version;
}
