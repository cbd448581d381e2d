/*
 * Takes the shared view model from the host and gives it this window's dispatcher queue before the
 * XAML and its bindings load.
 */
using CruiseControlMigrationUI.ViewModels;

using Microsoft.UI.Xaml;

namespace CruiseControlMigrationUI;

public sealed partial class MainWindow : Window
{
	public MainViewModel ViewModel { get; }

	public MainWindow()
	{
		ViewModel = App.GetService<MainViewModel>();
		ViewModel.VMDispatcher = DispatcherQueue;
		InitializeComponent();
	}
}
