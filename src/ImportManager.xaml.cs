/*
 * Lets the user pick which device parameters held in mainWindow.pg are written to the device, and
 * then runs those writes. The constructor fills the read-only fields from pg and, outside service
 * mode, hides the service-only fields and shrinks the window. Checkbox handlers keep countImport
 * equal to the number of selected parameters and keep the two group header boxes in step with
 * their members. The Write button starts a worker thread that puts the device into service mode,
 * calls one pg write method per checked box on the UI thread with pauses between them, leaves
 * service mode, sets mainWindow.action to a read request and closes the window. In demo mode the
 * same run only moves the progress bar.
 */
using LiveCharts.Wpf;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PG_411_Configurator
{
    /// <summary>
    /// Логика взаимодействия для ImportManager.xaml
    /// </summary>
    public partial class ImportManager : Window
    {
        /// <summary>
        /// Owner window; its serviceMode, demoMode, pg and action members are read or set by this
        /// form.
        /// </summary>
        MainWindow mainWindow;
        /// <summary>
        /// Worker thread that runs CheckToImport; a new one is created and started on each
        /// confirmed write.
        /// </summary>
        System.Threading.Thread checkThread;
        /// <summary>
        /// Count of selected parameters, raised by each Checked handler and lowered by each
        /// Unchecked handler, and used as progressBar.Maximum when a run starts. It starts at 0, so
        /// it is only right if the boxes start unchecked; for example, checking Formula, Diap and
        /// Threshhold1 gives 3, and three writes then fill the bar.
        /// </summary>
        int countImport = 0;

        /// <summary>
        /// Конструктор класса
        /// </summary>
        /// <param name="mainWindow"></param>
        public ImportManager(MainWindow mainWindow)
        {
            InitializeComponent();
            this.mainWindow = mainWindow;

            // Outside service mode the service-only fields and the group-1 controls are hidden,
            // and the window is cut to 260 by 350, with the Write button, record label and
            // progress bar moved to fit the narrower layout.
            if (mainWindow.serviceMode == false)
            {
                listBoxService.Visibility = Visibility.Hidden;
                formulaLbl.Visibility = Visibility.Hidden;
                diapLbl.Visibility = Visibility.Hidden;
                discretLbl.Visibility = Visibility.Hidden;
                acp0Lbl.Visibility = Visibility.Hidden;
                acpDiapLbl.Visibility = Visibility.Hidden;
                periodLbl.Visibility = Visibility.Hidden;
                hystLbl.Visibility = Visibility.Hidden;
                serialLbl.Visibility = Visibility.Hidden;
                molarLbl.Visibility = Visibility.Hidden;
                allGroup1.Visibility= Visibility.Hidden;
                labelService.Visibility= Visibility.Hidden;
                ResetAllBtn.Visibility = Visibility.Hidden;
                CheckAllBtn.Visibility = Visibility.Hidden;
                this.Width = 260;
                SP_Top.Width = 260;
                this.Height = 350;
                // Thickness is a struct, so each margin is copied, edited and assigned back;
                // assigning WriteBtn.Margin.Left in place would not compile.
                Thickness margin = WriteBtn.Margin;
                margin.Left = 61;
                WriteBtn.Margin = margin;
                margin = recordLabel.Margin;
                margin.Left = 17;
                recordLabel.Margin = margin;
                margin = progressBar.Margin;
                margin.Left = 5;
                margin.Right = 260;
                progressBar.Margin = margin;
            }

            // The fields are filled whether or not they were hidden above, so hidden ones still
            // hold pg's values.
            formulaLbl.Text = mainWindow.pg.formula;
            diapLbl.Text = mainWindow.pg.diap_izm;
            edIzmLbl.Text = mainWindow.pg.unit;
            discretLbl.Text = mainWindow.pg.discret.ToString();
            // porogs is indexed 0 to 2 for the three thresholds, and acp is indexed 0 and 1 for
            // acp0Lbl and acpDiapLbl below.
            porog1Lbl.Text = mainWindow.pg.porogs[0];
            porog2Lbl.Text = mainWindow.pg.porogs[1];
            porog3Lbl.Text = mainWindow.pg.porogs[2];
            deadZoneLbl.Text = mainWindow.pg.dead_zone;
            acp0Lbl.Text = mainWindow.pg.acp[0].ToString();
            acpDiapLbl.Text = mainWindow.pg.acp[1].ToString();
            molarLbl.Text = mainWindow.pg.molar;
            concCalibLbl.Text = mainWindow.pg.conc_calib;
            // The device number is shown with an "ER" prefix, so 123 is displayed as "ER123".
            serialLbl.Text= "ER"+ mainWindow.pg.device_number.ToString();
            hystLbl.Text = mainWindow.pg.hysteresis;
            periodLbl.Text = mainWindow.pg.period_archive.ToString();
        }

        /// <summary>
        /// Обработчик события нажатия на кнопку "Записать"
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void WriteBtn_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is written unless the user answers Yes.
            MessageBoxResult result = MessageBox.Show("Вы уверены, что хотите записать выбранные параметры?", "Внимание", MessageBoxButton.YesNo);
            if (result == MessageBoxResult.Yes)
            {
                // The bar is reset before the worker starts, so each run counts from zero up to
                // countImport.
                progressBar.Value = 0;
                // The writes run on a separate thread so that the pauses in CheckToImport do not
                // freeze the window; every control access there goes through Dispatcher.Invoke.
                checkThread = new System.Threading.Thread(CheckToImport);
                checkThread.Start();
            }
        }

        /// <summary>
        /// Обработчик события нажатия на кнопку "Отметить все"
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CheckAllBtn_Click(object sender, RoutedEventArgs e)
        {
            // Setting IsChecked from code raises no Click event, so the group handlers are called
            // directly to carry the header state down to the member boxes.
            allGroup1.IsChecked = true;
            allGroup2.IsChecked = true;

            allGroup1_Click(sender, e);
            allGroup2_Click(sender, e);
        }

        /// <summary>
        /// Обработчик события нажатия на кнопку "Сбросить все"
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ResetAllBtn_Click(object sender, RoutedEventArgs e)
        {
            // Works like CheckAllBtn_Click, but carries false down to every member box.
            allGroup1.IsChecked = false;
            allGroup2.IsChecked = false;

            allGroup1_Click(sender, e);
            allGroup2_Click(sender, e);
        }

        /// <summary>
        /// Запись выбранных параметров
        /// </summary>
        void CheckToImport()
        {
            // Clears mainWindow.action and locks the form before any write. The checkboxes are
            // read one step at a time later on, so disabling them keeps the selection fixed for
            // the whole run.
            this.Dispatcher.Invoke(() =>
            {
                mainWindow.action = "";
                recordLabel.Visibility = Visibility.Visible;
                opacityGrid.Visibility = Visibility.Visible;

                progressBar.Visibility = Visibility.Visible;
                // Maximum is taken from countImport only now, after the selection is locked.
                progressBar.Maximum = countImport;
                ResetAllBtn.IsEnabled = false;
                CheckAllBtn.IsEnabled = false;
                WriteBtn.IsEnabled = false;

                labelService.IsEnabled = false;
                labelGeneral.IsEnabled = false;
                listBoxService.IsEnabled = false;
                listBoxGeneral.IsEnabled = false;
                allGroup1.IsEnabled = false;
                allGroup2.IsEnabled = false;
            });


            // In live mode the code talks to the device through pg; in demo mode it only animates
            // the bar.
            if (mainWindow.demoMode == false)
            {
                // The device enters service mode before the writes and leaves it through
                // ExitService after them.
                mainWindow.pg.Service();
                System.Threading.Thread.Sleep(200);

                // A value from the file that does not fit its register stops the writes; service
                // mode is still left below.
                try
                {
                    // Each step reads its checkbox and calls the pg write on the UI thread. The
                    // 200 ms pause after it runs on this worker thread, which leaves the UI free
                    // to repaint the bar.
                    this.Dispatcher.Invoke(() =>
                    {
                        if (checkboxACP0.IsChecked == true)
                        {
                            // In this step the bar advances before the write is called; in the
                            // later steps it advances after the write.
                            progressBar.Value++;
                            mainWindow.pg.WriteACP0();
                        }
                    });
                    System.Threading.Thread.Sleep(200);

                    this.Dispatcher.Invoke(() =>
                    {
                        if (checkboxACPDiap.IsChecked == true)
                        {
                            mainWindow.pg.WriteACPDiap();
                            progressBar.Value++;
                        }
                    });
                    System.Threading.Thread.Sleep(200);

                    this.Dispatcher.Invoke(() =>
                    {
                        if (checkboxDeadZone.IsChecked == true)
                        {
                            mainWindow.pg.WriteDeadZone();
                            progressBar.Value++;
                        }
                    });
                    System.Threading.Thread.Sleep(200);

                    this.Dispatcher.Invoke(() =>
                    {
                        if (checkboxDiap.IsChecked == true)
                        {
                            mainWindow.pg.WriteDiap();
                            progressBar.Value++;
                        }
                    });
                    System.Threading.Thread.Sleep(200);

                    // Discret and EdIzm share one write method. With both checked it is called
                    // once and the bar moves by 2, matching the two counted boxes; with only one
                    // checked it is called once and the bar moves by 1.
                    this.Dispatcher.Invoke(() =>
                    {
                        if (checkboxDiscret.IsChecked == true && checkboxEdIzm.IsChecked == true)
                        {
                            mainWindow.pg.WriteEdIzmAndDiscret();
                            progressBar.Value += 2;
                        }
                        else
                        {
                            if (checkboxDiscret.IsChecked == true)
                            {
                                mainWindow.pg.WriteEdIzmAndDiscret();
                                progressBar.Value++;
                            }
                            if (checkboxEdIzm.IsChecked == true)
                            {
                                mainWindow.pg.WriteEdIzmAndDiscret();
                                progressBar.Value++;
                            }
                        }

                    });
                    System.Threading.Thread.Sleep(200);

                    this.Dispatcher.Invoke(() =>
                    {
                        if (checkboxFormula.IsChecked == true)
                        {
                            mainWindow.pg.WriteFormula();
                            progressBar.Value++;
                        }

                    });
                    System.Threading.Thread.Sleep(200);

                    this.Dispatcher.Invoke(() =>
                    {
                        if (checkBoxHyst.IsChecked == true)
                        {
                            mainWindow.pg.WriteHysteresis();
                            progressBar.Value++;
                        }

                    });
                    System.Threading.Thread.Sleep(200);

                    this.Dispatcher.Invoke(() =>
                    {
                        if (checkboxPeriodArchive.IsChecked == true)
                        {
                            mainWindow.pg.WritePeriodArchive();
                            progressBar.Value++;
                        }

                    });
                    System.Threading.Thread.Sleep(200);

                    this.Dispatcher.Invoke(() =>
                    {
                        if (checkboxSerialNumber.IsChecked == true)
                        {
                            mainWindow.pg.WriteDeviceNumber();
                            progressBar.Value++;
                        }

                    });
                    System.Threading.Thread.Sleep(200);

                    this.Dispatcher.Invoke(() =>
                    {
                        if (checkboxThreshhold1.IsChecked == true)
                        {
                            mainWindow.pg.WritePorog1();
                            progressBar.Value++;
                        }

                    });
                    System.Threading.Thread.Sleep(200);

                    this.Dispatcher.Invoke(() =>
                    {
                        if (checkboxThreshhold2.IsChecked == true)
                        {
                            mainWindow.pg.WritePorog2();
                            progressBar.Value++;
                        }

                    });
                    System.Threading.Thread.Sleep(200);

                    this.Dispatcher.Invoke(() =>
                    {
                        if (checkboxThreshhold3.IsChecked == true)
                        {
                            mainWindow.pg.WritePorog3();
                            progressBar.Value++;
                        }

                    });
                    System.Threading.Thread.Sleep(200);

                    this.Dispatcher.Invoke(() =>
                    {
                        if (checkboxMolar.IsChecked == true)
                        {
                            mainWindow.pg.WriteMolar();
                            progressBar.Value++;
                        }

                    });
                    System.Threading.Thread.Sleep(200);

                    this.Dispatcher.Invoke(() =>
                    {
                        if (checkboxConcCalib.IsChecked == true)
                        {
                            mainWindow.pg.WriteConcCalib();
                            progressBar.Value++;
                        }

                    });
                    System.Threading.Thread.Sleep(200);
                }
                catch (System.FormatException ex)
                {
                    // The error text is shown through the dispatcher because this code runs on the
                    // worker thread.
                    this.Dispatcher.Invoke(() => MessageBox.Show(ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error));
                }

                mainWindow.pg.ExitService();
            }
            else
            {

                // Demo mode keeps the live step order and counting rules but makes no device calls
                // and no pauses, so the bar reaches its end almost at once.
                this.Dispatcher.Invoke(() =>
                {
                    if (checkboxACP0.IsChecked == true)
                    {
                        progressBar.Value++;
                    }
                });

                this.Dispatcher.Invoke(() =>
                {
                    if (checkboxACPDiap.IsChecked == true)
                    {
                        progressBar.Value++;
                    }
                });

                this.Dispatcher.Invoke(() =>
                {
                    if (checkboxDeadZone.IsChecked == true)
                    {
                        progressBar.Value++;
                    }
                });

                this.Dispatcher.Invoke(() =>
                {
                    if (checkboxDiap.IsChecked == true)
                    {
                        progressBar.Value++;
                    }
                });

                // The same pair rule as the live run applies here: both checked adds 2, and either
                // one alone adds 1.
                this.Dispatcher.Invoke(() =>
                {
                    if (checkboxDiscret.IsChecked == true && checkboxEdIzm.IsChecked == true)
                    {
                        progressBar.Value += 2;
                    }
                    else
                    {
                        if (checkboxDiscret.IsChecked == true)
                        {
                            progressBar.Value++;
                        }
                        if (checkboxEdIzm.IsChecked == true)
                        {
                            progressBar.Value++;
                        }
                    }

                });

                this.Dispatcher.Invoke(() =>
                {
                    if (checkboxFormula.IsChecked == true)
                    {
                        progressBar.Value++;
                    }

                });

                this.Dispatcher.Invoke(() =>
                {
                    if (checkBoxHyst.IsChecked == true)
                    {
                        progressBar.Value++;
                    }

                });

                this.Dispatcher.Invoke(() =>
                {
                    if (checkboxPeriodArchive.IsChecked == true)
                    {
                        progressBar.Value++;
                    }

                });

                this.Dispatcher.Invoke(() =>
                {
                    if (checkboxSerialNumber.IsChecked == true)
                    {
                        progressBar.Value++;
                    }

                });

                this.Dispatcher.Invoke(() =>
                {
                    if (checkboxThreshhold1.IsChecked == true)
                    {
                        progressBar.Value++;
                    }

                });

                this.Dispatcher.Invoke(() =>
                {
                    if (checkboxThreshhold2.IsChecked == true)
                    {
                        progressBar.Value++;
                    }

                });

                this.Dispatcher.Invoke(() =>
                {
                    if (checkboxThreshhold3.IsChecked == true)
                    {
                        progressBar.Value++;
                    }

                });

                // Molar and ConcCalib are counted in one dispatcher call here.
                this.Dispatcher.Invoke(() =>
                {
                    if (checkboxMolar.IsChecked == true) progressBar.Value++;
                    if (checkboxConcCalib.IsChecked == true) progressBar.Value++;
                });

            }

            // The finished bar stays on screen for 500 ms before the form is unlocked and closed.
            System.Threading.Thread.Sleep(500);
            this.Dispatcher.Invoke(() =>
            {
                progressBar.Visibility = Visibility.Hidden;
                recordLabel.Visibility = Visibility.Hidden;
                opacityGrid.Visibility = Visibility.Hidden;
                ResetAllBtn.IsEnabled = true;
                CheckAllBtn.IsEnabled = true;
                WriteBtn.IsEnabled = true;

                labelService.IsEnabled = true;
                labelGeneral.IsEnabled = true;
                listBoxService.IsEnabled = true;
                listBoxGeneral.IsEnabled = true;
                allGroup1.IsEnabled = true;
                allGroup2.IsEnabled = true;
                // mainWindow.action, which was cleared at the start, is set to a read-back
                // request: "ReadDemo" in demo mode, "ReadAll" otherwise.
                if (mainWindow.demoMode)
                    mainWindow.action = "ReadDemo";
                else
                    mainWindow.action = "ReadAll";
                // Close runs inside the dispatcher call because the window belongs to the UI
                // thread.
                Close();
            });

        }


        /// <summary>
        /// Обработчик события нажатия на №1
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void allGroup1_Click(object sender, RoutedEventArgs e)
        {
            // Pushes the header state down to its nine member boxes. Only boxes whose state
            // actually changes raise Checked or Unchecked, so countImport moves by the number of
            // boxes that changed, not by nine.
            if (allGroup1.IsChecked == true)
            {
                checkboxFormula.IsChecked = true;
                checkboxDiap.IsChecked = true;
                checkboxDiscret.IsChecked = true;
                checkboxACP0.IsChecked = true;
                checkboxACPDiap.IsChecked = true;
                checkboxPeriodArchive.IsChecked = true;
                checkBoxHyst.IsChecked = true;
                checkboxSerialNumber.IsChecked = true;
                checkboxMolar.IsChecked = true;
            }
            else
            {
                checkboxFormula.IsChecked = false;
                checkboxDiap.IsChecked = false;
                checkboxDiscret.IsChecked = false;
                checkboxACP0.IsChecked = false;
                checkboxACPDiap.IsChecked = false;
                checkboxPeriodArchive.IsChecked = false;
                checkBoxHyst.IsChecked = false;
                checkboxSerialNumber.IsChecked = false;
                checkboxMolar.IsChecked = false;
            }
        }

        /// <summary>
        /// Проверка чекбоксов первой группы
        /// </summary>
        void CheckGroup1()
        {
            // The header is ticked only when all nine boxes set by allGroup1_Click are checked; a
            // single unchecked box clears it. Setting the header from code raises no Click, so
            // this does not loop back into allGroup1_Click.
            if (checkboxACP0.IsChecked == true && checkboxACPDiap.IsChecked == true && checkboxDiap.IsChecked == true &&
                checkboxDiscret.IsChecked == true && checkboxFormula.IsChecked == true && checkboxPeriodArchive.IsChecked == true &&
                checkBoxHyst.IsChecked == true && checkboxSerialNumber.IsChecked == true && checkboxMolar.IsChecked == true)
            {
                allGroup1.IsChecked = true;
            }
            else
            {
                allGroup1.IsChecked = false;
            }
        }

        /// <summary>
        /// Each Checked handler re-evaluates its group header and then adds one to countImport;
        /// each Unchecked handler below subtracts one, so the count tracks how many boxes are on.
        /// </summary>
        private void checkboxACPDiap_Checked(object sender, RoutedEventArgs e)
        {
            CheckGroup1();
            countImport++;
        }

        private void checkboxFormula_Checked(object sender, RoutedEventArgs e)
        {
            CheckGroup1();
            countImport++;
        }

        private void checkboxDiap_Checked(object sender, RoutedEventArgs e)
        {
            CheckGroup1();
            countImport++;
        }

        private void checkboxDiscret_Checked(object sender, RoutedEventArgs e)
        {
            CheckGroup1();
            countImport++;
        }

        private void checkboxCalibConc_Checked(object sender, RoutedEventArgs e)
        {
            CheckGroup1();
            countImport++;
        }

        private void checkboxACP0_Checked(object sender, RoutedEventArgs e)
        {
            CheckGroup1();
            countImport++;
        }

        private void checkboxSerialNumber_Checked(object sender, RoutedEventArgs e)
        {
            CheckGroup1();
            countImport++;
        }

        private void checkboxDate_Checked(object sender, RoutedEventArgs e)
        {
            CheckGroup1();
            countImport++;
        }

        private void checkboxPeriodArchive_Checked(object sender, RoutedEventArgs e)
        {
            CheckGroup1();
            countImport++;
        }

        /// <summary>
        /// Unchecking a member clears the header through CheckGroup1 and lowers the count by one.
        /// </summary>
        private void checkboxFormula_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckGroup1();
            countImport--;
        }

        private void checkboxDiap_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckGroup1();
            countImport--;
        }

        private void checkboxDiscret_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckGroup1();
            countImport--;
        }

        private void checkboxACP0_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckGroup1();
            countImport--;
        }

        private void checkboxACPDiap_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckGroup1();
            countImport--;
        }

        private void checkboxSerialNumber_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckGroup1();
            countImport--;
        }

        private void checkboxDate_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckGroup1();
            countImport--;
        }

        private void checkboxPeriodArchive_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckGroup1();
            countImport--;
        }

        /// <summary>
        /// Обработчик события нажатия на №2
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void allGroup2_Click(object sender, RoutedEventArgs e)
        {
            // Pushes the header state down to its six member boxes: the three thresholds, EdIzm,
            // DeadZone and ConcCalib.
            if (allGroup2.IsChecked == true)
            {
                checkboxThreshhold1.IsChecked = true;
                checkboxThreshhold2.IsChecked = true;
                checkboxThreshhold3.IsChecked = true;
                checkboxEdIzm.IsChecked = true;
                checkboxDeadZone.IsChecked = true;
                checkboxConcCalib.IsChecked = true;
            }
            else
            {
                checkboxThreshhold1.IsChecked = false;
                checkboxThreshhold2.IsChecked = false;
                checkboxThreshhold3.IsChecked = false;
                checkboxEdIzm.IsChecked = false;
                checkboxDeadZone.IsChecked = false;
                checkboxConcCalib.IsChecked = false;
            }
        }

        /// <summary>
        /// Проверка чекбоксов второй группы
        /// </summary>
        void CheckGroup2()
        {
            // The header is ticked only when all six boxes set by allGroup2_Click are checked.
            if (checkboxThreshhold1.IsChecked == true && checkboxThreshhold2.IsChecked == true && checkboxThreshhold3.IsChecked == true &&
                                checkboxEdIzm.IsChecked == true && checkboxDeadZone.IsChecked == true && checkboxConcCalib.IsChecked == true)
            {
                allGroup2.IsChecked = true;
            }
            else
            {
                allGroup2.IsChecked = false;
            }
        }

        /// <summary>
        /// The group-2 handlers follow the same pattern as group 1, but re-evaluate allGroup2
        /// through CheckGroup2.
        /// </summary>
        private void checkboxThreshhold1_Checked(object sender, RoutedEventArgs e)
        {
            CheckGroup2();
            countImport++;
        }

        private void checkboxThreshhold2_Checked(object sender, RoutedEventArgs e)
        {
            CheckGroup2();
            countImport++;
        }

        private void checkboxThreshhold3_Checked(object sender, RoutedEventArgs e)
        {
            CheckGroup2();
            countImport++;
        }

        private void checkboxDeadZone_Checked(object sender, RoutedEventArgs e)
        {
            CheckGroup2();
            countImport++;
        }

        private void checkboxEdIzm_Checked(object sender, RoutedEventArgs e)
        {
            CheckGroup2();
            countImport++;
        }

        private void checkboxEdIzm_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckGroup2();
            countImport--;
        }

        private void checkboxThreshhold1_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckGroup2();
            countImport--;
        }

        private void checkboxThreshhold2_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckGroup2();
            countImport--;
        }

        private void checkboxThreshhold3_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckGroup2();
            countImport--;
        }

        private void checkboxDeadZone_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckGroup2();
            countImport--;
        }

        /// <summary>
        /// The close, minimize and drag handlers act as the window's title bar controls.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Minim_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// DragMove needs the left mouse button held down, which is why it is called from
        /// MouseLeftButtonDown.
        /// </summary>
        private void StackPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }
    }
}
