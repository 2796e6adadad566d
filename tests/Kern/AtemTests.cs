/*
 * Tests AtemAttrappe, which also serves as an IAtemClient, each time on a fresh instance connected
 * by Verbunden. The tests cover streaming states, resetting input names, a second connect,
 * multiview window sources, a SuperSource call without an index, and agreement of source numbers
 * with the simulator's equipment tables from AtemModelle.
 */
using ATEMcontrol.Kern.Atem;
using ATEMcontrol.Kern.Simulator;

namespace ATEMcontrol.Tests.Kern;

public class AtemTests
{
    private static async Task<AtemAttrappe> Verbunden()
    {
        var atem = new AtemAttrappe();
        // The host argument is only a label here; no test reads it back.
        await atem.ConnectAsync("test");
        return atem;
    }

    [Fact]
    public async Task Streaming_startet_nur_aus_Idle_und_kehrt_nach_Stopp_zurueck()
    {
        var atem = await Verbunden();

        await atem.StartStreamingAsync();
        Assert.Equal(MediaTransportState.Active, (await atem.FetchStreamingStatusAsync()).State);
        // Starting again while Active must throw; only Idle allows a start.
        await Assert.ThrowsAsync<AtemClientException>(atem.StartStreamingAsync);

        await atem.StopStreamingAsync();
        Assert.Equal(MediaTransportState.Idle, (await atem.FetchStreamingStatusAsync()).State);
    }

    [Fact]
    public async Task Zuruecksetzen_behaelt_die_Aux_Eingaenge()
    {
        var atem = await Verbunden();
        // Ids in order, so the reset may neither drop nor reorder any input.
        var vorher = (await atem.FetchInputsAsync()).Select(e => e.Id).ToList();

        await atem.ResetAllInputNamesAsync();

        Assert.Equal(vorher, (await atem.FetchInputsAsync()).Select(e => e.Id));
    }

    [Fact]
    public async Task Zweites_Verbinden_verdoppelt_nichts()
    {
        var atem = await Verbunden();
        var eingaenge = (await atem.FetchInputsAsync()).Count;
        var ausgaenge = (await atem.FetchAuxOutputsAsync()).Count;
        var macros = (await atem.FetchMacrosAsync()).Count;

        // A second ConnectAsync on the same instance must not add inputs, aux outputs or macros
        // again.
        await atem.ConnectAsync("test");

        Assert.Equal(eingaenge, (await atem.FetchInputsAsync()).Count);
        Assert.Equal(ausgaenge, (await atem.FetchAuxOutputsAsync()).Count);
        Assert.Equal(macros, (await atem.FetchMacrosAsync()).Count);
    }

    [Fact]
    public async Task Multiview_Kamerafenster_beginnen_mit_Kamera_1()
    {
        var atem = await Verbunden();

        // Windows at positions 2 to 9 of the first multiview must show sources 1 to 8; the first
        // two windows are not checked.
        var fenster = (await atem.FetchMultiviewsAsync())[0].Fenster;

        Assert.Equal([1L, 2, 3, 4, 5, 6, 7, 8], fenster.Skip(2).Take(8).Select(f => f.QuelleId));
    }

    [Fact]
    public async Task SuperSource_ohne_Index_trifft_den_ersten()
    {
        // Typed as IAtemClient so the call uses the interface form without a SuperSource index,
        // which must land on SuperSource 0.
        IAtemClient atem = await Verbunden();

        await atem.SetSuperSourceArtAsync(2, 2, foreground: true, preMultiplied: false);

        Assert.Equal(2, (await atem.FetchSuperSourcesAsync())[0].FillInputId);
    }

    [Fact]
    public async Task Simulator_nummeriert_Quellen_wie_die_Attrappe()
    {
        var attrappe = await Verbunden();
        var dort = await attrappe.FetchInputsAsync();
        var simuliert = AtemModelle.Ausstattung(AtemModelle.Voreinstellung).Inputs;
        // First source of the given port type; First throws if there is none.
        long Id(IEnumerable<SwitcherInput> quellen, SwitcherPortType art) => quellen.First(e => e.PortType == art).Id;

        Assert.Equal(Id(dort, SwitcherPortType.ColorBars), Id(simuliert, SwitcherPortType.ColorBars));
        var fill = Id(dort, SwitcherPortType.MediaPlayerFill);
        // MediaPlayer(1) returns the fill and cut numbers, with cut directly after fill.
        Assert.Equal((fill, fill + 1), AtemQuellennummern.MediaPlayer(1));
        // The simulator must number its first media player cut the same way as the Attrappe.
        Assert.Equal(fill + 1, Id(simuliert, SwitcherPortType.MediaPlayerCut));
    }
}
