/*
 * Supplies the main window's parameterless constructor, which only builds the window from its XAML
 * markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.VisualTree;
using ATEMcontrol.Kern;
using ATEMcontrol.App.ViewModels;
using CommunityToolkit.Mvvm.Input;

namespace ATEMcontrol.App.Views;

public partial class HauptFenster : Window
{
    public HauptFenster()
    {
        // Creates the controls declared in the markup, so code using named controls must run after
        // this call.
        InitializeComponent();
    }
}
