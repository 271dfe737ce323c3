/*
 * Main window of a configurator for a gas detector that is reached over a serial port through a
 * shared Modbus object. It lists ports and connects, shows live concentration, status and errors,
 * and lets the user edit, validate, write, save and load the device configuration, run
 * calibrations, read the archive and send commands. Most UI handlers do not talk to the device
 * themselves: they set the string field action, and the background loop MainThread runs the
 * matching step through pg on its next pass, usually returning action to "ReadInput". A one-second
 * DispatcherTimer raises flag_input so live values are polled about once a second while the loop
 * is idle. Edits set entries of the write array and paint borders red until a later read calls
 * DelRedBorder, and a demo mode replays pgDemo samples while a start-up service mode unlocks
 * factory fields.
 */
using Microsoft.Win32;
using LiveCharts;
using LiveCharts.Defaults;
using LiveCharts.Wpf;
using PG_411_Configurator.HW;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Serialization;

namespace PG_411_Configurator
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set while the demo runs; most loop steps then skip the port and hand over to the
        /// ReadDemo step.
        /// </summary>
        public bool demoMode;

        /// <summary>
        /// Appended to the window title in the constructor.
        /// </summary>
        readonly string versionProgramm = " v.1.315";

        /// <summary>
        /// Decided once in the constructor from the command line or the stored password date. It
        /// selects WriteService over WriteParams and ReadAll over ReadConfiguration, and it unlocks
        /// the factory fields. The constructor's layout is not re-run, so leaving service mode
        /// restarts the process (inServiceBtn_Click).
        /// </summary>
        public bool serviceMode;
        /// <summary>
        /// WriteService starts it with a fixed header and appends one line per failed item; the
        /// write counts as successful only when the text is still just the header, and the loop
        /// shows the text otherwise.
        /// </summary>
        private string message; //Запись в режиме сервиса

        private Func<double, string> YFormatter { get; set; }

        /// <summary>
        /// Bound from XAML through DataContext = this, which Window_Loaded sets; it holds the line
        /// series that Window_Loaded adds and UpdateGraph fills.
        /// </summary>
        public SeriesCollection SeriesCollection { get; set; } = new SeriesCollection();

        /// <summary>
        /// Parallel to listMolar: the gas at index i has its molar mass at the same index, and
        /// cbFormula_SelectionChanged indexes listMolar with the selected gas index. Both arrays
        /// hold 27 entries, so a new gas must go into both at the same position. Index 0 is O2,
        /// which gets fixed presets.
        /// </summary>
        public readonly string[] listGas = new string[27] { "O2", "SO2", "H2S", "HCN", "HF", "PH3", "CO", "NH3",
    "Cl2", "H2", "CO2", "C2H4O", "NO", "NO2", "O3", "CH3OH", "C2H5SH", "CH3SH", "CH2O", "HCl", "SiH4", "COCl2", "F2", "AsH3", "C2H4O2", "N2H4", "C2H8N2" };
        /// <summary>
        /// Molar masses in g/mol; for example index 6 (CO) gives 28.01, which is copied into
        /// tbMolar when CO is chosen.
        /// </summary>
        private readonly double[] listMolar = new double[27] { 32, 64.07, 34.08, 27.03, 20.01, 34, 28.01, 17.03, 70.91, 2.02, 44.01,
    44.05, 30.01, 46.01, 48, 32.04, 62.13, 48.11, 30.03, 36.46, 32.12, 98.92, 38, 77.95, 60.05, 32.05, 60.10 };

        /// <summary>
        /// Gas constant in J/(mol·K) and normal pressure in kPa. With the temperature in kelvin,
        /// gazPost * T / normalPressure is the molar volume in litres per mole that ConvertToPPM
        /// and ConvertToMGM use.
        /// </summary>
        const double gazPost = 8.3144598;
        const double normalPressure = 101.325;

        /// <summary>
        /// Modal dialog that inServiceBtn_Click shows when service mode is off.
        /// </summary>
        ServicePassword servicePassword = new ServicePassword();

        /// <summary>
        /// Changed-flags, one per group of settings, set by the TextChanged, SelectionChanged and
        /// Checked handlers: 0 serial number, 1 measuring configuration, 2 days until calibration,
        /// 3 archive period, 4 hysteresis, 5 calibration password, 6 auto calibration, 7 BIAS, 8
        /// full battery capacity. WriteService writes only flagged groups and clears each flag
        /// before its attempt. WriteParams looks only at flags 2 and 6. Any assignment to a box's
        /// Text raises TextChanged, so filling the boxes from the device sets these flags as well.
        /// </summary>
        bool[] write = new bool[9];

        /// <summary>
        /// timer_Tick sets it while action is "ReadInput", and the loop clears it before each input
        /// read. Live values are therefore read about once per one-second tick, not on every 200 ms
        /// pass.
        /// </summary>
        bool flag_input = false;
        /// <summary>
        /// Ticks on the UI thread once a second (the constructor sets the interval). The loop's
        /// ReadInput step starts it, and timer_Tick stops it once the loop thread has ended.
        /// </summary>
        DispatcherTimer TimerPoll = new System.Windows.Threading.DispatcherTimer();

        /// <summary>
        /// Index into the demo sample arrays, read at 0 to 511; the ReadDemo step advances it and
        /// wraps from 511 back to 0.
        /// </summary>
        ushort ind = 0;
        /// <summary>
        /// Name of the next step for MainThread. UI handlers write it and the loop reads it on each
        /// pass. A value with no matching case, such as "" or "UpdatePO", leaves the loop idle
        /// except for the counter refresh.
        /// </summary>
        public String action;
        /// <summary>
        /// Background thread running MainThread. ConnectBtn_Click and DemoBtn_Click create it. The
        /// Disconnect step, the demo toggle, UpdatePO_Click and CloseButton_Click end it with
        /// Thread.Abort.
        /// </summary>
        Thread mainThread;
        /// <summary>
        /// Holds the last values read from the device and the values to write. ODiag_FileOk
        /// replaces it with a deserialized instance, so any reference to the old object goes stale
        /// after a file load.
        /// </summary>
        public PG_411 pg = new PG_411();
        /// <summary>
        /// Source of the readings and settings shown while demoMode is set.
        /// </summary>
        public Demo pgDemo = new Demo();
        /// <summary>
        /// X coordinate of the next chart point; UpdateGraph increments it before adding a point,
        /// so the first point is at 1.
        /// </summary>
        double time = 0;
        LineSeries line;
        Bootloader bootloader;
        Archive archive;
        ImportManager import;
        CalibDiap calibDiap;
        Service service;
        /// <summary>
        /// cbDiscret index saved when its drop-down opens; cbDiscret_SelectionChanged compares it
        /// with the new index to decide the rescaling factor.
        /// </summary>
        int disc;
        /// <summary>
        /// cbUnit text saved when its drop-down opens; cbUnit_SelectionChanged converts from this
        /// unit.
        /// </summary>
        string unit;
        /// <summary>
        /// Static, so the process has one Modbus instance. Its tx and rx counters feed the Tx/Rx/Er
        /// labels, and its modbusStatus is appended to failure messages.
        /// </summary>
        public static Modbus modbus = new Modbus();
        /// <summary>
        /// Chooses service mode, lays out the window for that mode, fills the port list and
        /// prepares the poll timer; no port is opened here.
        /// </summary>
        public MainWindow()
        {
            // Service mode is on when the first argument is "-service" in any letter case; later
            // arguments are ignored.
            string[] args = Environment.GetCommandLineArgs();
            if (args.Length > 1) serviceMode = args[1].ToLower() == "-service";

            // A stored password date equal to today also turns service mode on when the argument
            // did not. Any other stored date shows the expiry warning and clears the date, and so
            // does a stored date combined with the argument. The unlock therefore lasts until the
            // end of that calendar day. Example: a date saved on the previous day and no argument
            // gives the warning and the reset.
            if (Properties.Settings.Default.datePassword != default(DateTime) & !serviceMode &
                Properties.Settings.Default.datePassword.Day == DateTime.Now.Day & Properties.Settings.Default.datePassword.Month == DateTime.Now.Month &
                Properties.Settings.Default.datePassword.Year == DateTime.Now.Year)
            {
                serviceMode = true;
            }
            else if (Properties.Settings.Default.datePassword != default(DateTime))
            {
                MessageBox.Show("Срок действия вашего пароля истек", "Внимание", MessageBoxButton.OK, MessageBoxImage.Warning);
                Properties.Settings.Default.datePassword = default(DateTime);
                Properties.Settings.Default.Save();
            }

            // Must run before the steps below, since every one of them touches named controls from
            // the XAML.
            InitializeComponent();
            for (int i = 0; i < write.Length; i++) write[i] = false;
            // The items follow listGas order, so cbFormula.SelectedIndex can index listMolar
            // directly.
            cbFormula.ItemsSource = listGas;
            // Outside service mode the factory fields get a dark background with white text, and
            // the service-only controls are hidden.
            if (!serviceMode)
            {
                ResetArchiveBtn.Visibility = Visibility.Hidden;
                cbDiscret.IsEnabled = false;
                tbMolar.Background = new SolidColorBrush(Color.FromRgb(64, 64, 64));
                tbDiapRW.Background = new SolidColorBrush(Color.FromRgb(64, 64, 64));
                tbADC0.Background = new SolidColorBrush(Color.FromRgb(64, 64, 64));
                tbADCD.Background = new SolidColorBrush(Color.FromRgb(64, 64, 64));
                tbZavNum.Background = new SolidColorBrush(Color.FromRgb(64, 64, 64));
                DayCalibTxt.Background = new SolidColorBrush(Color.FromRgb(64, 64, 64));
                emkostTb.Background = new SolidColorBrush(Color.FromRgb(64, 64, 64));

                tbMolar.Foreground = new SolidColorBrush(Color.FromRgb(255, 255, 255));
                tbDiapRW.Foreground = new SolidColorBrush(Color.FromRgb(255, 255, 255));
                tbADC0.Foreground = new SolidColorBrush(Color.FromRgb(255, 255, 255));
                tbADCD.Foreground = new SolidColorBrush(Color.FromRgb(255, 255, 255));
                tbZavNum.Foreground = new SolidColorBrush(Color.FromRgb(255, 255, 255));
                DayCalibTxt.Foreground = new SolidColorBrush(Color.FromRgb(255, 255, 255));
                emkostTb.Foreground = new SolidColorBrush(Color.FromRgb(255, 255, 255));

                BiasCheck.Visibility = Visibility.Hidden;
                PeriodTxt.Visibility = Visibility.Hidden;
                HystTxt.Visibility = Visibility.Hidden;
                PasswordTxt.Visibility = Visibility.Hidden;
                HystLbl.Visibility = Visibility.Hidden;
                PasswordLbl.Visibility = Visibility.Hidden;
                PeriodLbl.Visibility = Visibility.Hidden;
                periodLbl.Visibility = Visibility.Hidden;
                ServiceBtn.Visibility = Visibility.Hidden;
                inServiceBtn.Content = "Сервисный";
            }
            else
            {
                // These entries are appended after the list's XAML entries. sendCommand maps each
                // list index to one device call, so their position decides which call runs.
                cbCommand.Items.Add("Сбросить счетчик непрочитанных записей в архиве");
                cbCommand.Items.Add("Сохранить заводские настройки");
                cbCommand.Items.Add("Новая батарейка");

                // Unlocks the factory fields. cbFormula becomes editable so an unlisted formula
                // can be typed; that leaves SelectedIndex at -1 and makes the molar mass editable.
                cbFormula.IsReadOnly = false;
                tbMolar.IsReadOnly = false;
                tbDiapRW.IsReadOnly = false;
                tbMolar.IsReadOnly = false;
                tbADC0.IsReadOnly = false;
                tbADCD.IsReadOnly = false;
                tbZavNum.IsReadOnly = false;
                emkostTb.IsReadOnly = false;

                cbFormula.IsEditable = true;
                cbFormula.IsEnabled = true;
                tbMolar.IsEnabled = true;
                tbDiapRW.IsEnabled = true;
                tbADC0.IsEnabled = true;
                tbADCD.IsEnabled = true;
                tbZavNum.IsEnabled = true;
                emkostTb.IsEnabled = true;
                ServiceBtn.Visibility = Visibility.Visible;
                inServiceBtn.Content = "Выйти из сервиса";
            }



            // The version is appended to whatever title the XAML set.
            TitleForm.Content += versionProgramm;
            DemoBtn.IsEnabled = true;
            // Device controls start disabled. ReadAll enables them after the first successful
            // read, and the demo enables some of them.
            DisableDeviceControls();
            GetPorts();
            // A placeholder entry gives the selection below an item to select when no ports exist.
            if (cbPort.Items.Count < 1)
                cbPort.Items.Add("--Выберите порт--");
            cbPort.SelectedIndex = 0;
            // The tick handler only raises flag_input; the timer itself starts later, in the
            // loop's ReadInput step.
            TimerPoll.Tick += new EventHandler(timer_Tick);
            TimerPoll.Interval = new TimeSpan(0, 0, 1);
        }

        /// <summary>
        /// Left empty; set-up happens in the constructor and in Window_Loaded.
        /// </summary>
        private void Window_Initialized(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Creates the chart line on load. UpdateGraph and ConnectBtn_Click use line, so they need
        /// this handler to have run.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            line = new LineSeries
            {
                Title = "Концентрация",
                Values = new ChartValues<ObservablePoint>(),
                PointGeometrySize = 5
            };
            SeriesCollection.Add(line);


            // Formats a value with the standard "C" format string.
            YFormatter = value => value.ToString("C");
            // With the window as DataContext, XAML bindings resolve SeriesCollection and the
            // window's other public properties.
            DataContext = this;
        }

        /// <summary>
        /// Lists the serial ports again each time the list is clicked, so adapters plugged in after
        /// start-up appear.
        /// </summary>
        private void ComboBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            GetPorts();
        }

        /// <summary>
        /// Отображает список доступных портов
        /// </summary>
        private void GetPorts()
        {
            // Clearing first removes the previous names and any placeholder, so the list shows
            // only current ports.
            cbPort.Items.Clear();
            string[] portNames = System.IO.Ports.SerialPort.GetPortNames();
            foreach (var port in portNames)
            {
                cbPort.Items.Add(port);
            }
        }

        private void StackPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Dragging this panel moves the window.
            DragMove();
        }

        private void Minim_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Stops the loop thread and any running archive thread before closing. Exceptions from
            // Abort are swallowed so the window still closes.
            try
            {
                if (mainThread != null && mainThread.IsAlive)
                {
                    mainThread.Abort();
                }
                if (archive != null && archive.archiveThread != null) // закрываем поток если он был запущен
                {
                    archive.archiveThread.Abort();
                }

            }
            catch { };
            Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Shuts down the whole application, so any other window still open closes with it.
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Чтение входных регистров
        /// </summary>
        /// <returns></returns>
        private bool ReadInput()
        {
            // Reads the live input registers through pg and mirrors them on the UI thread. It
            // returns false when pg.ReadInput fails, and the loop turns that into reconnect
            // attempts (TryConnect). Each list has 16 slots, and null slots are left out of the
            // log.
            string[] statusList = new string[16];
            string[] errorList = new string[16];
            if (pg.ReadInput(ref statusList, ref errorList))
            {
                // The read runs on the loop thread. Dispatcher.Invoke marshals the display to the
                // UI thread and blocks the loop until the block has finished.
                this.Dispatcher.Invoke(() =>
                {
                    logState.Document.Blocks.Clear();
                    logState.AppendText("Статус:");
                    for (int i = 0; i < 16; i++)
                    {
                        if (statusList[i] != null)
                        {
                            logState.AppendText(Environment.NewLine + statusList[i]);
                        }
                    }
                    // The errors heading is printed whenever errorList is not null, even when all
                    // 16 entries are null.
                    if (errorList != null)
                    {
                        logState.AppendText(Environment.NewLine + Environment.NewLine + "Ошибки:");
                        for (int i = 0; i < 16; i++)
                        {
                            if (errorList[i] != null)
                            {
                                logState.AppendText(Environment.NewLine + errorList[i]);
                            }
                        }
                    }
                    TbConc.Text = pg.conc;
                    // The large label shows concMg when the unit is mg/m3 and conc otherwise,
                    // while TbConc always shows conc.
                    if (pg.unit == "мг/м3") concLbl.Content = pg.concMg;
                    else concLbl.Content = pg.conc;
                    unitLbl.Content = pg.unit;

                    // acp[2] is the reading shown as the live ADC value. acp[0] and acp[1] are the
                    // configured values that ReadConfiguration puts into tbADC0 and tbADCD.
                    TbADC.Text = Convert.ToString(pg.acp[2]);
                    TbTempCPU.Text = Convert.ToString(pg.temperature);
                    VoltageTxt.Text = pg.voltage;
                    // The battery percentage appears only when pg.newSoft is above 0, the level at
                    // which ConnectBtn_Click switches the voltage labels to capacity.
                    if (pg.newSoft > 0) batteryLbl.Content = pg.procentAKB + "%";
                    date.Text = Convert.ToString(pg.dateTime);
                });
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Чтение дискретных регистров и регистров хранения
        /// </summary>
        /// <returns></returns>
        private bool ReadAll()
        {
            // Reads the full register set, then on the UI thread fills identity, versions, date,
            // service fields, status log, checkboxes and configuration, and enables the device
            // controls. After a connect or reconnect, this is what makes the window usable. It
            // returns false when pg.ReadAll fails, and the loop then switches to TryConnect.
            string[] errorList = new string[16];
            string[] statusList = new string[16];
            if (pg.ReadAll(ref statusList, ref errorList))
            {
                this.Dispatcher.Invoke(() =>
                {
                    // The full battery capacity box is filled only when pg.newSoft is above 1, the
                    // same level at which ConnectBtn_Click makes the box visible.
                    if (pg.newSoft > 1) emkostTb.Text = pg.fullEmkostAKB;
                    // The serial number is shown with an "ER" prefix, which WriteService strips
                    // (first two characters) before converting back.
                    tbZavNum.Text = "ER" + pg.device_number;
                    tbVerPlate.Text = pg.version[0];
                    tbVerBoot.Text = pg.version[1];
                    tbVerProg.Text = pg.version[2];
                    date.Text = Convert.ToString(pg.dateTime);
                    DayCalibTxt.Text = pg.day_pover.ToString();
                    PasswordTxt.Text = pg.password.ToString();
                    HystTxt.Text = pg.hysteresis;
                    PeriodTxt.Text = pg.period_archive.ToString();
                    logState.Document.Blocks.Clear();
                    logState.AppendText("Статус:");
                    for (int i = 0; i < 16; i++)
                    {
                        if (statusList[i] != null)
                        {
                            logState.AppendText(Environment.NewLine + statusList[i]);
                        }
                    }
                    if (errorList != null)
                    {
                        logState.AppendText(Environment.NewLine + Environment.NewLine + "Ошибки:");
                        for (int i = 0; i < 16; i++)
                        {
                            if (errorList[i] != null)
                            {
                                logState.AppendText(Environment.NewLine + errorList[i]);
                            }
                        }
                    }

                    // Status slots 11 and 12 drive the BIAS and auto calibration checkboxes. When
                    // a box becomes checked, its Checked handler runs and sets write[7] or
                    // write[6].
                    if (statusList[11] != null) BiasCheck.IsChecked = true;
                    else BiasCheck.IsChecked = false;
                    if (statusList[12] != null) AutoCalibCheck.IsChecked = true;
                    else AutoCalibCheck.IsChecked = false;

                    // The pause and the configuration read run inside the UI block, so the window
                    // does not respond meanwhile. pg.ReadConfiguration fetches the holding
                    // registers, and ReadConfiguration copies them into the boxes; its own
                    // Dispatcher.Invoke runs inline because this is already the UI thread.
                    Thread.Sleep(200);
                    pg.ReadConfiguration();
                    ReadConfiguration();
                    // When slot 14 reads "Звук выключен", the Sound icon is shown. MuteBtn_Click
                    // reads that icon as sound being off and offers to turn it on.
                    if (statusList[14] == "Звук выключен") MuteImg.Source = new BitmapImage(new Uri("/img/Sound.png", UriKind.Relative));
                    else MuteImg.Source = new BitmapImage(new Uri("/img/Mute.png", UriKind.Relative));
                    TbConc.Text = pg.conc;
                    if (pg.unit == "мг/м3") concLbl.Content = pg.concMg;
                    else concLbl.Content = pg.conc;
                    unitLbl.Content = pg.unit;
                    TbADC.Text = Convert.ToString(pg.acp[2]);
                    TbTempCPU.Text = Convert.ToString(pg.temperature);
                    VoltageTxt.Text = pg.voltage;
                    if(pg.newSoft > 0) batteryLbl.Content = pg.procentAKB + "%";
                    // The port choice stays locked while connected; the Disconnect step enables it
                    // again.
                    cbPort.IsEnabled = false;
                    MuteBtn.IsEnabled = true;
                    ResetArchiveBtn.IsEnabled = true;
                    RefreshBtn.IsEnabled = true;
                    SaveConfigBtn.IsEnabled = true;
                    CalibDiapBtn.IsEnabled = true;
                    NullCalibBtn.IsEnabled = true;
                    ServiceBtn.IsEnabled = true;
                    // Demo mode cannot be started while a device is connected.
                    DemoBtn.IsEnabled = false;
                    SP_Info_o_pribore.IsEnabled = true;
                    SP_Parametrs.IsEnabled = true;
                    ReadArchiveBtn.IsEnabled = true;
                    btnRead.IsEnabled = true;
                    btnRecConfig.IsEnabled = true;
                    sendCommantBtn.IsEnabled = true;
                    cbCommand.IsEnabled = true;
                    writeDateBtn.IsEnabled = true;
                    readLabel.Visibility = Visibility.Hidden;
                });
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Чтение регистров хранения
        /// </summary>
        private void ReadConfiguration()
        {
            // Copies the values held in pg into the configuration boxes on the UI thread, then
            // clears the change markers. It is called after pg.ReadConfiguration, after writes,
            // and after a file load when no loop is running. Every Text assignment below raises
            // that box's TextChanged handler, which sets write flags and red borders; DelRedBorder
            // at the end removes the red borders.
            this.Dispatcher.Invoke(() =>
            {
                // Only the three known unit strings select an item, and any other value leaves
                // cbUnit as it was. The same holds for multiplier values other than 1, 10 and 100.
                switch (pg.unit)
                {
                    case "%об.д.": cbUnit.SelectedItem = cbUnit.Items[0]; break;
                    case "ppm": cbUnit.SelectedItem = cbUnit.Items[1]; break;
                    case "мг/м3": cbUnit.SelectedItem = cbUnit.Items[2]; break;
                }
                switch (pg.discret)
                {
                    case 1: cbDiscret.SelectedItem = cbDiscret.Items[0]; break;
                    case 10: cbDiscret.SelectedItem = cbDiscret.Items[1]; break;
                    case 100: cbDiscret.SelectedItem = cbDiscret.Items[2]; break;
                }
                cbFormula.Text = pg.formula;
                tbDiapRW.Text = pg.diap_izm;
                tbADC0.Text = Convert.ToString(pg.acp[0]);
                tbADCD.Text = Convert.ToString(pg.acp[1]);
                tbPorog1.Text = pg.porogs[0];
                tbPorog2.Text = pg.porogs[1];
                tbPorog3.Text = pg.porogs[2];
                // A leading minus is a sign flag, not a negative value: it selects entry 1 in the
                // matching sign box and is removed from the text, and WriteParams and WriteService
                // put it back when writing. Example: porogs[0] = "-19,5" shows 19,5 with sign
                // entry 1 selected.
                if (tbPorog1.Text.Contains("-"))
                {
                    cbSignalPorog1.SelectedIndex = 1;
                    tbPorog1.Text = pg.porogs[0].Replace("-", "");
                }
                else cbSignalPorog1.SelectedIndex = 0;
                if (tbPorog2.Text.Contains("-"))
                {
                    cbSignalPorog2.SelectedIndex = 1;
                    tbPorog2.Text = pg.porogs[1].Replace("-", "");
                }
                else cbSignalPorog2.SelectedIndex = 0;
                if (tbPorog3.Text.Contains("-"))
                {
                    cbSignalPorog3.SelectedIndex = 1;
                    tbPorog3.Text = pg.porogs[2].Replace("-", "");
                }
                else cbSignalPorog3.SelectedIndex = 0;
                tbConcCal.Text = pg.conc_calib;
                tbDeathZone.Text = pg.dead_zone;
                tbMolar.Text = pg.molar;
                // Pads the molar mass to two decimals with a comma separator: "32" becomes "32,00"
                // and "28,1" becomes "28,10". Longer fractions stay as they are.
                if (!tbMolar.Text.Contains(",")) tbMolar.Text += ",00";
                else if (tbMolar.Text.Split(',')[1].Length < 2) tbMolar.Text += "0";
                // Er is tx minus rx; for example tx 120 and rx 117 show Er: 3.
                TxText.Text = "Tx: " + modbus.tx;
                RxText.Text = "Rx: " + modbus.rx;
                ErText.Text = "Er: " + (modbus.tx - modbus.rx);
                // The threshold and dead-zone unit labels follow the unit selected above.
                switch (cbUnit.SelectedIndex)
                {
                    case 0:
                        porog1.Content = "%об.д.";
                        porog2.Content = "%об.д.";
                        porog3.Content = "%об.д.";
                        dead.Content = "%об.д.";
                        break;
                    case 1:
                        porog1.Content = "ppm";
                        porog2.Content = "ppm";
                        porog3.Content = "ppm";
                        dead.Content = "ppm";
                        break;
                    case 2:
                        porog1.Content = "мг/м3";
                        porog2.Content = "мг/м3";
                        porog3.Content = "мг/м3";
                        dead.Content = "мг/м3";
                        break;
                }
                // Runs last so it also clears the red borders that the TextChanged handlers set
                // during this refresh.
                DelRedBorder();
                readLabel.Visibility = Visibility.Hidden;
            });
        }

        //Отрисовка графика
        private void UpdateGraph()
        {
            time++;
            this.Dispatcher.Invoke(() =>
            {
                if (!demoMode)
                {
                    if (line.Values.Count <= 50)
                    {
                        line.Values.Add(new ObservablePoint(time, Convert.ToDouble(pg.conc)));
                    }
                    else
                    {
                        line.Values.RemoveAt(0);
                        line.Values.Add(new ObservablePoint(time, Convert.ToDouble(pg.conc)));
                    }
                }
                else
                {
                    if (line.Values.Count <= 50)
                    {
                        line.Values.Add(new ObservablePoint(time, Convert.ToDouble(pgDemo.conc[ind] / 10)));
                    }
                    else
                    {
                        line.Values.RemoveAt(0);
                        line.Values.Add(new ObservablePoint(time, Convert.ToDouble(pgDemo.conc[ind] / 10)));
                    }
                }
            });

        }

        /// <summary>
        /// Запись параметров
        /// </summary>
        /// <returns></returns>
        private bool WriteParams()
        {
            // Validates the normal-mode parameter boxes, copies them into pg and sends one
            // configuration write inside a service session. Then, if edited, it also writes the
            // days until calibration and the auto calibration state. The whole body runs on the UI
            // thread through Dispatcher.Invoke, so the window is blocked during the exchange and
            // the nested MessageBox invokes run inline. The dead-zone and threshold rejections
            // only show a message and leave ret true. action is set to "ReadInput" first, so the
            // loop returns to polling after this pass.
            bool ret = true;
            action = "ReadInput";
            this.Dispatcher.Invoke(() =>
            {
                // Every parameter box must hold a number before any parsing; a dot or a lone comma
                // gets the same message as an empty box.
                if (double.TryParse(tbPorog1.Text, out _) && double.TryParse(tbPorog2.Text, out _) &&
                    double.TryParse(tbPorog3.Text, out _) && double.TryParse(tbConcCal.Text, out _) &&
                    double.TryParse(tbDeathZone.Text, out _) && !string.IsNullOrEmpty(DayCalibTxt.Text))
                {
                    // The dead zone must be strictly below 5 % of the range: with a range of 30,
                    // 1,4 passes and 1,5 is refused.
                    if (Convert.ToDouble(tbDeathZone.Text) < (Convert.ToDouble(tbDiapRW.Text) * 0.05))
                    {
                        // A threshold at 0 is left out of the order check.
                        if (Convert.ToDouble(tbPorog1.Text) == 0 | Convert.ToDouble(tbPorog2.Text) == 0 |
                            Convert.ToDouble(tbPorog1.Text) <= Convert.ToDouble(tbPorog2.Text) |
                            (Convert.ToDouble(tbPorog1.Text) == 0 && Convert.ToDouble(tbPorog2.Text) == 0))
                        {
                            // Same rule for thresholds 2 and 3. For example, 23,5 and 0,0 pass
                            // because a zero threshold is exempt, while 23,5 followed by 20,0 is
                            // refused.
                            if (Convert.ToDouble(tbPorog2.Text) == 0 | Convert.ToDouble(tbPorog3.Text) == 0 |
                            Convert.ToDouble(tbPorog2.Text) <= Convert.ToDouble(tbPorog3.Text) |
                            (Convert.ToDouble(tbPorog3.Text) == 0 && Convert.ToDouble(tbPorog2.Text) == 0))
                            {
                                // For mg/m3, the range is converted to ppm at the displayed CPU
                                // temperature, and the calibration concentration must lie between
                                // 25 % and 75 % of that value. Outside that band the method
                                // returns false without a message. Example: a range converting to
                                // 100 ppm accepts 25 to 75.
                                if (cbUnit.SelectedIndex == 2)
                                {
                                    if ((ConvertToPPM(Convert.ToDouble(tbDiapRW.Text), Convert.ToInt16(TbTempCPU.Text), Convert.ToDouble(tbMolar.Text)) * 0.25 > Convert.ToDouble(tbConcCal.Text)) |
                                        ConvertToPPM(Convert.ToDouble(tbDiapRW.Text), Convert.ToInt16(TbTempCPU.Text), Convert.ToDouble(tbMolar.Text)) * 0.75 < Convert.ToDouble(tbConcCal.Text))
                                    {
                                        ret = false;
                                        return;
                                    }
                                }

                                // Only the unit, thresholds, calibration concentration and dead
                                // zone come from the boxes. The formula, range, molar mass and ADC
                                // values keep whatever pg already holds.
                                switch (cbUnit.SelectedIndex)
                                {
                                    case 0: pg.unit = "%об.д."; break;
                                    case 1: pg.unit = "ppm"; break;
                                    case 2: pg.unit = "мг/м3"; break;
                                }
                                // Sign entry 1 prefixes the stored threshold with a minus, the
                                // form that ReadConfiguration decodes.
                                if (cbSignalPorog1.SelectedIndex == 1) pg.porogs[0] = "-" + tbPorog1.Text;
                                else pg.porogs[0] = tbPorog1.Text;
                                if (cbSignalPorog2.SelectedIndex == 1) pg.porogs[1] = "-" + tbPorog2.Text;
                                else pg.porogs[1] = tbPorog2.Text;
                                if (cbSignalPorog3.SelectedIndex == 1) pg.porogs[2] = "-" + tbPorog3.Text;
                                else pg.porogs[2] = tbPorog3.Text;
                                pg.conc_calib = tbConcCal.Text;
                                pg.dead_zone = tbDeathZone.Text;

                                // The configuration write is wrapped in a service session (enter,
                                // write, exit) with 200 ms pauses between requests.
                                if (!pg.Service())
                                {
                                    Application.Current.Dispatcher.Invoke(() =>
                                        MessageBox.Show("Не удалось войти в сервисный режим", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error));
                                    ret = false;
                                }
                                else
                                {
                                    Thread.Sleep(200);
                                    // A value that does not fit its register is refused like a
                                    // failed write.
                                    bool written = false;
                                    try
                                    {
                                        written = pg.WriteConfiguration();
                                    }
                                    catch (FormatException) { }
                                    if (written)
                                    {
                                        // The days until calibration are written only when edited
                                        // (write[2]), and the flag is cleared before the attempt.
                                        if (write[2])
                                        {
                                            write[2] = false;
                                            Thread.Sleep(200);
                                            pg.day_pover = Convert.ToUInt16(DayCalibTxt.Text);
                                            if (!pg.WriteDayPover())
                                            {
                                                Application.Current.Dispatcher.Invoke(() =>
                                                    MessageBox.Show("Не удалось записать количество дней до калибровки.\n" + modbus.modbusStatus,
                                                    "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error));
                                                ret = false;
                                                return;
                                            }
                                        }
                                        // When the auto calibration box was changed (write[6]),
                                        // its state is sent after the configuration, and the
                                        // success message waits for that step. Otherwise the
                                        // success message follows the configuration write alone.
                                        if (write[6])
                                        {
                                            Thread.Sleep(200);
                                            if (AutoCalibCheck.IsChecked.Value)
                                            {
                                                if (pg.Autocaliz_On()) Application.Current.Dispatcher.Invoke(() =>
                                                    MessageBox.Show("Параметры записаны успешно!"));
                                                else Application.Current.Dispatcher.Invoke(() =>
                                                    MessageBox.Show("Не удалось включить автокалибровку.\n" + modbus.modbusStatus,
                                                    "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error));
                                            }
                                            else
                                            {
                                                if (pg.AutoCaliz_Off()) Application.Current.Dispatcher.Invoke(() =>
                                                    MessageBox.Show("Параметры записаны успешно!"));
                                                else Application.Current.Dispatcher.Invoke(() =>
                                                    MessageBox.Show("Не удалось выключить автокалибровку.\n" + modbus.modbusStatus,
                                                    "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error));
                                            }
                                            write[6] = false;
                                        }
                                        else Application.Current.Dispatcher.Invoke(() =>
                                            MessageBox.Show("Параметры записаны успешно!"));
                                    }
                                    else
                                    {
                                        Application.Current.Dispatcher.Invoke(() =>
                                            MessageBox.Show("Не удалось записать параметры.\n" + modbus.modbusStatus, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error));
                                        // The device did not take the configuration.
                                        ret = false;
                                    }
                                    // The session is closed after the configuration write, whether
                                    // it succeeded or failed.
                                    Thread.Sleep(200);
                                    pg.ExitService();
                                }
                            }
                            else Application.Current.Dispatcher.Invoke(() =>
                                MessageBox.Show("Порог 3 должен быть больше порога 2", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error));
                        }
                        else Application.Current.Dispatcher.Invoke(() =>
                            MessageBox.Show("Порог 2 должен быть больше порога 1", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error));
                    }
                    else Application.Current.Dispatcher.Invoke(() =>
                        MessageBox.Show("Мертвая зона должна быть не более 5% диапазона измерения",
                        "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error));
                }
                else
                {
                    Application.Current.Dispatcher.Invoke(() =>
                        MessageBox.Show("Заполните все поля параметров прибора", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error));
                    ret = false;
                }
            });
            return ret;
        }

        /// <summary>
        /// Zero calibration, run on the UI thread from the loop's Calib0 step. It asks for
        /// confirmation when the stored zero ADC (acp[0]) and the live reading (acp[2]) differ by
        /// 200 or more. Example: 1000 and 1250 differ by 250 and prompt, while 1000 and 1150 do
        /// not. Declining sends the loop to ReadAll. Otherwise it calibrates inside a service
        /// session and sets action to ReadConfiguration so the new values are read back. In demo
        /// mode it only resumes the demo.
        /// </summary>
        private void Calib0()
        {
            if (!demoMode)
            {
                if (Math.Abs(pg.acp[0] - pg.acp[2]) >= 200)
                {
                    MessageBoxResult answer = MessageBox.Show(
                        "Разница в АЦП более 200\nУбедитесь, что не подаете газ\nВыполнить калибровку?", "Внимание", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (answer == MessageBoxResult.No)
                    {
                        action = "ReadAll";
                        return;
                    }
                }
                if (!pg.Service())
                {
                    MessageBox.Show("Не удалось войти в сервисный режим");
                }
                else
                {
                    Thread.Sleep(200);

                    // Service mode uses a separate zero calibration call; on failure,
                    // pg.calibError supplies the reason shown.
                    if (serviceMode)
                    {
                        if (!pg.WriteCalib0Service())
                            MessageBox.Show("Не удалось выполнить калибровку\n" + pg.calibError);
                    }
                    else
                    {
                        if (!pg.WriteCalib(0))
                            MessageBox.Show("Не удалось выполнить калибровку\n" + pg.calibError);
                    }

                    Thread.Sleep(200);
                    pg.ExitService();
                }
                action = "ReadConfiguration";
            }
            else
            {
                action = "ReadDemo";
            }
        }

        /// <summary>
        /// Выключить/включить звуковой сигнал
        /// </summary>
        /// <returns></returns>
        private bool Mute()
        {
            // Reads holding register 7 with Modbus function code 3 and uses bit 14 to choose the
            // direction. With the bit clear, it sends the mute command and shows the Sound icon;
            // with the bit set, it sends the sound-on command and shows the Mute icon. It runs on
            // the loop thread, so the icon and tooltip changes go through the dispatcher.
            ushort[] alarms = new ushort[1];
            modbus.SendFc3Ushort(pg.modbus_address, 7, 1, ref alarms);
            Thread.Sleep(200);
            // BitConverter returns the bytes in machine byte order. On a little-endian machine,
            // BitArray index 14 is bit 14 of the register value, which 0x4000 sets.
            byte[] alarmBytes = BitConverter.GetBytes(alarms[0]); //преобразование значения в массив байт
            BitArray bits = new BitArray(alarmBytes);  //представление значения в массиве битов
            if (!bits[14])
            {
                if (pg.Mute())
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        MuteImg.Source = new BitmapImage(new Uri("/img/Sound.png", UriKind.Relative));
                        MuteBtn.ToolTip = "Включить звук";
                    });
                    return true;
                }
                else
                {
                    Application.Current.Dispatcher.Invoke(() =>
                        MessageBox.Show("Не удалось выключить звук", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error));
                    return false;
                }
            }
            else
            {
                if (pg.Sound())
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        MuteImg.Source = new BitmapImage(new Uri("/img/Mute.png", UriKind.Relative));
                        MuteBtn.ToolTip = "Выключить звук";
                    });
                    return true;
                }
                else
                {
                    Application.Current.Dispatcher.Invoke(() =>
                        MessageBox.Show("Не удалось включить звук", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error));
                    return false;
                }
            }
        }

        /// <summary>
        /// Converts mg/m3 to ppm at a temperature in °C: ppm = mg/m3 × (R × T / P) / M with T =
        /// temp + 273. Example: 10 mg/m3 of O2 (M 32) at 20 °C gives 8.3144598 × 293 / 101.325 ≈
        /// 24.043, and 10 × 24.043 / 32 ≈ 7.51. The result is rounded to as many decimals as the
        /// cbDiscret index (0, 1 or 2). Because that reads a WPF control, the method must run on
        /// the UI thread.
        /// </summary>
        private double ConvertToPPM(double mgm, short temp, double molarM)
        {
            temp += 273;
            double ppm = (mgm * (gazPost * temp / normalPressure)) / molarM;
            ppm = Math.Round(ppm, cbDiscret.SelectedIndex);
            return ppm;
        }

        /// <summary>
        /// Inverse of ConvertToPPM: mg/m3 = M × ppm / (R × T / P). Example: 100 ppm of O2 at 20 °C
        /// gives 32 × 100 / 24.043 ≈ 133.1 with cbDiscret index 1, or 133 with index 0.
        /// </summary>
        private double ConvertToMGM(double ppm, short temp, double molarM)
        {
            temp += 273;
            double mgm = (molarM * ppm) / (gazPost * temp / normalPressure);
            mgm = Math.Round(mgm, cbDiscret.SelectedIndex);
            return mgm;
        }

        /// <summary>
        /// Endless loop of the background thread. Each pass runs the step named by action,
        /// refreshes the Tx/Rx/Er labels and sleeps 200 ms. There is no exit condition; the loop
        /// ends only through Thread.Abort. Steps that touch controls or show dialogs use
        /// Dispatcher.Invoke and block the loop until the UI thread finishes. Several steps
        /// (ReadArchive, SendCommand, ResetArchive, CalibDiapDirect, TryConnect) also exchange data
        /// with the device from inside that UI block.
        /// </summary>
        public void MainThread()
        {
            while (true)
            {
                switch (action)
                {
                    // Full read after a connect, reconnect or refresh. Success returns to polling;
                    // failure starts reconnect attempts.
                    case "ReadAll":
                        if (ReadAll())
                        {
                            UpdateGraph();
                            action = "ReadInput";
                            this.Dispatcher.Invoke(() =>
                            {
                                reconLabel.Visibility = Visibility.Hidden;
                                readLabel.Visibility = Visibility.Hidden;
                                DelRedBorder();
                            });
                        }
                        else
                            action = "TryConnect";
                        break;
                    // Idle polling state. The timer is started here on first use, each tick allows
                    // one input read, and a failed read starts reconnect attempts.
                    case "ReadInput":
                        if (!TimerPoll.IsEnabled)
                            TimerPoll.Start();
                        if (flag_input)
                        {
                            flag_input = false;
                            if (ReadInput())
                                UpdateGraph();
                            else
                                action = "TryConnect";
                        }
                        break;
                    // btnRecConfig_Click chooses between this step and WriteService. WriteParams
                    // sets action to ReadInput itself, so this step only re-reads the
                    // configuration after a successful write.
                    case "WriteParams":
                        if (WriteParams())
                        {
                            Thread.Sleep(200);
                            pg.ReadConfiguration();
                            ReadConfiguration();
                        }
                        break;
                    // Span calibration from the buttons outside the CalibDiap window, run from the
                    // loop so that polling does not share the port with it.
                    case "CalibDiapDirect":
                        Application.Current.Dispatcher.Invoke(() => CalibDiap());
                        action = "ReadInput";
                        break;
                    // Calib0 picks the next step itself: ReadAll, ReadConfiguration or ReadDemo.
                    case "Calib0":
                        Application.Current.Dispatcher.Invoke(() => Calib0());
                        Application.Current.Dispatcher.Invoke(() => readLabel.Visibility = Visibility.Hidden);
                        break;
                    // No calibration happens in this step; it hides the busy label and refreshes
                    // with ReadAll, or resumes the demo.
                    case "CalibDiap":
                        if (!demoMode)
                        {
                            Application.Current.Dispatcher.Invoke(() => readLabel.Visibility = Visibility.Hidden);
                            action = "ReadAll";
                        }
                        else
                        {
                            Application.Current.Dispatcher.Invoke(() => readLabel.Visibility = Visibility.Hidden);
                            action = "ReadDemo";
                        }
                        break;
                    // The save dialog runs on the UI thread, and sfd_FileOk writes pg to the
                    // chosen file. The proposed name is the device number, an underscore, the
                    // current time as dd-MM-yyyy_HH-mm, and the .cfxml extension.
                    case "SaveConfig":
                        this.Dispatcher.Invoke(() =>
                        {
                            SaveFileDialog sfd = new SaveFileDialog();
                            sfd.Filter = "*.cfxml|*.cfxml";
                            sfd.FileOk += new System.ComponentModel.CancelEventHandler(sfd_FileOk);
                            sfd.FileName = pg.device_number.ToString() + "_" + DateTime.Now.ToString("dd-MM-yyyy_HH-mm") + ".cfxml";
                            sfd.ShowDialog();
                        });
                        if (!demoMode) action = "ReadInput";
                        else action = "ReadDemo";
                        break;
                    case "OpenConfig":
                        // The next step is set before the dialog opens, because ODiag_FileOk may
                        // open the import window modally and hold this Invoke for as long as that
                        // window is open.
                        if (demoMode) action = "ReadDemo";
                        else action = "ReadInput";
                        // The dialog runs on the UI thread, as for SaveConfig.
                        this.Dispatcher.Invoke(() =>
                        {
                            OpenFileDialog ODiag = new OpenFileDialog();
                            ODiag.Filter = "*.cfxml|*.cfxml";
                            ODiag.FileOk += new System.ComponentModel.CancelEventHandler(ODiag_FileOk);
                            ODiag.ShowDialog();
                        });
                        break;
                    // Reads only the holding registers and refreshes the boxes, without the
                    // status, identity and enabling work that ReadAll does.
                    case "ReadConfiguration":
                        pg.ReadConfiguration();
                        ReadConfiguration();
                        this.Dispatcher.Invoke(() => readLabel.Visibility = Visibility.Hidden);
                        action = "ReadInput";
                        break;
                    // action is cleared first so the loop idles. The archive counters and records
                    // are then read on the UI thread, and the port is closed before the Archive
                    // window opens modally; nothing in this step resumes polling.
                    case "ReadArchive":
                        action = "";
                        this.Dispatcher.Invoke(() =>
                        {
                            if (!demoMode)
                            {
                                pg.ReadCountArchive();
                                Thread.Sleep(200);
                                pg.ReadCountUnreadArchive();
                                Thread.Sleep(200);
                                pg.Archive();
                                pg.ClosePort();
                            }
                            archive = new Archive(this);
                            archive.ShowDialog();
                        });
                        break;
                    // With a device, Mute reads the current state and toggles it. In demo mode,
                    // the busy label text set by MuteBtn_Click decides: text containing "Включаем"
                    // shows the Mute icon and clears the log, and anything else shows the Sound
                    // icon and logs that sound is off.
                    case "Mute":
                        if (!demoMode)
                        {
                            Mute();
                            action = "ReadInput";
                        }
                        else
                        {
                            this.Dispatcher.Invoke(() =>
                            {
                                if (readLabel.Content.ToString().Contains("Включаем"))
                                {
                                    MuteImg.Source = new BitmapImage(new Uri("img/Mute.png", UriKind.Relative));
                                    MuteBtn.ToolTip = "Выключить звук";
                                    logState.Document.Blocks.Clear();
                                }
                                else
                                {
                                    MuteImg.Source = new BitmapImage(new Uri("/img/Sound.png", UriKind.Relative));
                                    MuteBtn.ToolTip = "Включить звук";
                                    logState.AppendText("Звук выключен\n");
                                }
                            });
                            action = "ReadDemo";
                        }
                        this.Dispatcher.Invoke(() => readLabel.Visibility = Visibility.Hidden);
                        break;
                    // Runs on the UI thread. The loop thread is aborted from there while it waits
                    // on this Invoke, the port is closed, and the window returns to its
                    // disconnected layout; any exception inside is swallowed.
                    case "Disconnect":
                        this.Dispatcher.Invoke(() =>
                        {
                            try
                            {
                                if (mainThread.IsAlive) mainThread.Abort();
                                pg.ClosePort();
                                cbPort.IsEnabled = true;
                                DemoBtn.IsEnabled = true;
                                reconLabel.Visibility = Visibility.Hidden;
                                DisableDeviceControls();
                                ConnectImg.Source = new BitmapImage(new Uri("/img/Connect.png", UriKind.Relative));
                                ConnectBtn.ToolTip = "Подключиться";
                            }
                            catch { }
                        });
                        break;
                    // Shows the lost-link notice and disables the device controls, then tries
                    // identification on the UI thread. On success the loop does a full read;
                    // otherwise action stays TryConnect, so the attempt repeats on the next pass.
                    case "TryConnect":
                        this.Dispatcher.Invoke(() =>
                        {
                            reconLabel.Visibility = Visibility.Visible;
                            reconLabel.Content = "Связь с прибором потеряна\nПовторное подключение...";
                            reconLabel.Foreground = System.Windows.Media.Brushes.Red;
                            DisableDeviceControls();
                            OpenConfigBtn.IsEnabled = false;
                        });
                        this.Dispatcher.Invoke(() =>
                        {
                            if (pg.Identification())
                            {
                                OpenConfigBtn.IsEnabled = true;
                                reconLabel.Content = "Связь восстановлена\nЧтение данных...";
                                reconLabel.Foreground = System.Windows.Media.Brushes.Green;
                                action = "ReadAll";
                            }
                        });
                        break;
                    // sendCommand runs on the UI thread and its result is not used; pg.ExitService
                    // is called after it whatever the outcome.
                    case "SendCommand":
                        this.Dispatcher.Invoke(() =>
                        {
                            if (!demoMode)
                            {
                                sendCommand();
                                action = "ReadInput";
                            }
                            else
                            {
                                action = "ReadDemo";
                            }
                            pg.ExitService();
                            readLabel.Visibility = Visibility.Hidden;
                        });

                        break;
                    // Writes the PC clock to the device. In demo mode it only shows the PC time
                    // after a 500 ms pause.
                    case "WriteDate":
                        if (!demoMode)
                        {
                            pg.dateTime = DateTime.Now;
                            pg.WriteDate();
                            action = "ReadInput";
                        }
                        else
                        {
                            this.Dispatcher.Invoke(() =>
                            {
                                Thread.Sleep(500);
                                date.Text = Convert.ToString(DateTime.Now);
                            });
                        }
                        this.Dispatcher.Invoke(() => readLabel.Visibility = Visibility.Hidden);
                        break;
                    // Opens the Service window without blocking and leaves the loop idle with an
                    // empty action.
                    case "Linear":
                        this.Dispatcher.Invoke(() =>
                        {
                            service = new Service(this);
                            service.Show();
                            action = "";
                        }
                        );
                        break;
                    // Shows one demo sample per pass (concentration divided by 10, the ADC value,
                    // and temperature divided by 100), then advances ind. The 400 ms here plus the
                    // 200 ms at the end of the pass give about 600 ms per sample, so the 512
                    // samples repeat roughly every five minutes.
                    case "ReadDemo":
                        UpdateGraph();
                        this.Dispatcher.Invoke(() =>
                        {
                            TbConc.Text = Convert.ToString(pgDemo.conc[ind] / 10);
                            TbADC.Text = Convert.ToString(pgDemo.acpTek[ind]);
                            TbTempCPU.Text = Convert.ToString(pgDemo.temperature[ind] / 100);
                            readLabel.Visibility = Visibility.Hidden;
                        });
                        if (ind < 511) ind++;
                        else ind = 0;
                        Thread.Sleep(400);
                        break;
                    // Calls calibDiap.calibDiap() on the UI thread. calibDiap is the window that
                    // CalibDiapBtn_Click creates, so it must exist before action is set to this
                    // value.
                    case "CalibDiapazon":
                        this.Dispatcher.Invoke(() =>
                        {
                            calibDiap.calibDiap();
                        }
                        );
                        break;
                    // Resets the archive on the UI thread, shows an error if the device refuses,
                    // and resumes polling. In demo mode it only waits 200 ms.
                    case "ResetArchive":
                        this.Dispatcher.Invoke(() =>
                        {
                            if (!demoMode)
                            {
                                if (!pg.ResetArchive())
                                    MessageBox.Show("Не удалось обнулить архив", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                                readLabel.Visibility = Visibility.Hidden;
                                action = "ReadInput";
                            }
                            else
                            {
                                Thread.Sleep(200);
                                readLabel.Visibility = Visibility.Hidden;
                                action = "ReadDemo";
                            }
                        });
                        break;
                    // WriteService writes the flagged service items. On success the values are
                    // re-read with ReadAll (its result is not checked); on failure the collected
                    // list of failed items is shown. Polling resumes either way.
                    case "WriteService":
                        if (WriteService())
                        {
                            Thread.Sleep(200);
                            ReadAll();
                        }
                        else
                        {
                            this.Dispatcher.Invoke(() =>
                            {
                                MessageBox.Show(message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                                readLabel.Visibility = Visibility.Hidden;
                            });
                        }
                        action = "ReadInput";
                        break;
                }
                // The counters are refreshed after every pass, idle passes included.
                this.Dispatcher.Invoke(() =>
                {
                    TxText.Text = "Tx: " + modbus.tx;
                    RxText.Text = "Rx: " + modbus.rx;
                    ErText.Text = "Er: " + (modbus.tx - modbus.rx);
                });
                // Sets the pace of the loop: at least 200 ms between passes.
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Writes each flagged group of service settings inside one service session on the UI
        /// thread, in a fixed order: serial number, configuration followed by a save, days until
        /// calibration, archive period, hysteresis, password, auto calibration, BIAS and battery
        /// capacity. Each flag is cleared before its attempt, so a failed group is not retried
        /// until it is edited again. Failures, including conversion errors caught locally, append a
        /// line to message.
        /// </summary>
        private bool WriteService()
        {
            message = "Не удалось записать:";
            this.Dispatcher.Invoke(() =>
            {
                if (write != null)
                {
                    pg.Service();
                    Thread.Sleep(200);
                    if (write[0])
                    {
                        write[0] = false;
                        try
                        {
                            // Removes the first two characters (the "ER" prefix that ReadAll adds)
                            // and parses the rest as a 32-bit unsigned number. Non-digits, or a
                            // value above 4294967295, land in the catch. Example: "ER1234" sends
                            // 1234.
                            pg.device_number = Convert.ToUInt32(tbZavNum.Text.Remove(0, 2));
                            if (!pg.WriteDeviceNumber()) message += "\nзаводской номер";
                            Thread.Sleep(200);
                        }
                        catch { message += "\nзаводской номер(слишком большое значение)"; }
                    }
                    if (write[1])
                    {
                        write[1] = false;
                        // Unlike WriteParams, the service write takes every configuration box,
                        // including formula, multiplier, range, molar mass and both ADC values.
                        pg.conc_calib = tbConcCal.Text;
                        pg.formula = cbFormula.Text;
                        // Index to multiplier: 0 → 1, 1 → 10, 2 → 100, the reverse of the mapping
                        // in ReadConfiguration.
                        switch (cbDiscret.SelectedIndex)
                        {
                            case 0: pg.discret = 1; break;
                            case 1: pg.discret = 10; break;
                            case 2: pg.discret = 100; break;
                        }
                        switch (cbUnit.SelectedIndex)
                        {
                            case 0: pg.unit = "%об.д."; break;
                            case 1: pg.unit = "ppm"; break;
                            case 2: pg.unit = "мг/м3"; break;
                        }
                        pg.molar = tbMolar.Text;
                        pg.diap_izm = tbDiapRW.Text;
                        pg.dead_zone = tbDeathZone.Text;
                        if (cbSignalPorog1.SelectedIndex == 1) pg.porogs[0] = "-" + tbPorog1.Text;
                        else pg.porogs[0] = tbPorog1.Text;
                        if (cbSignalPorog2.SelectedIndex == 1) pg.porogs[1] = "-" + tbPorog2.Text;
                        else pg.porogs[1] = tbPorog2.Text;
                        if (cbSignalPorog3.SelectedIndex == 1) pg.porogs[2] = "-" + tbPorog3.Text;
                        else pg.porogs[2] = tbPorog3.Text;
                        // An empty box or a value that does not fit its register lands in the
                        // catch, like the serial number above.
                        try
                        {
                            pg.acp[0] = Convert.ToInt16(tbADC0.Text);
                            pg.acp[1] = Convert.ToInt16(tbADCD.Text);
                            // pg.Save is sent only after the configuration write succeeds.
                            if (pg.WriteConfiguration())
                            {
                                Thread.Sleep(200);
                                pg.Save();
                            }
                            else message += "\nконфигурацию";
                        }
                        catch { message += "\nконфигурацию"; }
                        Thread.Sleep(200);
                    }
                    if (write[2])
                    {
                        write[2] = false;
                        try
                        {
                            // The days are a 16-bit unsigned value (0 to 65535), and DayCalibTxt
                            // input allows at most four digits, so they always fit.
                            pg.day_pover = Convert.ToUInt16(DayCalibTxt.Text);
                            if (!pg.WriteDayPover()) message += "\nдней до калибровки";
                        }
                        catch { message += "\nдней до калибровки"; }
                        Thread.Sleep(200);
                    }
                    if (write[3])
                    {
                        write[3] = false;
                        try
                        {
                            // The period box accepts up to five digits, so a typed 70000 fails the
                            // 16-bit conversion and lands in the catch.
                            pg.period_archive = Convert.ToUInt16(PeriodTxt.Text);
                            if (!pg.WritePeriodArchive()) message += "\nпериодичность записи в архив";
                        }
                        catch { message += "\nпериодичность записи в архив"; }
                        Thread.Sleep(200);
                    }
                    if (write[4])
                    {
                        write[4] = false;
                        pg.hysteresis = HystTxt.Text;
                        try
                        {
                            if (!pg.WriteHysteresis()) message += "\nгистерезис";
                        }
                        catch { message += "\nгистерезис"; }
                        Thread.Sleep(200);
                    }
                    if (write[5])
                    {
                        write[5] = false;
                        try
                        {
                            // Same 16-bit limit as the period: five digits are accepted on input,
                            // so values above 65535 end in the catch.
                            pg.password = Convert.ToUInt16(PasswordTxt.Text);
                            if (!pg.WritePassword()) message += "\nпароль калибровки";
                        }
                        catch { message += "\nпароль калибровки"; }
                        Thread.Sleep(200);
                    }
                    if (write[6])
                    {
                        write[6] = false;
                        // The checkbox state at write time decides between the on and off command.
                        if (AutoCalibCheck.IsChecked.Value)
                        {
                            if (!pg.Autocaliz_On()) message += "\nвыключение автокалибровки нуля";
                        }
                        else
                        {
                            if (!pg.AutoCaliz_Off()) message += "\nвключение автокалибровки нуля";
                        }
                        Thread.Sleep(200);
                    }

                    if (write[7])
                    {
                        write[7] = false;
                        if (BiasCheck.IsChecked.Value)
                        {
                            if (!pg.Bias_ON()) message += "\nвыключение BIAS";
                        }
                        else
                        {
                            if (!pg.Bias_OFF()) message += "\nвключение BIAS";
                        }
                        Thread.Sleep(200);
                    }

                    if (write[8])
                    {
                        write[8] = false;
                        pg.fullEmkostAKB = emkostTb.Text;
                        try
                        {
                            if (!pg.WriteEmkost()) message += "\nполная емкость батарейки";
                        }
                        catch { message += "\nполная емкость батарейки"; }
                        Thread.Sleep(200);
                    }

                    pg.ExitService();
                }
            });
            // Success means no failure line was appended to the header.
            if (message == "Не удалось записать:") return true;
            else return false;
        }

        private void ResetArchive()
        {

        }

        /// <summary>
        /// Калибровка диапазона
        /// </summary>
        private void CalibDiap()
        {
            // Span calibration run on the UI thread. It refuses while the status log contains
            // "схемы", "сенсора" or "АЦП", so it depends on the last ReadInput or ReadAll having
            // filled logState. Otherwise it sends the calibration inside a service session: the
            // fixed argument 209 for O2, or the live reading acp[2] cast to ushort for other
            // gases, where a negative reading wraps (-5 becomes 65531). Success is reported only
            // when pg.calibError equals "Ошибок не возникло".
            string log = new System.Windows.Documents.TextRange(logState.Document.ContentStart, logState.Document.ContentEnd).Text;
            if (log.Contains("схемы") | log.Contains("сенсора") | log.Contains("АЦП"))
            {
                MessageBox.Show("При данных ошибках выполнять калибровку запрещено", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                if (pg.Service())
                {
                    Thread.Sleep(200);
                    if (cbFormula.Text == "O2")
                    {
                        if (pg.WriteCalib(209))
                        {
                            if (pg.calibError == "Ошибок не возникло") MessageBox.Show("Калибровка выполнена успешно");
                            else MessageBox.Show(pg.calibError, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                            Thread.Sleep(200);
                        }
                        else MessageBox.Show("Не удалось выполнить калибровку", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    else
                    {
                        if (pg.WriteCalib((ushort)pg.acp[2]))
                        {
                            if (pg.calibError == "Ошибок не возникло") MessageBox.Show("Калибровка выполнена успешно");
                            else MessageBox.Show(pg.calibError, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                            Thread.Sleep(200);
                        }
                        else MessageBox.Show("Не удалось выполнить калибровку", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    }

                }
                else MessageBox.Show("Не удалось войти в сервисный режим", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                // Once the log check passes, the session is closed on every path, including when
                // entering service mode failed.
                pg.ExitService();
            }
            // Reached from the loop's "CalibDiapDirect" step; the whole calibration runs on the UI
            // thread with the window blocked.
            readLabel.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Функционал выпадающего списка команды
        /// </summary>
        /// <returns></returns>
        private bool sendCommand()
        {
            // Maps the selected command index to one device call. With no selection (-1), or an
            // index above 6, nothing is sent except the final ExitService. A failed call returns
            // false at once without reaching the ExitService below; the loop's SendCommand step
            // calls ExitService afterwards anyway.
            switch (cbCommand.SelectedIndex)
            {
                case 0:
                    if (!pg.ExitService()) return false;
                    break;
                case 1:
                    if (!pg.MotoCL()) return false;
                    break;
                case 2:
                    if (!pg.IrOff()) return false;
                    break;
                // After the call, everything is re-read with ReadAll so the boxes show the device
                // state.
                case 3:
                    if (!pg.Default()) return false;
                    Thread.Sleep(200);
                    ReadAll();
                    break;
                case 4:
                    if (!pg.Unread_Null()) return false;
                    break;
                // Runs the full WriteParams validation and write, which has its own service
                // session, and sends Save only if that returns true.
                case 5:
                    if (WriteParams())
                    {
                        if (!pg.Save()) return false;
                    }
                    else return false;
                    break;
                case 6:
                    if (!pg.NewBattery()) return false;
                    break;
            }
            pg.ExitService();
            return true;
        }

        /// <summary>
        /// Disables the device-bound buttons and panels; the window itself stays on screen. The
        /// constructor, Disconnect, TryConnect and the update and demo handlers call it.
        /// </summary>
        private void DisableDeviceControls()
        {
            MuteBtn.IsEnabled = false;
            ResetArchiveBtn.IsEnabled = false;
            RefreshBtn.IsEnabled = false;
            SaveConfigBtn.IsEnabled = false;
            CalibDiapBtn.IsEnabled = false;
            NullCalibBtn.IsEnabled = false;
            SP_Info_o_pribore.IsEnabled = false;
            SP_Parametrs.IsEnabled = false;
            ReadArchiveBtn.IsEnabled = false;
            btnRead.IsEnabled = false;
            btnRecConfig.IsEnabled = false;
            sendCommantBtn.IsEnabled = false;
            cbCommand.IsEnabled = false;
            writeDateBtn.IsEnabled = false;
        }

        private void tbZavNum_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            char a = Convert.ToChar(e.Text);
            // Accepts digits (codes 48-57), the letters E and R in either case (69, 82, 101, 114)
            // and code 8; any other character is refused by marking the event handled.
            // Convert.ToChar needs e.Text to be exactly one character.
            if (!(a > 47 && a < 58 || a == 69 || a == 82 || a == 101 || a == 114 || a == 8)) e.Handled = true;
        }

        private void DayCalibTxt_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            char a = Convert.ToChar(e.Text);
            // Input is refused once the box holds four characters, so at most four digits fit (up
            // to 9999 days).
            int i = DayCalibTxt.Text.Length;
            if (!(a > 47 && a < 58 || a == 8) || i > 3)
            {
                e.Handled = true;
            }
        }

        private void PasswordTxt_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            char a = Convert.ToChar(e.Text);
            int i = PasswordTxt.Text.Length;
            // Input is refused at five characters, so values up to 99999 can be typed; those above
            // 65535 then fail the 16-bit conversion in WriteService.
            if (!(a > 47 && a < 58 || a == 8) || i > 4)
            {
                e.Handled = true;
            }
        }

        private void HystTxt_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            char a = Convert.ToChar(e.Text);
            int i = HystTxt.Text.Length;
            // With a comma present, only the digits on both sides are counted, e.g. "12,34" counts
            // 4. More than 4 refuses further input, so at most five digits fit. A second comma is
            // refused, while '.' (46) is accepted here.
            if (HystTxt.Text.Contains(",")) i = HystTxt.Text.Split(',')[0].Length + HystTxt.Text.Split(',')[1].Length;
            if ((!(a > 47 && a < 58 || a == 8 || a == 44 || a == 46)) || (HystTxt.Text.Contains(",") && e.Text == ",") || i > 4)
            {
                e.Handled = true;
            }
        }

        private void PeriodTxt_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            char a = Convert.ToChar(e.Text);
            int i = PeriodTxt.Text.Length;
            // Same five-character limit as the password box.
            if (!(a > 47 && a < 58 || a == 8) || i > 4)
            {
                e.Handled = true;
            }
        }

        private void tbDiapRW_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // The try also covers Convert.ToChar, which throws when e.Text is not exactly one
            // character. The filter applies only while the box is editable.
            try
            {
                if (!tbDiapRW.IsReadOnly)
                {
                    char a = Convert.ToChar(e.Text);
                    int i = tbDiapRW.Text.Length;
                    if (tbDiapRW.Text.Contains(",")) i = tbDiapRW.Text.Split(',')[0].Length + tbDiapRW.Text.Split(',')[1].Length;
                    if ((!(a > 47 && a < 58 || a == 8 || a == 44 || a == 46)) || (tbDiapRW.Text.Contains(",") && e.Text == ",") || i > 4)
                    {
                        e.Handled = true;
                    }
                }
            }
            catch { };
        }

        private void tbADC0_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            char a = Convert.ToChar(e.Text);
            int i = tbADC0.Text.Length;
            if (tbADC0.Text.Contains(",")) i = tbADC0.Text.Split(',')[0].Length + tbADC0.Text.Split(',')[1].Length;
            // Like the threshold filters, but also accepts '-' (45), since WriteService parses the
            // ADC values as signed 16-bit numbers.
            if ((!(a > 47 && a < 58 || a == 8 || a == 44 || a == 45 || a == 46)) || (tbADC0.Text.Contains(",") && e.Text == ",") || i > 4)
            {
                e.Handled = true;
            }
        }

        private void tbADCD_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            char a = Convert.ToChar(e.Text);
            int i = tbADCD.Text.Length;
            if (tbADCD.Text.Contains(",")) i = tbADCD.Text.Split(',')[0].Length + tbADCD.Text.Split(',')[1].Length;
            if ((!(a > 47 && a < 58 || a == 8 || a == 44 || a == 45 || a == 46)) || (tbADCD.Text.Contains(",") && e.Text == ",") || i > 4)
            {
                e.Handled = true;
            }
        }

        private void tbPorog1_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            char a = Convert.ToChar(e.Text);
            int i = tbPorog1.Text.Length;
            if (tbPorog1.Text.Contains(",")) i = tbPorog1.Text.Split(',')[0].Length + tbPorog1.Text.Split(',')[1].Length;
            // Threshold filter: digits, ',' (44), '.' (46) and code 8. There is no minus, because
            // the sign is chosen in the sign box.
            if ((!(a > 47 && a < 58 || a == 8 || a == 44 || a == 46)) || (tbPorog1.Text.Contains(",") && e.Text == ",") || i > 4)
            {
                e.Handled = true;
            }
        }

        private void tbPorog2_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            char a = Convert.ToChar(e.Text);
            int i = tbPorog2.Text.Length;
            if (tbPorog2.Text.Contains(",")) i = tbPorog2.Text.Split(',')[0].Length + tbPorog2.Text.Split(',')[1].Length;
            if ((!(a > 47 && a < 58 || a == 8 || a == 44 || a == 46)) || (tbPorog2.Text.Contains(",") && e.Text == ",") || i > 4)
            {
                e.Handled = true;
            }
        }

        private void tbPorog3_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            char a = Convert.ToChar(e.Text);
            int i = tbPorog3.Text.Length;
            if (tbPorog3.Text.Contains(",")) i = tbPorog3.Text.Split(',')[0].Length + tbPorog3.Text.Split(',')[1].Length;
            if ((!(a > 47 && a < 58 || a == 8 || a == 44 || a == 46)) || (tbPorog3.Text.Contains(",") && e.Text == ",") || i > 4)
            {
                e.Handled = true;
            }
        }

        private void tbConcCal_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            char a = Convert.ToChar(e.Text);
            int i = tbConcCal.Text.Length;
            if (tbConcCal.Text.Contains(",")) i = tbConcCal.Text.Split(',')[0].Length + tbConcCal.Text.Split(',')[1].Length;
            if ((!(a > 47 && a < 58 || a == 8 || a == 44 || a == 46)) || (tbConcCal.Text.Contains(",") && e.Text == ",") || i > 4)
            {
                e.Handled = true;
            }
        }

        private void tbDeathZone_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            char a = Convert.ToChar(e.Text);
            int i = tbDeathZone.Text.Length;
            if (tbDeathZone.Text.Contains(",")) i = tbDeathZone.Text.Split(',')[0].Length + tbDeathZone.Text.Split(',')[1].Length;
            if ((!(a > 47 && a < 58 || a == 8 || a == 44 || a == 46)) || (tbDeathZone.Text.Contains(",") && e.Text == ",") || i > 4)
            {
                e.Handled = true;
            }
        }

        private void tbMolar_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            char a = Convert.ToChar(e.Text);
            int i = tbMolar.Text.Length;
            if (tbMolar.Text.Contains(",")) i = tbMolar.Text.Split(',')[0].Length + tbMolar.Text.Split(',')[1].Length;
            if ((!(a > 47 && a < 58 || a == 8 || a == 44 || a == 46)) || (tbMolar.Text.Contains(",") && e.Text == ",") || i > 4)
            {
                e.Handled = true;
            }
        }

        private void emkostTb_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            char a = Convert.ToChar(e.Text);
            // Digits only, with no length limit, unlike the other integer boxes.
            if (!(a > 47 && a < 58 || a == 8))
            {
                e.Handled = true;
            }
        }
        private void tbFormulaRW_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            char a = Convert.ToChar(e.Text);
            // Formula filter: digits and the Latin letters A-Z and a-z; every other character is
            // refused.
            if (!(a > 47 && a < 58 || a > 64 && a < 91 || a > 96 && a < 123 || a == 8))
                e.Handled = true;
        }

        private void tbFormulaRW_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Space is also refused at key level.
            if (e.Key == Key.Space) e.Handled = true;
        }

        //Множитель шкалы
        private void cbDiscret_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // When the multiplier changes, rescales the range, thresholds, calibration
            // concentration, dead zone and hysteresis by 10 to the power (old index − new index).
            // Example: range 300 moved from index 0 to index 1 becomes 30, and 3 moved from index
            // 2 to index 0 becomes 300. The same index sets the decimals in ConvertToPPM and
            // ConvertToMGM, and WriteService maps it to multipliers 1, 10 and 100.
            int i = cbDiscret.SelectedIndex;
            cbDiscret.BorderBrush = new SolidColorBrush(Colors.Red);
            // Rescaling is skipped when any of these boxes, or the live concentration, is empty.
            if (!string.IsNullOrEmpty(tbDiapRW.Text) && !string.IsNullOrEmpty(tbPorog1.Text) && !string.IsNullOrEmpty(tbPorog2.Text)
                && !string.IsNullOrEmpty(tbPorog3.Text) && !string.IsNullOrEmpty(tbConcCal.Text) && !string.IsNullOrEmpty(tbDeathZone.Text)
                && !string.IsNullOrEmpty(TbConc.Text))
            {
                // disc is refreshed only when the drop-down opens, so the old index is the one
                // selected at that moment.
                if (disc != i)
                {
                    switch (disc)
                    {
                        case 0: if (i == 1)
                            {
                                tbDiapRW.Text = Convert.ToString(Convert.ToDouble(tbDiapRW.Text) / 10);
                                tbPorog1.Text = Convert.ToString(Convert.ToDouble(tbPorog1.Text) / 10);
                                tbPorog2.Text = Convert.ToString(Convert.ToDouble(tbPorog2.Text) / 10);
                                tbPorog3.Text = Convert.ToString(Convert.ToDouble(tbPorog3.Text) / 10);
                                tbConcCal.Text = Convert.ToString(Convert.ToDouble(tbConcCal.Text) / 10);
                                tbDeathZone.Text = Convert.ToString(Convert.ToDouble(tbDeathZone.Text) / 10);
                                HystTxt.Text = Convert.ToString(Convert.ToDouble(HystTxt.Text) / 10);
                            }
                            else
                            {
                                tbDiapRW.Text = Convert.ToString(Convert.ToDouble(tbDiapRW.Text) / 100);
                                tbPorog1.Text = Convert.ToString(Convert.ToDouble(tbPorog1.Text) / 100);
                                tbPorog2.Text = Convert.ToString(Convert.ToDouble(tbPorog2.Text) / 100);
                                tbPorog3.Text = Convert.ToString(Convert.ToDouble(tbPorog3.Text) / 100);
                                tbConcCal.Text = Convert.ToString(Convert.ToDouble(tbConcCal.Text) / 100);
                                tbDeathZone.Text = Convert.ToString(Convert.ToDouble(tbDeathZone.Text) / 100);
                                HystTxt.Text = Convert.ToString(Convert.ToDouble(HystTxt.Text) / 100);
                            }
                            break;
                        case 1:
                            if (i == 0)
                            {
                                tbDiapRW.Text = Convert.ToString(Convert.ToDouble(tbDiapRW.Text) * 10);
                                tbPorog1.Text = Convert.ToString(Convert.ToDouble(tbPorog1.Text) * 10);
                                tbPorog2.Text = Convert.ToString(Convert.ToDouble(tbPorog2.Text) * 10);
                                tbPorog3.Text = Convert.ToString(Convert.ToDouble(tbPorog3.Text) * 10);
                                tbConcCal.Text = Convert.ToString(Convert.ToDouble(tbConcCal.Text) * 10);
                                tbDeathZone.Text = Convert.ToString(Convert.ToDouble(tbDeathZone.Text) * 10);
                                HystTxt.Text = Convert.ToString(Convert.ToDouble(HystTxt.Text) * 10);
                            }
                            else
                            {
                                tbDiapRW.Text = Convert.ToString(Convert.ToDouble(tbDiapRW.Text) / 10);
                                tbPorog1.Text = Convert.ToString(Convert.ToDouble(tbPorog1.Text) / 10);
                                tbPorog2.Text = Convert.ToString(Convert.ToDouble(tbPorog2.Text) / 10);
                                tbPorog3.Text = Convert.ToString(Convert.ToDouble(tbPorog3.Text) / 10);
                                tbConcCal.Text = Convert.ToString(Convert.ToDouble(tbConcCal.Text) / 10);
                                tbDeathZone.Text = Convert.ToString(Convert.ToDouble(tbDeathZone.Text) / 10);
                                HystTxt.Text = Convert.ToString(Convert.ToDouble(HystTxt.Text) / 10);
                            }
                            break;
                        case 2:
                            if (i == 0)
                            {
                                tbDiapRW.Text = Convert.ToString(Convert.ToDouble(tbDiapRW.Text) * 100);
                                tbPorog1.Text = Convert.ToString(Convert.ToDouble(tbPorog1.Text) * 100);
                                tbPorog2.Text = Convert.ToString(Convert.ToDouble(tbPorog2.Text) * 100);
                                tbPorog3.Text = Convert.ToString(Convert.ToDouble(tbPorog3.Text) * 100);
                                tbConcCal.Text = Convert.ToString(Convert.ToDouble(tbConcCal.Text) * 100);
                                tbDeathZone.Text = Convert.ToString(Convert.ToDouble(tbDeathZone.Text) * 100);
                                HystTxt.Text = Convert.ToString(Convert.ToDouble(HystTxt.Text) * 100);
                            }
                            else
                            {
                                tbDiapRW.Text = Convert.ToString(Convert.ToDouble(tbDiapRW.Text) * 10);
                                tbPorog1.Text = Convert.ToString(Convert.ToDouble(tbPorog1.Text) * 10);
                                tbPorog2.Text = Convert.ToString(Convert.ToDouble(tbPorog2.Text) * 10);
                                tbPorog3.Text = Convert.ToString(Convert.ToDouble(tbPorog3.Text) * 10);
                                tbConcCal.Text = Convert.ToString(Convert.ToDouble(tbConcCal.Text) * 10);
                                tbDeathZone.Text = Convert.ToString(Convert.ToDouble(tbDeathZone.Text) * 10);
                                HystTxt.Text = Convert.ToString(Convert.ToDouble(HystTxt.Text) * 10);
                            }
                            break;
                    }
                }
            }

            // The validation backgrounds return to white after rescaling; the range box only when
            // it is editable.
            if (!tbDiapRW.IsReadOnly) tbDiapRW.Background = new SolidColorBrush(Colors.White);
            tbPorog1.Background = new SolidColorBrush(Colors.White);
            tbPorog2.Background = new SolidColorBrush(Colors.White);
            tbPorog3.Background = new SolidColorBrush(Colors.White);
            tbDeathZone.Background = new SolidColorBrush(Colors.White);
        }

        private void cbDiscret_DropDownOpened(object sender, EventArgs e)
        {
            disc = cbDiscret.SelectedIndex;
        }


        //Единица измерения
        private void cbUnit_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Marks the configuration as changed and converts the range, thresholds and dead zone,
            // but only between mg/m3 and ppm. The conversion uses the CPU temperature in
            // pg.temperature and the molar mass in tbMolar; a change to or from %об.д. only
            // relabels. The source unit is the text saved by cbUnit_DropDownOpened. The
            // calibration concentration is not converted.
            write[1] = true;
            cbUnit.BorderBrush = new SolidColorBrush(Colors.Red);
            switch (unit)
            {
                case "мг/м3":
                    if (cbUnit.SelectedIndex == 1)
                    {
                        tbDiapRW.Text = Convert.ToString(ConvertToPPM(Convert.ToDouble(tbDiapRW.Text), pg.temperature, Convert.ToDouble(tbMolar.Text)));
                        tbPorog1.Text = Convert.ToString(ConvertToPPM(Convert.ToDouble(tbPorog1.Text), pg.temperature, Convert.ToDouble(tbMolar.Text)));
                        tbPorog2.Text = Convert.ToString(ConvertToPPM(Convert.ToDouble(tbPorog2.Text), pg.temperature, Convert.ToDouble(tbMolar.Text)));
                        tbPorog3.Text = Convert.ToString(ConvertToPPM(Convert.ToDouble(tbPorog3.Text), pg.temperature, Convert.ToDouble(tbMolar.Text)));
                        tbDeathZone.Text = Convert.ToString(ConvertToPPM(Convert.ToDouble(tbDeathZone.Text), pg.temperature, Convert.ToDouble(tbMolar.Text)));
                    }
                    break;
                case "ppm":
                    if (cbUnit.SelectedIndex == 2)
                    {
                        tbDiapRW.Text = Convert.ToString(ConvertToMGM(Convert.ToDouble(tbDiapRW.Text), pg.temperature, Convert.ToDouble(tbMolar.Text)));
                        tbPorog1.Text = Convert.ToString(ConvertToMGM(Convert.ToDouble(tbPorog1.Text), pg.temperature, Convert.ToDouble(tbMolar.Text)));
                        tbPorog2.Text = Convert.ToString(ConvertToMGM(Convert.ToDouble(tbPorog2.Text), pg.temperature, Convert.ToDouble(tbMolar.Text)));
                        tbPorog3.Text = Convert.ToString(ConvertToMGM(Convert.ToDouble(tbPorog3.Text), pg.temperature, Convert.ToDouble(tbMolar.Text)));
                        tbDeathZone.Text = Convert.ToString(ConvertToMGM(Convert.ToDouble(tbDeathZone.Text), pg.temperature, Convert.ToDouble(tbMolar.Text)));
                    }
                    break;
            }
            switch (cbUnit.SelectedIndex)
            {
                case 0:
                    porog1.Content = "%об.д.";
                    porog2.Content = "%об.д.";
                    porog3.Content = "%об.д.";
                    dead.Content = "%об.д.";
                    break;
                case 1:
                    porog1.Content = "ppm";
                    porog2.Content = "ppm";
                    porog3.Content = "ppm";
                    dead.Content = "ppm";
                    break;
                case 2:
                    porog1.Content = "мг/м3";
                    porog2.Content = "мг/м3";
                    porog3.Content = "мг/м3";
                    dead.Content = "мг/м3";
                    break;
            }
        }

        private void cbUnit_DropDownOpened(object sender, EventArgs e)
        {
            unit = cbUnit.Text;
        }

        private void cbFormula_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A listed gas fills the molar mass from listMolar at the same index and locks the
            // box, while a typed formula (index -1) unlocks it. Convert.ToString uses the current
            // culture's decimal separator.
            if (cbFormula.SelectedIndex > -1)
            {
                tbMolar.Text = Convert.ToString(listMolar[cbFormula.SelectedIndex]);
                tbMolar.IsEnabled = false;
            }
            else tbMolar.IsEnabled = true;
            // Every selection first re-enables the range, unit, multiplier and calibration boxes
            // and resets both unit labels to ppm; only O2 (index 0) overrides this below.
            tbDiapRW.IsEnabled = true;
            cbUnit.IsEnabled = true;
            cbDiscret.IsEnabled = true;
            tbConcCal.IsEnabled = true;
            LbUnit.Content = "ppm";
            calib.Content = "ppm";
            switch (cbFormula.SelectedIndex)
            {
                // O2 preset: %об.д. with multiplier index 1, range 30,0, threshold 1 at 19,5 with
                // sign entry 1, threshold 2 at 23,5, threshold 3 at 0,0 (exempt from the order
                // check) and calibration 20,9. The range-related boxes are then locked.
                case 0:
                    LbUnit.Content = "%об.д.";
                    calib.Content = "%об.д.";
                    cbUnit.SelectedIndex = 0;
                    cbDiscret.SelectedIndex = 1;
                    tbDiapRW.Text = "30,0";
                    tbPorog1.Text = "19,5";
                    cbSignalPorog1.SelectedIndex = 1;
                    cbSignalPorog2.SelectedIndex = 0;
                    cbSignalPorog3.SelectedIndex = 0;
                    tbPorog2.Text = "23,5";
                    tbPorog3.Text = "0,0";
                    tbConcCal.Text = "20,9";
                    cbUnit.IsEnabled = false;
                    tbDiapRW.IsEnabled = false;
                    tbConcCal.IsEnabled = false;
                    cbDiscret.IsEnabled = false;
                    break;
            }
        }

        private void cbSignalPorog1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Any sign change counts as a configuration change.
            write[1] = true;
        }
        private void tbZavNum_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Each of these handlers sets its write flag and paints its border red until the next
            // DelRedBorder.
            write[0] = true;
            tbZavNum.BorderBrush = new SolidColorBrush(Colors.Red);
        }

        private void DayCalibTxt_TextChanged(object sender, TextChangedEventArgs e)
        {
            write[2] = true;
            DayCalibTxt.BorderBrush = new SolidColorBrush(Colors.Red);
        }

        private void PeriodTxt_TextChanged(object sender, TextChangedEventArgs e)
        {
            write[3] = true;
            PeriodTxt.BorderBrush = new SolidColorBrush(Colors.Red);
        }

        private void HystTxt_TextChanged(object sender, TextChangedEventArgs e)
        {
            write[4] = true;
            HystTxt.BorderBrush = new SolidColorBrush(Colors.Red);
        }

        private void PasswordTxt_TextChanged(object sender, TextChangedEventArgs e)
        {
            write[5] = true;
            PasswordTxt.BorderBrush = new SolidColorBrush(Colors.Red);
        }

        private void tbFormulaRW_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Typing in the formula box counts as a configuration change and marks cbFormula's
            // border.
            write[1] = true;
            cbFormula.BorderBrush = new SolidColorBrush(Colors.Red);
        }

        private void tbDiapRW_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Active only while the box is editable. It marks the configuration changed and paints
            // the range red when the calibration concentration lies outside 25-75 % of the range,
            // in ppm for mg/m3. Example: range 40 accepts calibration 10 to 30. A '.' is replaced
            // by ',', which sets Text again and re-enters this handler once. Parse errors from
            // incomplete text are swallowed.
            try
            {
                if (!tbDiapRW.IsReadOnly)
                {
                    write[1] = true;
                    tbDiapRW.BorderBrush = new SolidColorBrush(Colors.Red);
                    if (cbUnit.SelectedIndex == 2)
                    {
                        if (((ConvertToPPM(Convert.ToDouble(tbDiapRW.Text), Convert.ToInt16(TbTempCPU.Text), Convert.ToDouble(tbMolar.Text)) * 0.25) > Convert.ToDouble(tbConcCal.Text)) |
                    ((ConvertToPPM(Convert.ToDouble(tbDiapRW.Text), Convert.ToInt16(TbTempCPU.Text), Convert.ToDouble(tbMolar.Text)) * 0.75) < Convert.ToDouble(tbConcCal.Text)))
                            tbDiapRW.Background = new SolidColorBrush(Colors.Red);
                        else tbDiapRW.Background = new SolidColorBrush(Colors.White);
                    }
                    else
                    {
                        if ((Convert.ToDouble(tbDiapRW.Text) * 0.25 > Convert.ToDouble(tbConcCal.Text)) | (Convert.ToDouble(tbDiapRW.Text) * 0.75 < Convert.ToDouble(tbConcCal.Text)))
                            tbDiapRW.Background = new SolidColorBrush(Colors.Red);
                        else tbDiapRW.Background = new SolidColorBrush(Colors.White);
                    }
                    if (tbDiapRW.Text.Contains(".")) tbDiapRW.Text = tbDiapRW.Text.Replace('.', ',');
                }
            }
            catch { }
        }

        private void tbADC0_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The ADC boxes only mark the change and turn '.' into ','.
            write[1] = true;
            tbADC0.BorderBrush = new SolidColorBrush(Colors.Red);
            if (tbADC0.Text.Contains(".")) tbADC0.Text = tbADC0.Text.Replace('.', ',');
        }

        private void tbADCD_TextChanged(object sender, TextChangedEventArgs e)
        {
            write[1] = true;
            tbADCD.BorderBrush = new SolidColorBrush(Colors.Red);
            if (tbADCD.Text.Contains(".")) tbADCD.Text = tbADCD.Text.Replace('.', ',');
        }

        private void tbPorog1_TextChanged(object sender, TextChangedEventArgs e)
        {

            try
            {
                write[1] = true;
                tbPorog1.BorderBrush = new SolidColorBrush(Colors.Red);
                // Threshold 1 turns red when both it and threshold 2 are non-zero and threshold 2
                // is lower, e.g. 30 and 20; a zero on either side is exempt, as in WriteParams.
                if (Convert.ToDouble(tbPorog1.Text) != 0 & Convert.ToDouble(tbPorog2.Text) != 0 & Convert.ToDouble(tbPorog2.Text) < Convert.ToDouble(tbPorog1.Text))
                    tbPorog1.Background = new SolidColorBrush(Colors.Red);
                else tbPorog1.Background = new SolidColorBrush(Colors.White);
                if (tbPorog1.Text.Contains(".")) tbPorog1.Text = tbPorog1.Text.Replace('.', ',');
            }
            catch { }
        }

        private void tbPorog2_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                write[1] = true;
                tbPorog2.BorderBrush = new SolidColorBrush(Colors.Red);
                // Threshold 2 is checked against threshold 1 first and, if that passes, against
                // threshold 3. The other threshold boxes are not repainted, so their colour
                // reflects their own last edit.
                if (Convert.ToDouble(tbPorog1.Text) != 0 & Convert.ToDouble(tbPorog2.Text) != 0 & Convert.ToDouble(tbPorog2.Text) < Convert.ToDouble(tbPorog1.Text))
                    tbPorog2.Background = new SolidColorBrush(Colors.Red);
                else
                {
                    tbPorog2.Background = new SolidColorBrush(Colors.White);
                    if (Convert.ToDouble(tbPorog3.Text) != 0 & Convert.ToDouble(tbPorog2.Text) != 0 & Convert.ToDouble(tbPorog3.Text) < Convert.ToDouble(tbPorog2.Text))
                        tbPorog2.Background = new SolidColorBrush(Colors.Red);
                    else tbPorog2.Background = new SolidColorBrush(Colors.White);
                }
                if (tbPorog2.Text.Contains(".")) tbPorog2.Text = tbPorog2.Text.Replace('.', ',');
            }
            catch { }
        }

        private void tbPorog3_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                write[1] = true;
                tbPorog3.BorderBrush = new SolidColorBrush(Colors.Red);
                if (Convert.ToDouble(tbPorog3.Text) != 0 & Convert.ToDouble(tbPorog2.Text) != 0 & Convert.ToDouble(tbPorog3.Text) < Convert.ToDouble(tbPorog2.Text))
                    tbPorog3.Background = new SolidColorBrush(Colors.Red);
                else tbPorog3.Background = new SolidColorBrush(Colors.White);
                if (tbPorog3.Text.Contains(".")) tbPorog3.Text = tbPorog3.Text.Replace('.', ',');
            }
            catch { }
        }

        private void tbConcCal_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                write[1] = true;
                tbConcCal.BorderBrush = new SolidColorBrush(Colors.Red);
                if (cbUnit.SelectedIndex == 2)
                {
                    // Same 25-75 % band as the range box, checked from the calibration side.
                    if (((ConvertToPPM(Convert.ToDouble(tbDiapRW.Text), Convert.ToInt16(TbTempCPU.Text), Convert.ToDouble(tbMolar.Text)) * 0.25) > Convert.ToDouble(tbConcCal.Text)) |
                    ((ConvertToPPM(Convert.ToDouble(tbDiapRW.Text), Convert.ToInt16(TbTempCPU.Text), Convert.ToDouble(tbMolar.Text)) * 0.75) < Convert.ToDouble(tbConcCal.Text)))
                        tbConcCal.Background = new SolidColorBrush(Colors.Red);
                    else tbConcCal.Background = new SolidColorBrush(Colors.White);
                }
                else
                {
                    if ((Convert.ToDouble(tbDiapRW.Text) * 0.25 > Convert.ToDouble(tbConcCal.Text)) | (Convert.ToDouble(tbDiapRW.Text) * 0.75 < Convert.ToDouble(tbConcCal.Text)))
                        tbConcCal.Background = new SolidColorBrush(Colors.Red);
                    else tbConcCal.Background = new SolidColorBrush(Colors.White);
                }
                if (tbConcCal.Text.Contains(".")) tbConcCal.Text = tbConcCal.Text.Replace('.', ',');
            }
            catch { }

        }

        private void tbDeathZone_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                write[1] = true;
                tbDeathZone.BorderBrush = new SolidColorBrush(Colors.Red);
                // Red when the dead zone exceeds 5 % of the range, e.g. above 1,5 for a range of
                // 30.
                if (Convert.ToDouble(tbDeathZone.Text) > Convert.ToDouble(tbDiapRW.Text) * 0.05)
                    tbDeathZone.Background = new SolidColorBrush(Colors.Red);
                else tbDeathZone.Background = new SolidColorBrush(Colors.White);
                if (tbDeathZone.Text.Contains(".")) tbDeathZone.Text = tbDeathZone.Text.Replace('.', ',');
            }
            catch { }
        }

        private void tbMolar_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                write[1] = true;
                tbMolar.BorderBrush = new SolidColorBrush(Colors.Red);
                // '.' becomes ','; the try matches the other decimal boxes.
                if (tbMolar.Text.Contains(".")) tbMolar.Text = tbMolar.Text.Replace('.', ',');
            }
            catch { }
        }

        private void emkostTb_TextChanged(object sender, TextChangedEventArgs e)
        {
            write[8] = true;
            emkostTb.BorderBrush = new SolidColorBrush(Colors.Red);
        }

        private void AutoCalibCheck_Checked(object sender, RoutedEventArgs e)
        {
            write[6] = true;
        }

        private void BiasCheck_Checked(object sender, RoutedEventArgs e)
        {
            write[7] = true;
        }

        /// <summary>
        /// Обнуление цвета
        /// </summary>
        private void DelRedBorder()
        {
            // Returns every edit box border to the default grey and clears the red validation
            // backgrounds; the range and molar boxes keep their dark background while read-only.
            // It runs after reads and around demo changes, so a red border marks an edit made
            // since the last refresh.
            cbFormula.BorderBrush = new SolidColorBrush(Color.FromRgb(171, 173, 179));
            tbDiapRW.BorderBrush = new SolidColorBrush(Color.FromRgb(171, 173, 179));
            cbUnit.BorderBrush = new SolidColorBrush(Color.FromRgb(171, 173, 179));
            cbDiscret.BorderBrush = new SolidColorBrush(Color.FromRgb(171, 173, 179));
            tbADC0.BorderBrush = new SolidColorBrush(Color.FromRgb(171, 173, 179));
            tbADCD.BorderBrush = new SolidColorBrush(Color.FromRgb(171, 173, 179));
            tbPorog1.BorderBrush = new SolidColorBrush(Color.FromRgb(171, 173, 179));
            tbPorog2.BorderBrush = new SolidColorBrush(Color.FromRgb(171, 173, 179));
            tbPorog3.BorderBrush = new SolidColorBrush(Color.FromRgb(171, 173, 179));
            tbConcCal.BorderBrush = new SolidColorBrush(Color.FromRgb(171, 173, 179));
            tbDeathZone.BorderBrush = new SolidColorBrush(Color.FromRgb(171, 173, 179));
            tbMolar.BorderBrush = new SolidColorBrush(Color.FromRgb(171, 173, 179));
            tbZavNum.BorderBrush = new SolidColorBrush(Color.FromRgb(171, 173, 179));
            DayCalibTxt.BorderBrush = new SolidColorBrush(Color.FromRgb(171, 173, 179));
            PasswordTxt.BorderBrush = new SolidColorBrush(Color.FromRgb(171, 173, 179));
            HystTxt.BorderBrush = new SolidColorBrush(Color.FromRgb(171, 173, 179));
            PeriodTxt.BorderBrush = new SolidColorBrush(Color.FromRgb(171, 173, 179));
            emkostTb.BorderBrush = new SolidColorBrush(Color.FromRgb(171, 173, 179));
            if (!tbDiapRW.IsReadOnly) tbDiapRW.Background = new SolidColorBrush(Colors.White);
            if (!tbMolar.IsReadOnly) tbMolar.Background = new SolidColorBrush(Colors.White);
            tbPorog1.Background = new SolidColorBrush(Colors.White);
            tbPorog2.Background = new SolidColorBrush(Colors.White);
            tbPorog3.Background = new SolidColorBrush(Colors.White);
            tbDeathZone.Background = new SolidColorBrush(Colors.White);

        }

        /// <summary>
        /// Таймер 
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            // Stops the timer once the loop thread has ended, so a disconnected window stops
            // ticking. Otherwise each tick while idle grants one input read. Before any loop
            // thread exists, the else branch runs and only sets the flag.
            if (mainThread != null && !mainThread.IsAlive)
            {
                TimerPoll.Stop();
            }
            else
            {
                if (action == "ReadInput")
                {
                    flag_input = true;
                }
            }
        }

        private void btnRecConfig_Click(object sender, RoutedEventArgs e)
        {
            // Shows the busy label and hands the write to the loop. Service mode writes the
            // flagged items one by one; normal mode writes the validated parameter set.
            this.Dispatcher.Invoke(() =>
            {
                readLabel.Content = "Идет запись...";
                readLabel.Visibility = Visibility.Visible;
            });
            if (serviceMode) action = "WriteService";
            else action = "WriteParams";
        }

        private void sfd_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
        {

            // Serializes the whole pg object as XML to the chosen path, overwriting an existing
            // file (FileMode.Create).
            string path = (sender as SaveFileDialog).FileName;
            using (Stream fs = new FileStream(path, FileMode.Create))
            {
                XmlSerializer formatter = new XmlSerializer(typeof(PG_411));
                formatter.Serialize(fs, pg);
            }
        }

        private void ODiag_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Deserializes the file into a new PG_411 and replaces pg with it. While the loop
            // runs, the ImportManager window opens modally after any previous one is closed;
            // otherwise ReadConfiguration fills the boxes directly. Errors are shown with their
            // message, and if Deserialize throws, pg keeps its previous object.
            try
            {
                XmlSerializer formatter = new XmlSerializer(typeof(PG_411));
                using (FileStream fs = File.OpenRead((sender as OpenFileDialog).FileName))
                {
                    pg = (PG_411)formatter.Deserialize(fs);
                }
                if (mainThread != null && mainThread.IsAlive)
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        if (import != null)
                        {
                            import.Close();
                        }
                        import = new ImportManager(this);
                        import.ShowDialog();
                    });
                }
                else
                {
                    ReadConfiguration();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка открытия файла: " + ex.Message);
            }
        }

        private void ResetBtn_Click(object sender, RoutedEventArgs e)
        {
            // Zeroes the counters and their labels; the loop's next refresh shows the zeroed
            // counters again.
            TxText.Text = "Tx: 0";
            RxText.Text = "Rx: 0";
            ErText.Text = "Er: 0";
            modbus.tx = 0;
            modbus.rx = 0;
        }

        private void btnRead_Click(object sender, RoutedEventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                readLabel.Content = "Идет чтение...";
                readLabel.Visibility = Visibility.Visible;
            });
            // Service mode does a full ReadAll; normal mode reads only the configuration.
            if (serviceMode) action = "ReadAll";
            else action = "ReadConfiguration";

        }

        private void ConnectBtn_Click(object sender, RoutedEventArgs e)
        {
            // The current icon stands for the connection state: the Connect icon means
            // disconnected, so the click connects, and any other icon hands a Disconnect to the
            // loop. Connecting opens the port and identifies the device on the UI thread, adapts
            // the battery labels to pg.newSoft, clears the chart, and starts the loop with a full
            // read.
            if (ConnectImg.Source.ToString().Contains(new BitmapImage(new Uri("/img/Connect.png", UriKind.Relative)).ToString()))
            {
                if (!string.IsNullOrEmpty(cbPort.Text))
                {
                    pg.portName = cbPort.Text;
                    if (pg.OpenPort())
                    {
                        readLabel.Content = "Идет чтение...";
                        readLabel.Visibility = Visibility.Visible;
                        if (!pg.Identification())
                        {
                            readLabel.Visibility = Visibility.Hidden;
                            MessageBox.Show(pg.message);
                            pg.ClosePort();
                        }
                        else
                        {
                            // newSoft 0 shows voltage in volts, 1 shows used capacity in mAh, and
                            // 2 or more also shows the full capacity box.
                            if(pg.newSoft > 0)
                            {
                                VoltageLbl.Content = "Использ. емкость";
                                VoltageLbl.ToolTip = "Использованная емкость";
                                unitVoltage.Content = "mAh";
                            }
                            else
                            {
                                VoltageLbl.Content = "Напряжение";
                                unitVoltage.Content = "B";
                            }
                            if (pg.newSoft > 1)
                            {
                                emkostLbl.Visibility = Visibility.Visible;
                                emkostTb.Visibility = Visibility.Visible;
                                mahLbl.Visibility = Visibility.Visible;
                            }
                            else
                            {
                                emkostLbl.Visibility = Visibility.Collapsed;
                                emkostTb.Visibility = Visibility.Collapsed;
                                mahLbl.Visibility = Visibility.Collapsed;
                            }
                            // The chart starts empty on each connection, but time is not reset, so
                            // x values continue from the previous session.
                            line.Values.Clear();
                            Thread.Sleep(200);
                            ConnectImg.Source = new BitmapImage(new Uri("/img/Disconnect.png", UriKind.Relative));
                            ConnectBtn.ToolTip = "Отключиться";
                            action = "ReadAll";
                            mainThread = new Thread(MainThread);
                            mainThread.Start();
                        }
                    }
                    else
                    {
                        MessageBox.Show("Не удалось открыть порт");
                    }
                }
                else
                {
                    MessageBox.Show("Выберите порт");
                }
            }
            else action = "Disconnect";
        }

        private void OpenConfigBtn_Click(object sender, RoutedEventArgs e)
        {
            // While the loop runs, the loop's OpenConfig step shows the dialog. Otherwise the
            // dialog opens here, or in demo mode the import window opens without a file.
            if (mainThread != null && mainThread.IsAlive)
            {
                action = "OpenConfig";
            }
            else
            {
                if (demoMode)
                {
                    import = new ImportManager(this);
                    import.ShowDialog();
                }
                else
                {
                    OpenFileDialog ODiag = new OpenFileDialog();
                    ODiag.Filter = "*.cfxml|*.cfxml";
                    ODiag.FileOk += new System.ComponentModel.CancelEventHandler(ODiag_FileOk);
                    ODiag.ShowDialog();
                }
            }
        }

        private void SaveConfigBtn_Click(object sender, RoutedEventArgs e)
        {
            action = "SaveConfig";
        }

        private void CalibDiapBtn_Click(object sender, RoutedEventArgs e)
        {
            // For O2, the range button runs the zero calibration step (Calib0), and
            // NullCalibBtn_Click runs the span calibration. Other gases use each button for its
            // own kind. Outside service mode, O2 asks for confirmation first.
            if (cbFormula.Text == "O2")
            {
                MessageBoxResult answer = MessageBoxResult.None;
                if (!serviceMode) answer = MessageBox.Show("Для калибровки диапазона необходимо подать азот и дождаться стабилизации АЦП\n" +
                    "После калибровки значение на приборе установится на 0\nКалибруем?", "Внимание", MessageBoxButton.YesNo);
                if (serviceMode | answer == MessageBoxResult.Yes)
                {
                    readLabel.Content = "Калибруем...";
                    readLabel.Visibility = Visibility.Visible;
                    action = "Calib0";
                }
            }
            else
            {
                // Service mode opens the CalibDiap window modally; after it closes, the loop's
                // CalibDiap step refreshes with ReadAll or resumes the demo.
                if (serviceMode)
                {
                    calibDiap = new CalibDiap(this);
                    calibDiap.ShowDialog();
                    action = "CalibDiap";
                }
                else
                {
                    readLabel.Content = "Калибруем...";
                    readLabel.Visibility = Visibility.Visible;
                    // Outside demo mode the loop runs the calibration.
                    if (!demoMode) action = "CalibDiapDirect";
                    else action = "CalibDiap";
                }
            }
        }

        private void NullCalibBtn_Click(object sender, RoutedEventArgs e)
        {
            // The busy label is shown before the question and hidden again if the user declines.
            readLabel.Content = "Калибруем...";
            readLabel.Visibility = Visibility.Visible;
            if (cbFormula.Text == "O2")
            {
                MessageBoxResult answer = MessageBoxResult.None;
                if (!serviceMode) answer = MessageBox.Show("Калибровка нуля производится по окружающему воздуху\nПосле калибровки значение на приборе установится 20,9\nКалибруем?", "Внимание", MessageBoxButton.YesNo);
                if (serviceMode | answer == MessageBoxResult.Yes)
                {
                    if (!demoMode) action = "CalibDiapDirect";
                    else action = "CalibDiap";
                }
                else readLabel.Visibility = Visibility.Hidden;
            }
            else action = "Calib0";
        }

        private void MuteBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                // The label text chosen here is also what the demo Mute step reads to decide the
                // direction.
                if (MuteImg.Source.ToString().Contains(new BitmapImage(new Uri("/img/Sound.png", UriKind.Relative)).ToString()))
                    readLabel.Content = "Включаем звук...";
                else readLabel.Content = "Выключаем звук...";
                readLabel.Visibility = Visibility.Visible;
            });
            action = "Mute";
        }

        private void ReadArchiveBtn_Click(object sender, RoutedEventArgs e)
        {
            action = "ReadArchive";
        }


        private void UpdatePO_Click(object sender, RoutedEventArgs e)
        {
            // Stops the loop and closes the port before the Bootloader window opens modally. The
            // window returns to its disconnected layout and leaves demo mode, and action is set to
            // a value the loop has no case for.
            if (mainThread != null && mainThread.IsAlive)
            {
                mainThread.Abort();
                pg.ClosePort();
                DemoBtn.IsEnabled = true;
                cbPort.IsEnabled = true;
                DisableDeviceControls();
                ConnectImg.Source = new BitmapImage(new Uri("/img/Connect.png", UriKind.Relative));
                ConnectBtn.ToolTip = "Подключиться";
                DemoBtn.Content = "В демо";
                demoMode = false;
                action = "UpdatePO";
                bootloader = new Bootloader(this);
                bootloader.ShowDialog();
            }
            else
            {
                bootloader = new Bootloader(this);
                bootloader.ShowDialog();
            }
        }

        private void sendCommantBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                readLabel.Content = "Отправка команды...";
                readLabel.Visibility = Visibility.Visible;
            });
            action = "SendCommand";
        }

        private void writeDateBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                readLabel.Content = "Запись даты и времени...";
                readLabel.Visibility = Visibility.Visible;
            });
            action = "WriteDate";
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                readLabel.Content = "Обновляем данные";
                readLabel.Visibility = Visibility.Visible;
            });
            if (demoMode) action = "ReadDemo";
            else action = "ReadAll";
        }

        private void ServiceBtn_Click(object sender, RoutedEventArgs e)
        {
            // The loop's Linear step opens the Service window.
            action = "Linear";
        }

        private void DemoBtn_Click(object sender, RoutedEventArgs e)
        {
            // The button text holds the demo state. Entering demo fills 512 random ADC samples
            // from 0 to 29 (Random.Next excludes its upper bound), enables the demo controls,
            // copies pgDemo's settings into the boxes, and starts the loop in ReadDemo. Leaving
            // aborts the loop and returns to the disconnected layout.
            Random rand = new Random();
            if (DemoBtn.Content.ToString() == "В демо")
            {
                demoMode = true;
                DemoBtn.Content = "Из демо";
                CalibDiapBtn.IsEnabled = true;
                ReadArchiveBtn.IsEnabled = true;
                ResetArchiveBtn.IsEnabled = true;
                MuteBtn.IsEnabled = true;
                RefreshBtn.IsEnabled = true;
                NullCalibBtn.IsEnabled = true;
                SaveConfigBtn.IsEnabled = true;
                sendCommantBtn.IsEnabled = true;
                cbCommand.IsEnabled = true;
                writeDateBtn.IsEnabled = true;
                ConnectBtn.IsEnabled = false;
                demoLbl.Visibility = Visibility.Visible;

                for (int i = 0; i < 512; i++)
                {
                    pgDemo.acpTek[i] = (short)rand.Next(0, 30);
                }
                tbZavNum.Text = "ER" + pgDemo.device_number;
                tbVerPlate.Text = pgDemo.version[0];
                tbVerBoot.Text = pgDemo.version[1];
                tbVerProg.Text = pgDemo.version[2];
                date.Text = Convert.ToString(pgDemo.dateTime);
                switch (pgDemo.ed_izm)
                {
                    case "%об.д.": cbUnit.SelectedItem = cbUnit.Items[0]; break;
                    case "ppm": cbUnit.SelectedItem = cbUnit.Items[1]; break;
                    case "мг/м3": cbUnit.SelectedItem = cbUnit.Items[2]; break;
                }
                // The multiplier is taken from pg, not from pgDemo.
                switch (pg.discret)
                {
                    case 1: cbDiscret.SelectedItem = cbDiscret.Items[0]; break;
                    case 10: cbDiscret.SelectedItem = cbDiscret.Items[1]; break;
                    case 100: cbDiscret.SelectedItem = cbDiscret.Items[2]; break;
                }
                switch (cbUnit.SelectedIndex)
                {
                    case 0:
                        porog1.Content = "%об.д.";
                        porog2.Content = "%об.д.";
                        porog3.Content = "%об.д.";
                        dead.Content = "%об.д.";
                        break;
                    case 1:
                        porog1.Content = "ppm";
                        porog2.Content = "ppm";
                        porog3.Content = "ppm";
                        dead.Content = "ppm";
                        break;
                    case 2:
                        porog1.Content = "мг/м3";
                        porog2.Content = "мг/м3";
                        porog3.Content = "мг/м3";
                        dead.Content = "мг/м3";
                        break;
                }
                cbFormula.Text = pgDemo.formula;
                tbADC0.Text = Convert.ToString(pgDemo.acp[0]);
                tbADCD.Text = Convert.ToString(pgDemo.acp[1]);
                tbPorog1.Text = pgDemo.porogs[0];
                tbPorog2.Text = pgDemo.porogs[1];
                tbPorog3.Text = pgDemo.porogs[2];
                tbConcCal.Text = pgDemo.conc_calib;
                tbDeathZone.Text = pgDemo.dead_zone;
                tbMolar.Text = pgDemo.molar;
                VoltageTxt.Text = pgDemo.voltage.ToString();
                DayCalibTxt.Text = pgDemo.day_pover.ToString();
                PasswordTxt.Text = pgDemo.password.ToString();
                PeriodTxt.Text = pgDemo.period_archive.ToString();
                HystTxt.Text = pgDemo.hysteresis;
                // Filling the boxes above raised their TextChanged handlers; DelRedBorder removes
                // the red marks they left.
                DelRedBorder();
                action = "ReadDemo";
                mainThread = new Thread(MainThread);
                mainThread.Start();
            }
            else
            {
                // Ends the demo loop; no port was opened while in demo.
                mainThread.Abort();
                demoMode = false;
                DemoBtn.Content = "В демо";
                CalibDiapBtn.IsEnabled = false;
                ReadArchiveBtn.IsEnabled = false;
                ResetArchiveBtn.IsEnabled = false;
                MuteBtn.IsEnabled = false;
                RefreshBtn.IsEnabled = false;
                NullCalibBtn.IsEnabled = false;
                SaveConfigBtn.IsEnabled = false;
                ConnectBtn.IsEnabled = true;
                demoLbl.Visibility = Visibility.Hidden;
                DisableDeviceControls();
                DelRedBorder();
            }
        }

        private void ResetArchive_Click(object sender, RoutedEventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                readLabel.Visibility = Visibility.Visible;
                readLabel.Content = "Обнуляем...";
            });
            action = "ResetArchive";
        }

        private void inServiceBtn_Click(object sender, RoutedEventArgs e)
        {
            // Leaving service mode clears the stored password date and starts the program again
            // without arguments, so the new process comes up in normal mode before this one shuts
            // down. Entering service mode shows the password dialog.
            if (serviceMode)
            {
                Properties.Settings.Default.datePassword = default(DateTime);
                Properties.Settings.Default.Save();
                System.Diagnostics.Process.Start(Application.ResourceAssembly.Location);
                Application.Current.Shutdown();
            }
            else servicePassword.ShowDialog();
        }
    }
}
