/*
 * Code-behind for the installer's main window. It forwards the close button, window dragging and
 * install-mode clicks to the MainViewModel held in DataContext. It also sets the height to 440
 * whenever the view model raises ChangeWindowHeight.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace fenvoZo.Installer
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            // DataContext must already be a MainViewModel after InitializeComponent; otherwise
            // ViewModel is null and this subscription throws.
            this.ViewModel.ChangeWindowHeight += ViewModel_ChangeWindowHeight;
        }

        private void ViewModel_ChangeWindowHeight()
        {
            this.Height = 440;
        }

        private ViewModel.MainViewModel ViewModel => this.DataContext as ViewModel.MainViewModel;

        /// <summary>
        /// Closing depends on the step. During Download the window closes only if Cancel reports
        /// success. During Install, Cancel is requested but the window stays open. Any other step
        /// closes at once.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            if (this.ViewModel.InstallStep == StepEnum.SelectFolder)
            {

            }
            else if (this.ViewModel.InstallStep == StepEnum.Download)
            {
                var feedback = this.ViewModel.Cancel();
                if (feedback.Success == false)
                {
                    return;
                }
            }
            else if (this.ViewModel.InstallStep == StepEnum.Install)
            {
                this.ViewModel.Cancel();
                return;
            }

            this.Close();
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button held down, which this MouseLeftButtonDown handler
            // guarantees.
            this.DragMove();
        }

        private void InstallModelControl_ClickEventHandel()
        {
            this.ViewModel.SelectSubItemMethod();
        }

        private void InstallMode_Click(object sender, RoutedEventArgs e)
        {
            InstallModelControl_ClickEventHandel();
        }
    }
}
