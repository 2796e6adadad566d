/*
 * Holds one multiview tab's fixed number, name and select command, with an observable flag telling
 * whether this tab is the chosen one.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ATEMcontrol.App.ViewModels;

public sealed partial class MultiviewReiter(int nummer, string name, IRelayCommand waehlen) : ObservableObject
{
    public int Nummer { get; } = nummer;
    public string Name { get; } = name;
    public IRelayCommand Waehlen { get; } = waehlen;

    /// <summary>
    /// The generated property raises change notifications, so bound views update when the flag
    /// changes.
    /// </summary>
    [ObservableProperty]
    public partial bool IstGewaehlt { get; set; }
}
