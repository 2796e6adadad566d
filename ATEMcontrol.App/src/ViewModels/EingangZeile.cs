using System;
using System.Threading.Tasks;

namespace ATEMcontrol.App.ViewModels;

/// Als Liste und als Ziel eines Ausgangs.
public class EingangZeile : VideohubPortZeile
{
    /// <summary>
    /// Adds nothing to the shared row; input rows only take the optional rename callback.
    /// </summary>
    public EingangZeile(int nummer,
        Func<VideohubPortZeile, string, Task>? namenSetzen = null)
        : base(nummer, namenSetzen)
    {
    }
}
