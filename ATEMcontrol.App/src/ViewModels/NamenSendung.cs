using System; using System.Threading.Tasks;
namespace ATEMcontrol.App.ViewModels;

/// <summary>
/// Sendet einen Namen an den Mischer, aber nicht, wenn er dort schon steht
/// oder gerade derselbe Text unterwegs ist.
/// </summary>
internal sealed class NamenSendung
{
    /// <summary>
    /// Text of the send in flight. Null when idle, so a second click with the same text is dropped
    /// until the first send finishes.
    /// </summary>
    private string? _unterwegs;

    public async Task SendeAsync(string text, string imMischer, Func<string, Task> senden)
    {
        // Sends nothing when the device already shows the text or the same text is still being
        // sent.
        if (text == imMischer || text == _unterwegs) return;
        _unterwegs = text;
        try
        {
            await senden(text);
        }
        finally
        {
            // Cleared even if the send throws, so the same text can be retried.
            _unterwegs = null;
        }
    }
}
