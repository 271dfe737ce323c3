/*
 * Runs a range calibration through the main window's worker loop. The button only sets
 * main.action, and calibDiap later does the work: it enters service mode, writes the present ADC
 * reading as the span point, shows the outcome and sets action back. In demo mode it reports
 * success and switches the loop to "ReadDemo" without touching the device.
 */
using System.Threading;
using System.Windows;
using System.Windows.Input;

namespace PG_411_Configurator
{
    /// <summary>
    /// Логика взаимодействия для CalibDiap.xaml
    /// </summary>
    public partial class CalibDiap : Window
    {
        MainWindow main;

        public CalibDiap(MainWindow mainWindow)
        {
            InitializeComponent();
            main = mainWindow;
            // These labels are read once, at construction, so later edits in the main window don't
            // change them.
            gasLbl.Content = "Газ: " + main.cbFormula.Text;
            concLbl.Content = "Концентрация калибровки: " + main.tbConcCal.Text + " " + main.calib.Content;
        }

        private void calibBtn_Click(object sender, RoutedEventArgs e)
        {
            resultLbl.Content = "Калибруем...";
            // The worker loop calls calibDiap() on the UI thread.
            main.action = "CalibDiapazon";
        }

        /// <summary>
        /// Калибровка диапазона по текущему АЦП
        /// </summary>
        public void calibDiap()
        {
            if (main.demoMode)
            {
                resultLbl.Content = "Калибровка выполнена успешно";
                main.action = "ReadDemo";
                return;
            }
            if (main.pg.Service())
            {
                // The 200 ms pauses around the write block the calling thread.
                Thread.Sleep(200);
                // The present ADC reading is the span point, as in MainWindow.CalibDiap.
                if (main.pg.WriteCalib((ushort)main.pg.acp[2]))
                {
                    // A write the device accepts can still report a calibration error, so only
                    // this exact no-error text counts as success.
                    if (main.pg.calibError == "Ошибок не возникло") resultLbl.Content = "Калибровка выполнена успешно";
                    else resultLbl.Content = main.pg.calibError;
                }
                else resultLbl.Content = "Не удалось выполнить калибровку\n" + MainWindow.modbus.modbusStatus;
                Thread.Sleep(200);
            }
            else resultLbl.Content = "Не удалось войти в сервисный режим";
            // Service mode is left on every path, even when entering it failed.
            main.pg.ExitService();
            // The loop goes back to polling.
            main.action = "ReadInput";
        }

        private void Minim_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void StackPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }
    }
}
