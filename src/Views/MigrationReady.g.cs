namespace CruiseControlMigrationUI.Views
{
    public sealed partial class MigrationReady : global::Microsoft.UI.Xaml.Controls.UserControl
    {
        public global::CruiseControlMigrationUI.ViewModels.MainViewModel ViewModel { get; }

        public MigrationReady()
        {
            this.InitializeComponent();
            ViewModel = App.GetService<CruiseControlMigrationUI.ViewModels.MainViewModel>();
        }

        private async void Button_Click(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            ViewModel.MigrationItem.Status = CruiseControlMigrationUI.Enums.MigrationStatus.Running;
            await ViewModel.MigrateAsync();

        }
    }
}
