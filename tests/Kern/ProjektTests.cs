/*
 * Carries input names from one simulator to another of the same model through a project that is
 * encoded as text and decoded again. A second test checks that a FourCC port code turns into a
 * port type and that its name maps back to the same type.
 */
using ATEMcontrol.Kern.Atem;
using ATEMcontrol.Kern.Projekt;
using ATEMcontrol.Kern.Simulator;

namespace ATEMcontrol.Tests.Kern;

public class ProjektTests
{
    [Fact]
    public async Task Projekt_uebertraegt_Namen_von_Simulator_zu_Simulator()
    {
        // Both simulators use the same model, so their inputs have the same ids.
        var modell = AtemModelle.Mini[4];
        var quelle = new SimulierterAtem(AtemModelle.Ausstattung(modell));
        await quelle.ConnectAsync("quelle");
        await quelle.SetLongNameAsync(1, "Pult links");
        await quelle.SetShortNameAsync(1, "PL");
        var ziel = new SimulierterAtem(AtemModelle.Ausstattung(modell));
        await ziel.ConnectAsync("ziel");
        AtemProjektBereich[] bereiche = [AtemProjektBereich.Beschriftungen];

        var projekt = await AtemProjektDienst.ErstellenAsync(quelle, modell.Name, "quelle", bereiche);
        // The transfer uses the decoded copy, so anything lost in the text form would show up as a
        // mismatch.
        var gelesen = ProjektCodierer.DecodierenAusText<AtemProjekt>(ProjektCodierer.CodierenAlsText(projekt));
        var bericht = await AtemProjektDienst.ZurueckspielenAsync(ziel, gelesen, bereiche);

        Assert.Empty(bericht.Probleme);
        static IEnumerable<(long, string, string)> Namen(IReadOnlyList<SwitcherInput> e) => e.Select(x => (x.Id, x.LongName, x.ShortName));
        // Compared as (Id, LongName, ShortName) in list order.
        Assert.Equal(Namen(await quelle.FetchInputsAsync()), Namen(await ziel.FetchInputsAsync()));
    }

    [Fact]
    public void Portart_aus_FourCC_und_Name_hin_und_zurueck()
    {
        // The four ASCII bytes are read big-endian into the number PortArtLeser expects.
        var art = PortArtLeser.Lies(System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian("mpfl"u8));

        Assert.Equal(SwitcherPortType.MediaPlayerFill, art);
        Assert.Equal("mediaPlayerFill", PortTypeNamen.VonTyp(art));
        Assert.Equal(art, PortTypeNamen.ZuTyp(PortTypeNamen.VonTyp(art)));
    }
}
