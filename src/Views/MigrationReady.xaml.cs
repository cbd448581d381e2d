/*
 * The ready-to-migrate view shares the host's single view model, and its button starts the
 * migration.
 */
using CruiseControlMigrationUI.Enums;
using CruiseControlMigrationUI.ViewModels;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace CruiseControlMigrationUI.Views
{
    public sealed partial class MigrationReady : UserControl
    {
        public MainViewModel ViewModel { get; }

        public MigrationReady()
        {
            this.InitializeComponent();
            ViewModel = App.GetService<MainViewModel>();
        }

        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            // Running shares the value 13 with StepTwo, so the active-status display shows before
            // MigrateAsync does any work.
            ViewModel.MigrationItem.Status = MigrationStatus.Running;
            await ViewModel.MigrateAsync();

        }
    }
}
