namespace ATEMcontrol.Tests.Netz;

/// <summary>Die Meldung nach einer Quittung kommt erst danach an; so lange wird gewartet, höchstens fünf Sekunden.</summary>
internal static class Warten
{
    public static async Task BisAsync(Func<bool> bedingung)
    {
        var frist = DateTime.UtcNow.AddSeconds(5);
        while (!bedingung())
        {
            Assert.True(DateTime.UtcNow < frist, "Der erwartete Stand kam nicht an.");
            await Task.Delay(10);
        }
    }
}
