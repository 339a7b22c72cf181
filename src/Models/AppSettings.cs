/*
 * Settings that SettingsService reads from and writes to JSON. The property initializers supply
 * the defaults used when a value is absent, such as a 1200 by 760 window and update checks every
 * 30 minutes.
 */
using System;
using System.Collections.Generic;

namespace Talmerel.Models;

public class AppSettings
{
    /// <summary>
    /// Null means no window position has been stored.
    /// </summary>
    public double? WindowLeft { get; set; }
    public double? WindowTop { get; set; }
    public double WindowWidth { get; set; } = 1200;
    public double WindowHeight { get; set; } = 760;
    public bool StartMaximized { get; set; }

    public bool CloseTalmerelWhenGameStarts { get; set; } = false;

    public string GameLibraryPath { get; set; } = "";

    public string LastSelectedGameId { get; set; } = "";

    public Dictionary<string, string> InstalledGameVersions { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    public bool AutomaticUpdateChecks { get; set; } = true;
    public int UpdateCheckIntervalMinutes { get; set; } = 30;
    public HashSet<string> NotifiedUpdateVersions { get; set; } = new();
}
