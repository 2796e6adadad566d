/*
 * Constructs a window whose content is built from XAML loaded at construction.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ATEMcontrol.App.Views;

public partial class HauptFenster : Window
{
	public HauptFenster()
	{
		AvaloniaXamlLoader.Load(this);
	}
}
