/*
 * Pushes a planned state onto a connected ATEM switcher or Videohub router and returns a report of
 * what was changed, what was skipped and what failed. Each method first reads what the target
 * currently has. It then walks the parts chosen by the flags and matches planned items to the
 * target's items by id. Items the target lacks go into Uebersprungen, and a set call is sent only
 * where a value differs. Every set call runs through Versuche, one after another, so a single
 * failing call lands in the report instead of stopping the remaining calls.
 */
using ATEMcontrol.Kern.Atem;

namespace ATEMcontrol.Kern.Simulator;

/// <summary>
/// Spielt ein Mal gebautes Gerät auf ein anderes ein — an einem angeschlossenen, echten
/// ATEM oder Videohub.
///
/// Was an einem Teil nicht geht, das Datenblatt nach diesem Gerät aber planen darf, wird
/// an der Stelle gemeldet und übersprungen, ohne das Ganze mit herunterzureißen.
/// </summary>
public static class Uebertragung
{
    /// <summary>Spielt einen Planstand auf ein angeschlossenes ATEM.</summary>
    public static async Task<Uebertragungsbericht> NachAtemAsync(
        IAtemClient ziel, SimulierterAtem.ArbeitsStand plan, Uebertragungsteile teile)
    {
        // The inputs are fetched before any flag check because the multiview branch below also
        // checks window sources against them. A duplicate id in the fetched list makes
        // ToDictionary throw, and that exception leaves the method instead of being recorded in
        // the report.
        var bericht = new Uebertragungsbericht();

        // Erst fragen, was der Mischer hat: nach diesem Gerät Eingänge mit einer Nummer
        // zu benennen, die es im Mischer gar nicht gibt, versuchen wir gar nicht erst.
        var vorhandene = (await ziel.FetchInputsAsync()).ToDictionary(e => e.Id);

        if (teile.HasFlag(Uebertragungsteile.Beschriftungen))
        {
            foreach (var geplant in plan.Ausstattung.Inputs)
            {
                if (!vorhandene.TryGetValue(geplant.Id, out var dort))
                {
                    bericht.Uebersprungen.Add(
                        $"Eingang {geplant.Id} „{geplant.LongName}“ — dieses Gerät hat ihn nicht");
                    continue;
                }

                // Long and short names are compared separately, so each difference becomes its own
                // call and report entry. If only the short name differs, exactly one call is sent.
                if (dort.LongName != geplant.LongName)
                    await Versuche(bericht,
                        $"Eingang {geplant.Id}: Name „{dort.LongName}“ → „{geplant.LongName}“",
                        () => ziel.SetLongNameAsync(geplant.Id, geplant.LongName));
                if (dort.ShortName != geplant.ShortName)
                    await Versuche(bericht,
                        $"Eingang {geplant.Id}: Kurzname „{dort.ShortName}“ → „{geplant.ShortName}“",
                        () => ziel.SetShortNameAsync(geplant.Id, geplant.ShortName));
            }
        }

        if (teile.HasFlag(Uebertragungsteile.Aux))
        {
            var dortAux = (await ziel.FetchAuxOutputsAsync()).ToDictionary(a => a.Id);
            foreach (var geplant in plan.Ausstattung.AuxOutputs)
            {
                if (!dortAux.TryGetValue(geplant.Id, out var dort))
                {
                    bericht.Uebersprungen.Add($"Aux {geplant.Id} — dieses Gerät hat ihn nicht");
                    continue;
                }

                // An aux output whose source already matches produces no call and no report entry.
                if (dort.SourceId != geplant.SourceId)
                    await Versuche(bericht,
                        $"Aux {geplant.Id}: Quelle {dort.SourceId} → {geplant.SourceId}",
                        () => ziel.SetAuxSourceAsync(geplant.Id, geplant.SourceId));
            }
        }

        if (teile.HasFlag(Uebertragungsteile.Multiview))
        {
            // Multiview and window numbers are zero-based here, and messages add one. Nummer 0 is
            // reported as "Multiview 1".
            var dortViews = (await ziel.FetchMultiviewsAsync()).ToDictionary(a => a.Nummer);
            foreach (var geplant in plan.Multiviews)
            {
                if (!dortViews.TryGetValue(geplant.Nummer, out var dort))
                {
                    bericht.Uebersprungen.Add(
                        $"Multiview {geplant.Nummer + 1} — dieses Gerät hat ihn nicht");
                    continue;
                }

                // If the target reports that it cannot change the layout, a differing layout is
                // left as it is and nothing is written to the report.
                if (dort.Aufteilung != geplant.Aufteilung && dort.KannAufteilungAendern)
                    await Versuche(bericht, $"Multiview {geplant.Nummer + 1}: Aufteilung",
                        () => ziel.SetMultiviewStyleAsync(geplant.Nummer, geplant.Aufteilung));

                var dortFenster = dort.Fenster.ToDictionary(f => f.Nummer);
                foreach (var fenster in geplant.Fenster)
                {
                    if (!dortFenster.TryGetValue(fenster.Nummer, out var dortF))
                    {
                        bericht.Uebersprungen.Add(
                            $"Multiview {geplant.Nummer + 1}, Fenster {fenster.Nummer + 1} — gibt es dort nicht");
                        continue;
                    }

                    // A window showing program or preview on either side keeps its source
                    // untouched. Any other source is only sent if the mixer's fetched input list
                    // contains it.
                    if (!fenster.IstProgrammOderVorschau && !dortF.IstProgrammOderVorschau &&
                        dortF.QuelleId != fenster.QuelleId)
                    {
                        if (!vorhandene.ContainsKey(fenster.QuelleId))
                            bericht.Uebersprungen.Add(
                                $"Multiview {geplant.Nummer + 1}, Fenster {fenster.Nummer + 1}: " +
                                $"Quelle {fenster.QuelleId} gibt es an diesem Mischer nicht");
                        else
                            await Versuche(bericht,
                                $"Multiview {geplant.Nummer + 1}, Fenster {fenster.Nummer + 1}: " +
                                $"Quelle → {fenster.QuelleId}",
                                () => ziel.SetMultiviewWindowSourceAsync(geplant.Nummer, fenster.Nummer, fenster.QuelleId));
                    }

                    // The three overlay switches are always sent together, so a difference in any
                    // one of them resends all three from the plan.
                    if (dort.KannEinblendungenAendern &&
                        (dortF.ZeigtBildrandmarkierungen != fenster.ZeigtBildrandmarkierungen ||
                         dortF.ZeigtPegel != fenster.ZeigtPegel ||
                         dortF.ZeigtNamen != fenster.ZeigtNamen))
                        await Versuche(bericht,
                            $"Multiview {geplant.Nummer + 1}, Fenster {fenster.Nummer + 1}: Einblendungen",
                            () => ziel.SetMultiviewWindowOverlaysAsync(geplant.Nummer, fenster.Nummer,
                                fenster.ZeigtBildrandmarkierungen, fenster.ZeigtPegel, fenster.ZeigtNamen));
                }
            }
        }

        if (teile.HasFlag(Uebertragungsteile.SuperSource))
        {
            var dortQuellen = (await ziel.FetchSuperSourcesAsync()).ToDictionary(q => q.Index);
            foreach (var geplant in plan.SuperSources)
            {
                if (!dortQuellen.ContainsKey(geplant.Index))
                {
                    bericht.Uebersprungen.Add(
                        $"SuperSource {geplant.Index + 1} — dieses Gerät hat ihn nicht");
                    continue;
                }

                // Unlike the other parts, nothing is compared here. Every planned SuperSource that
                // the target has receives all of its boxes in one call, copied field by field into
                // SuperSourceBoxSpec.
                var fenster = geplant.Boxes.Select(f => new SuperSourceBoxSpec
                {
                    Index = f.Index, Enabled = f.Enabled, InputId = f.InputId,
                    PositionX = f.PositionX, PositionY = f.PositionY, Size = f.Size,
                    Cropped = f.Cropped, CropLeft = f.CropLeft, CropRight = f.CropRight,
                    CropTop = f.CropTop, CropBottom = f.CropBottom,
                }).ToList();

                await Versuche(bericht, $"SuperSource {geplant.Index + 1}: Fenster",
                    () => ziel.ApplySuperSourceBoxesAsync(fenster,
                        geplant.FillInputId > 0 ? geplant.FillInputId : null,
                        geplant.Index));
            }
        }

        return bericht;
    }

    /// <summary>Spielt einen Planstand auf ein angeschlossenes Videohub.</summary>
    public static async Task<Uebertragungsbericht> NachVideohubAsync(
        Videohub.IVideohubClient ziel, Videohub.VideohubSnapshot plan, Uebertragungsteile teile)
    {
        var bericht = new Uebertragungsbericht();
        // The comparison uses the snapshot the client currently holds, not a fresh fetch from the
        // device.
        var dort = ziel.CurrentSnapshot;

        if (teile.HasFlag(Uebertragungsteile.Beschriftungen))
        {
            var dortEin = dort.InputLabels.ToDictionary(e => e.Index);
            foreach (var geplant in plan.InputLabels)
            {
                // Label indices are zero-based. Index 0 appears in messages as "Eingang 1".
                if (!dortEin.TryGetValue(geplant.Index, out var d))
                {
                    bericht.Uebersprungen.Add(
                        $"Eingang {geplant.Index + 1} „{geplant.Label}“ — dieses Gerät hat ihn nicht");
                    continue;
                }
                if (d.Label != geplant.Label)
                    await Versuche(bericht,
                        $"Eingang {geplant.Index + 1}: „{d.Label}“ → „{geplant.Label}“",
                        () => ziel.SetInputLabelAsync(geplant.Index, geplant.Label));
            }

            var dortAus = dort.OutputLabels.ToDictionary(a => a.Index);
            foreach (var geplant in plan.OutputLabels)
            {
                if (!dortAus.TryGetValue(geplant.Index, out var d))
                {
                    bericht.Uebersprungen.Add(
                        $"Ausgang {geplant.Index + 1} „{geplant.Label}“ — dieses Gerät hat ihn nicht");
                    continue;
                }
                if (d.Label != geplant.Label)
                    await Versuche(bericht,
                        $"Ausgang {geplant.Index + 1}: „{d.Label}“ → „{geplant.Label}“",
                        () => ziel.SetOutputLabelAsync(geplant.Index, geplant.Label));
            }
        }

        if (teile.HasFlag(Uebertragungsteile.Routing))
        {
            var dortWege = dort.Routes.ToDictionary(w => w.Output);
            // If the snapshot has no Device, the input count is 0. Every route with a non-negative
            // input is then skipped as naming a missing input, unless its output is already
            // missing.
            var eingaenge = dort.Device?.InputCount ?? 0;
            foreach (var geplant in plan.Routes)
            {
                if (!dortWege.TryGetValue(geplant.Output, out var d))
                {
                    bericht.Uebersprungen.Add(
                        $"Ausgang {geplant.Output + 1} — dieses Gerät hat ihn nicht");
                    continue;
                }
                // With InputCount 20, inputs 0 to 19 pass this check, while input 20 is skipped
                // and reported as "Eingang 21". The output check runs first, so a route with both
                // a missing output and a missing input is reported only once.
                if (geplant.Input >= eingaenge)
                {
                    bericht.Uebersprungen.Add(
                        $"Ausgang {geplant.Output + 1} → Eingang {geplant.Input + 1}: " +
                        "diesen Eingang hat das Gerät nicht");
                    continue;
                }
                // A route that already points at the planned input sends nothing.
                if (d.Input != geplant.Input)
                    await Versuche(bericht,
                        $"Ausgang {geplant.Output + 1}: Eingang {d.Input + 1} → {geplant.Input + 1}",
                        () => ziel.SetRouteAsync(geplant.Output, geplant.Input));
            }
        }

        return bericht;
    }

    /// <summary>
    /// Runs one set call and files its label into exactly one of the report's lists. The label goes
    /// into Geaendert only after the awaited call finishes without an exception. Any exception is
    /// caught and stored as the label plus its message in Probleme, so the calling loop carries on
    /// with the next item.
    /// </summary>
    private static async Task Versuche(Uebertragungsbericht bericht, string was,
        Func<Task> arbeit)
    {
        try
        {
            await arbeit();
            bericht.Geaendert.Add(was);
        }
        catch (Exception ex)
        {
            bericht.Probleme.Add($"{was} — {ex.Message}");
        }
    }
}
