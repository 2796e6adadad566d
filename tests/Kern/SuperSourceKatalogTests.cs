/*
 * Reads the embedded preset catalog and checks that no load error occurred, that the static pack
 * has three chapter titles in this order, and that only presets in the animated pack are animated.
 */
using ATEMcontrol.Kern.SuperSource;

namespace ATEMcontrol.Tests.Kern;

public class SuperSourceKatalogTests
{
    [Fact]
    public void Katalog_kommt_aus_der_eingebetteten_Ressource()
    {
        var katalog = PresetKatalogLeser.Katalog;

        Assert.Null(PresetKatalogLeser.Fehler);
        Assert.Equal(["Zwei Fenster", "Vier Fenster", "Bild im Bild"], katalog.StaticPack!.Chapters.Select(k => k.Title));
        Assert.All(katalog.StaticPack.Chapters.SelectMany(k => k.Presets), p => Assert.False(p.IsAnimated));
        Assert.All(katalog.AnimatedPack!.Chapters.SelectMany(k => k.Presets), p => Assert.True(p.IsAnimated));
    }
}
