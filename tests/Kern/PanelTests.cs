/*
 * Encodes a button kind, a button port and a setting as panel command text, splits the text into
 * blocks with the Videohub protocol reader, and applies the blocks to an empty PanelSnapshot. The
 * snapshot must then hold one button with both values and the setting.
 */
using ATEMcontrol.Kern.Panel;
using ATEMcontrol.Kern.Videohub;

namespace ATEMcontrol.Tests.Kern;

public class PanelTests
{
    [Fact]
    public void Befehlsbloecke_werden_zurueckgelesen()
    {
        var text = PanelCommandEncoder.SetButtonKind(3, PanelButtonKind.Destination)
                   + PanelCommandEncoder.SetButtonPort(3, PanelLevel.B, 7)
                   + PanelCommandEncoder.SetSetting("Backlight", 5);

        var (bloecke, rest) = VideohubProtokollLeser.ExtractBlocks(text);
        var stand = new PanelSnapshot().Applying(bloecke);

        // An empty rest means each encoded block was complete as the reader expects it.
        Assert.Equal("", rest);
        var taste = Assert.Single(stand.Buttons);
        Assert.Equal((3, PanelButtonKind.Destination, 7), (taste.Index, taste.Kind, taste.PortB));
        Assert.Equal(5, stand.Settings.Backlight);
    }
}
