/*
 * Shows a window for reading and writing two eight-point tables on the device object held by the
 * main window: temperature correction, and linearization when newSoft is above zero. Button
 * handlers only fill in rows and set the shared action string. A background thread polls that
 * string and carries out the matching read or write, marshalling all work, device calls included,
 * onto the window's thread through Dispatcher.Invoke. A write ends by switching action to the
 * matching read, so the grid is refilled afterwards. In demo mode main.pg is not written or read;
 * writes only show a message and reads copy from main.pgDemo.
 */
namespace PG_411_Configurator
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Threading;
    using PG_411_Configurator.Properties;

    public partial class Service : Window
    {
        /// <summary>
        /// Hides the status labels one second after a read or write reports success; Timer_Tick
        /// stops it on its first tick, so it fires once per Start.
        /// </summary>
        private readonly DispatcherTimer timer = new DispatcherTimer();
        /// <summary>
        /// Rows bound to gridTemperature, where index i pairs with main.pg.tempetatures[i] and
        /// main.pg.coef[i]; the constructor adds exactly eight.
        /// </summary>
        private readonly List<Temperature> temperatures = new List<Temperature>(10);
        /// <summary>
        /// Filled with eight rows only when main.pg.newSoft is above zero; otherwise it stays empty
        /// and the linearization grid is hidden.
        /// </summary>
        private readonly List<Linear> linears = new List<Linear>(8);
        private readonly bool[] write = new bool[5];
        private MainWindow main;
        /// <summary>
        /// Command shared between the click handlers, which set it, and the service thread, which
        /// reads it and moves it on with Interlocked.CompareExchange. It is null until the first
        /// click and "" after a read finishes, and neither matches a case.
        /// </summary>
        private string action;
        private string message = "";
        private Thread serviceThread;

        public Service(MainWindow mainWindow)
        {
            InitializeComponent();

            main = mainWindow;

            // In demo mode the O2 button's visibility is left as it is; with a device it is shown
            // only when the formula is "O2".
            if (!main.demoMode)
            {
                if (main.pg.formula != "O2")
                    WriteLinearO2.Visibility = Visibility.Hidden;
                else
                    WriteLinearO2.Visibility = Visibility.Visible;
            }

            // Rows are built from main.pg even in demo mode, so main.pg must be set before this
            // window is created.
            for (int i = 0; i < 8; i++)
                temperatures.Add(new Temperature(main.pg.tempetatures[i], main.pg.coef[i]));

            gridTemperature.ItemsSource = temperatures;

            // The window is widened to 430 to fit the linearization grid as well; with newSoft at
            // zero or below only the temperature grid is shown, at width 220.
            if (main.pg.newSoft > 0)
            {
                for (int i = 0; i < 8; i++)
                    linears.Add(new Linear(main.pg.linear[i], main.pg.coefLinear[i]));

                gridLinear.ItemsSource = linears;
                LinearGrid.Visibility = Visibility.Visible;

                Width = 430;
                headerLbl.Content = "Линеаризация и температурная коррекция";
            }
            else
            {
                LinearGrid.Visibility = Visibility.Hidden;
                Width = 220;
                headerLbl.Content = "Температурная коррекция";
            }

            // The thread starts at once but does nothing until a button sets action.
            serviceThread = new Thread(ServiceThread);
            serviceThread.Start();
            // The endless thread ends with the window, however it is closed.
            Closed += (s, e) => serviceThread.Abort();
            // The status label stays for a second.
            timer.Interval = TimeSpan.FromSeconds(1);
            timer.Tick += Timer_Tick;
        }

        /// <summary>
        /// Loops forever and switches on action. Each case does its whole job inside
        /// Dispatcher.Invoke on the window's thread, then hides writeLbl and moves action on. The
        /// loop ends only when the thread is aborted as the window closes.
        /// </summary>
        private void ServiceThread()
        {
            // When action matches no case, the loop goes straight round again.
            while (true)
            {
                switch (action)
                {
                    case "WriteTemp":

                        // Grid rows are copied into main.pg first, so WriteCoefTemp sends the
                        // values the user edited.
                        Dispatcher.Invoke(new Action(delegate ()
                        {
                            if (!main.demoMode)
                            {
                                for (int i = 0; i < 8; i++)
                                {
                                    main.pg.tempetatures[i] = temperatures[i].Temp;
                                    main.pg.coef[i] = temperatures[i].Coef;
                                }

                                // On failure an error box is shown. On success the status label
                                // appears and the timer hides it a second later.
                                if (main.pg.WriteCoefTemp())
                                {
                                    Dispatcher.Invoke(new Action(delegate ()
                                    {
                                        statusTempLbl.Content = "Записано!";
                                        statusTempLbl.Visibility = Visibility.Visible;
                                        timer.Start();
                                    }));
                                }
                                else
                                {
                                    System.Windows.Application.Current.Dispatcher.Invoke(new Action(() => System.Windows.MessageBox.Show("Не удалось записать", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error)));
                                }
                            }
                            else
                            {
                                // Demo mode reports success without storing the rows anywhere; the
                                // read that follows then loads the pgDemo values over the edited
                                // rows.
                                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() => System.Windows.MessageBox.Show("Записано успешно")));
                            }
                        }));

                        // writeLbl is hidden whether the write succeeded or failed.
                        Dispatcher.Invoke(new Action(delegate ()
                        {
                            writeLbl.Visibility = Visibility.Hidden;
                        }));

                        // A click made meanwhile keeps its command.
                        Interlocked.CompareExchange(ref action, "ReadTemp", "WriteTemp");

                        break;
                    // Reached after each temperature write as well as from the read button.
                    case "ReadTemp":

                        Dispatcher.Invoke(new Action(delegate ()
                        {
                            if (!main.demoMode)
                            {
                                // A failed ReadTempAndCoef leaves the rows unchanged and shows no
                                // message; the grid is still refreshed and writeLbl hidden.
                                if (main.pg.ReadTempAndCoef())
                                {
                                    for (int i = 0; i < 8; i++)
                                    {
                                        temperatures[i].Temp = main.pg.tempetatures[i];
                                        temperatures[i].Coef = main.pg.coef[i];
                                    }

                                    Dispatcher.Invoke(new Action(delegate ()
                                    {
                                        statusTempLbl.Content = "Считано!";
                                        statusTempLbl.Visibility = Visibility.Visible;
                                        timer.Start();
                                    }));
                                }
                            }
                            else
                            {
                                for (int i = 0; i < 8; i++)
                                {
                                    temperatures[i].Temp = main.pgDemo.tempetatures[i];
                                    temperatures[i].Coef = main.pgDemo.coef[i];
                                }
                            }
                            // Temperature raises no change notifications, so the grid shows new
                            // values only after Items.Refresh.
                            gridTemperature.Items.Refresh();
                        }));

                        Dispatcher.Invoke(new Action(delegate ()
                        {
                            writeLbl.Visibility = Visibility.Hidden;
                        }));

                        // action is cleared only if it still reads ReadTemp, so a command set by a
                        // click during the read is kept.
                        Interlocked.CompareExchange(ref action, "", "ReadTemp");
                        break;
                    case "WriteLinear":

                        Dispatcher.Invoke(new Action(delegate ()
                        {
                            if (!main.demoMode)
                            {
                                // Service() is called on the device before the rows are copied,
                                // and 300 ms pass before WriteLinear; all of this runs on the
                                // window's thread.
                                main.pg.Service();
                                for (int i = 0; i < 8; i++)
                                {
                                    main.pg.linear[i] = linears[i].Conc;
                                    main.pg.coefLinear[i] = linears[i].CoefConc;
                                }

                                Thread.Sleep(300);

                                if (main.pg.WriteLinear())
                                {
                                    Dispatcher.Invoke(new Action(delegate ()
                                    {
                                        statusLinearLbl.Content = "Записано!";
                                        statusLinearLbl.Visibility = Visibility.Visible;
                                        timer.Start();
                                    }));
                                }
                                else
                                {
                                    System.Windows.Application.Current.Dispatcher.Invoke(new Action(() => System.Windows.MessageBox.Show("Не удалось записать", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error)));
                                }
                            }
                            else
                            {
                                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() => System.Windows.MessageBox.Show("Записано успешно")));
                            }
                        }));

                        Dispatcher.Invoke(new Action(delegate ()
                        {
                            writeLbl.Visibility = Visibility.Hidden;
                        }));

                        // As with temperatures, the write is followed by a read-back unless a
                        // click has replaced the command in the meantime.
                        Interlocked.CompareExchange(ref action, "ReadLinear", "WriteLinear");

                        break;
                    case "ReadLinear":

                        Dispatcher.Invoke(new Action(delegate ()
                        {
                            if (!main.demoMode)
                            {
                                // A failed ReadLinear leaves the rows unchanged and shows no
                                // message; the grid is still refreshed.
                                if (main.pg.ReadLinear())
                                {
                                    for (int i = 0; i < 8; i++)
                                    {
                                        linears[i].Conc = main.pg.linear[i];
                                        linears[i].CoefConc = main.pg.coefLinear[i];
                                    }

                                    Dispatcher.Invoke(new Action(delegate ()
                                    {
                                        statusLinearLbl.Content = "Считано!";
                                        statusLinearLbl.Visibility = Visibility.Visible;
                                        timer.Start();
                                    }));
                                }
                            }
                            else
                            {
                                for (int i = 0; i < 8; i++)
                                {
                                    linears[i].Conc = main.pgDemo.linear[i];
                                    linears[i].CoefConc = main.pgDemo.coefLinear[i];
                                }
                            }
                            // Linear raises no change notifications either, so Items.Refresh is
                            // needed here.
                            gridLinear.Items.Refresh();
                        }));

                        Dispatcher.Invoke(new Action(delegate ()
                        {
                            writeLbl.Visibility = Visibility.Hidden;
                        }));

                        // Cleared only if still ReadLinear, for the same reason as the temperature
                        // read.
                        Interlocked.CompareExchange(ref action, "", "ReadLinear");

                        break;
                }
            }
        }

        /// <summary>
        /// Hides both status labels together, whichever one was shown.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            statusLinearLbl.Visibility = Visibility.Hidden;
            statusTempLbl.Visibility = Visibility.Hidden;
            timer.Stop();
        }

        private void StackPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void Minim_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// With a device the service thread is aborted here. Both branches set the main window's
        /// action, ReadInput with a device and ReadDemo in demo mode, before Close, which also
        /// raises Closed.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            if (!main.demoMode)
            {
                serviceThread.Abort();
                main.action = "ReadInput";
            }
            else
                main.action = "ReadDemo";

            Close();
        }

        /// <summary>
        /// Like the other button handlers, this shows writeLbl first and sets action last; the
        /// service thread hides the label when the command finishes.
        /// </summary>
        private void ReadLinearBtn_Click(object sender, RoutedEventArgs e)
        {
            Dispatcher.Invoke(new Action(delegate ()
            {
                writeLbl.Content = "Идет чтение...";
                writeLbl.Visibility = Visibility.Visible;
            }));

            action = "ReadLinear";
        }

        /// <summary>
        /// Sends the rows as they stand in the grid; the read-back then replaces them with what was
        /// read.
        /// </summary>
        private void WriteLinearBtn_Click(object sender, RoutedEventArgs e)
        {
            Dispatcher.Invoke(new Action(delegate ()
            {
                writeLbl.Content = "Идет запись...";
                writeLbl.Visibility = Visibility.Visible;
            }));

            action = "WriteLinear";
        }

        /// <summary>
        /// Only queues the command; the rows change when the service thread runs it.
        /// </summary>
        private void ReadTempBtn_Click(object sender, RoutedEventArgs e)
        {
            Dispatcher.Invoke(new Action(delegate ()
            {
                writeLbl.Content = "Идет чтение...";
                writeLbl.Visibility = Visibility.Visible;
            }));

            action = "ReadTemp";
        }

        /// <summary>
        /// The read-back that follows the write refreshes the temperature grid.
        /// </summary>
        private void WriteTempBtn_Click(object sender, RoutedEventArgs e)
        {
            Dispatcher.Invoke(new Action(delegate ()
            {
                writeLbl.Content = "Идет запись...";
                writeLbl.Visibility = Visibility.Visible;
            }));

            action = "WriteTemp";
        }

        /// <summary>
        /// Loads a fixed eight-point table into the linear rows and queues its write. The rows are
        /// filled before action is set, so the service thread copies these values rather than the
        /// old ones. The eighth point gets 65535 in both columns, the value ResetLinearBtn_Click
        /// writes into every point.
        /// </summary>
        private void WriteLinearO2_Click(object sender, RoutedEventArgs e)
        {
            Dispatcher.Invoke(new Action(delegate ()
            {
                writeLbl.Content = "Идет запись...";
                writeLbl.Visibility = Visibility.Visible;
            }));

            Dispatcher.Invoke(new Action(delegate ()
            {
                linears[0].Conc = 320;
                linears[1].Conc = 250;
                linears[2].Conc = 209;
                linears[3].Conc = 150;
                linears[4].Conc = 100;
                linears[5].Conc = 50;
                linears[6].Conc = 20;
                linears[7].Conc = 65535;

                linears[0].CoefConc = 941;
                linears[1].CoefConc = 955;
                linears[2].CoefConc = 1000;
                linears[3].CoefConc = 993;
                linears[4].CoefConc = 1015;
                linears[5].CoefConc = 1004;
                linears[6].CoefConc = 968;
                linears[7].CoefConc = 65535;
            }));

            action = "WriteLinear";
        }

        /// <summary>
        /// Puts 65535 into both columns of all eight linear points, then queues the write and its
        /// read-back.
        /// </summary>
        private void ResetLinearBtn_Click(object sender, RoutedEventArgs e)
        {
            Dispatcher.Invoke(new Action(delegate ()
            {
                writeLbl.Content = "Идет запись...";
                writeLbl.Visibility = Visibility.Visible;
            }));

            Dispatcher.Invoke(new Action(delegate ()
            {
                for (int i = 0; i < 8; i++)
                {
                    linears[i].Conc = 65535;
                    linears[i].CoefConc = 65535;
                }
            }));

            action = "WriteLinear";

        }

        /// <summary>
        /// Puts Temp -1 and Coef 65535 into all eight temperature rows, then queues the write and
        /// its read-back.
        /// </summary>
        private void ResetTempBtn_Click(object sender, RoutedEventArgs e)
        {
            Dispatcher.Invoke(new Action(delegate ()
            {
                writeLbl.Content = "Идет запись...";
                writeLbl.Visibility = Visibility.Visible;
            }));

            Dispatcher.Invoke(new Action(delegate ()
            {
                for (int i = 0; i < 8; i++)
                {
                    temperatures[i].Temp = -1;
                    temperatures[i].Coef = 65535;
                }
            }));

            action = "WriteTemp";

        }
    }

    /// <summary>
    /// Row for gridTemperature. Temp is a signed short, so ResetTempBtn_Click can store -1, while
    /// Coef is an unsigned 16-bit value.
    /// </summary>
    class Temperature
    {
        public Temperature(short Temp, UInt16 Coef)
        {
            this.Temp = Temp;
            this.Coef = Coef;
        }

        public short Temp { get; set; }
        public UInt16 Coef { get; set; }

    }

    /// <summary>
    /// Row for gridLinear. Both values are unsigned 16-bit, so 65535 is the largest either can
    /// hold.
    /// </summary>
    class Linear
    {
        public Linear(UInt16 Conc, UInt16 CoefConc)
        {
            this.Conc = Conc;
            this.CoefConc = CoefConc;
        }

        public UInt16 Conc { get; set; }
        public UInt16 CoefConc { get; set; }

    }
}
