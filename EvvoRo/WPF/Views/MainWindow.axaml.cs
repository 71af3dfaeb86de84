/*
 * Builds the main window from its markup, binds it to a view model, and passes the window's
 * storage provider to that view model once the window has loaded.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using EvvoRo.WPF.ViewModels;

namespace EvvoRo.WPF.Views
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

       

        /// <summary>
        /// Chains to the parameterless constructor, so the markup is loaded before the DataContext
        /// is set.
        /// </summary>
        public MainWindow(MainWindowViewModel viewModel) : this()
        {
            DataContext = viewModel;
            
            // Set up file picker after window is loaded
            this.Loaded += (s, e) =>
            {
                viewModel.SetStorageProvider(StorageProvider);
            };
        }
    }
}
