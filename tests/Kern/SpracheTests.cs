/*
 * Checks NachDotNetFormat: sequential %@ become {0}, {1}; %n$@ becomes {n-1}; %% becomes %; and
 * literal braces are doubled.
 */
using ATEMcontrol.Kern.Sprache;

namespace ATEMcontrol.Tests.Kern;

public class SpracheTests
{
    [Theory]
    [InlineData("%@ von %@", "{0} von {1}")]
    [InlineData("%2$@ vor %1$@", "{1} vor {0}")]
    [InlineData("100%% {fest}", "100% {{fest}}")]
    public void Platzhalter_werden_NET_Format(string vorlage, string erwartet) =>
        Assert.Equal(erwartet, Localization.NachDotNetFormat(vorlage));
}
