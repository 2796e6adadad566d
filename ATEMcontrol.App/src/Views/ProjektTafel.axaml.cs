/*
 * Code-behind for an Avalonia user control whose layout comes entirely from its paired markup
 * file.
 */
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using ATEMcontrol.App.ViewModels;


namespace ATEMcontrol.App.Views;

public partial class ProjektTafel : UserControl
{
	public ProjektTafel()
	{
		// Loads the markup layout; named child controls exist only after this call.
		InitializeComponent();
	}
}
