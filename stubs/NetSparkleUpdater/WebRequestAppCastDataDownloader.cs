// Stand-in for the NetSparkleUpdater package, written for this project.
namespace NetSparkleUpdater.Downloaders;

public sealed class WebRequestAppCastDataDownloader
{
    /// <summary>Returns the appcast text, or "" when it could not be fetched; the reason is dropped.</summary>
    public async Task<string> DownloadAndGetAppCastDataAsync(string url)
    {
        try
        {
            using var netz = new HttpClient();
            return await netz.GetStringAsync(url);
        }
        catch (Exception)
        {
            return "";
        }
    }
}
