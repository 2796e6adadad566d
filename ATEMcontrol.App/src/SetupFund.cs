using System.Collections.Generic;
using System.Runtime.Versioning;
using ATEMcontrol.App.ViewModels;

#pragma warning disable CA1416

namespace ATEMcontrol.App;

/// <summary>
/// Was die Suche nach dem Umschaltprogramm des Mischers ergeben hat: der Pfad, wenn
/// es gefunden wurde, und alle Stellen, an denen gesucht wurde.
/// </summary>
public sealed record SetupFund(string? Pfad, IReadOnlyList<string> Gesucht);
