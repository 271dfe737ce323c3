/*
 * Reads a device's event archive through main.pg, decodes the returned bytes into ArchiveRecord
 * rows for a DataGrid, and saves or loads those rows as binary .arc files or semicolon-separated
 * .csv files. The read, file and clear buttons do not do the work themselves; they store a command
 * name in the archive field. A background thread started by the constructor loops over that field,
 * runs the matching operation and resets the field to empty. Each operation marshals its whole
 * body onto the UI thread with Dispatcher.Invoke, so device reads, parsing and file dialogs all
 * run there. recordsList is the shared list of rows: parsing and file loading fill it, and
 * RefreshGrid or RefreshItemsSource rebinds the grid to it through fullArchive, while the
 * event-type and date filters act only on the grid's view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Threading;

using Microsoft.Win32;
using PG_411_Configurator.HW;



namespace PG_411_Configurator
{
    /// <summary>
    /// Логика взаимодействия для Archive.xaml
    /// </summary>
    public partial class Archive : Window
    {
        /// <summary>
        /// Owning window, used for device access through main.pg, for the demoMode flag and for the
        /// main.action command that is set when the archive closes.
        /// </summary>
        MainWindow main;
        /// <summary>
        /// Decoded rows. ReadAll, ReadUnread and ReadOnDate append to whatever is already here;
        /// only ReadOnNumber, Clear, OpenFile and OpenExcel empty it first.
        /// </summary>
        public List<ArchiveRecord> recordsList = new List<ArchiveRecord>(); //Records списка архива
        /// <summary>
        /// Container written to and read from .arc files; before each rebind or save its records
        /// field is pointed at recordsList, so both refer to the same list.
        /// </summary>
        public FullArchive fullArchive = new FullArchive(); //Полный архив
        /// <summary>
        /// Copy of main.pg.buffer taken right after each device read; ParseRec walks it in 16-byte
        /// steps.
        /// </summary>
        public byte[] buffer; //Буфер
        /// <summary>
        /// Runs ArchiveThread's endless polling loop for the lifetime of the window.
        /// </summary>
        public Thread archiveThread; //Поток для чтения архива

        //Формат для сериализации
        System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter { Binder = new ArchiveBinder() }; 

        //Строка для выполнения
        String archive = "";

        //Строка для типа
        public String[] typeOfRec { get; set; } = { // Строка с типом события
                "нет",
                "включение прибора",
                "значение концентрации выше порога 1",
                "значение концентрации выше порога 2",
                "значение концентрации выше порога 3",
                "значение концентрации ниже порога 1",
                "значение концентрации ниже порога 2",
                "значение концентрации ниже порога 3",
                "калибровка нуля",
                "калибровка диапазона",
                "выключение звука (MUTE ON)",
                "включение звука (MUTE OFF)",
                "включение ИК-порта (IRDA)",
                "ошибка измерительной схемы",
                "включение сигнализации STEL",
                "включение сигнализации TWA",
                "выключение сигнализации STEL",
                "выключение сигнализации TWA",
                "Выключение IRDA",
                "Выключение прибора",
                "сброс питания"
            };

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="mains">Главное окно</param>
        public Archive(MainWindow mains)
        {
            // Must run before the named controls below are touched, since it creates them from the
            // XAML.
            InitializeComponent();
            main = mains;
            //Проверка версии ПО
            if (main.pg.newSoft > 0)
            {
                // When main.pg.newSoft is above zero, the unread-records button and the date-range
                // controls are hidden, so only the other read modes are offered.
                ReadUnreadBtn.Visibility = Visibility.Hidden;
                dateGrid.Visibility = Visibility.Hidden;
            }
            else
            {
                ReadUnreadBtn.Visibility = Visibility.Visible;
                dateGrid.Visibility = Visibility.Visible;
            }

            //Проверение количества записей
            if (main.pg.count_archive > 70000)
                CountArchiveLabel.Content += "70000";
            else
                CountArchiveLabel.Content += main.pg.count_archive.ToString();

            //Количество непрочитанных
            UnreadLabel.Content += main.pg.count_unread_archive.ToString();

            //Поток чтения
            archiveThread = new Thread(ArchiveThread);
            // Foreground thread with an endless loop; it is aborted when the window closes, by
            // the close button or any other means.
            archiveThread.Start();
            Closed += (s, e) => archiveThread.Abort();
        }

        /// <summary>
        /// Закрытие архива
        /// </summary>
        /// <param name="sender">Кнопка</param>
        /// <param name="e">Параметры</param>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Outside demo mode the device is taken out of archive mode and the port reopened
            // before main.action is set to "ReadInput"; in demo mode only the action changes.
            if (!main.demoMode)
            {
                main.pg.ExitArchive();
                main.pg.OpenPort(); //Открыть порт
                main.action = "ReadInput"; //Чтение основной информации
            }
            else
                main.action = "ReadDemo";

            //Закрытие потока
            archiveThread.Abort();

            //Закрытие окна Архива
            Close();
        }

        /// <summary>
        /// Свернуть окно
        /// </summary>
        /// <param name="sender">Кнопка</param>
        /// <param name="e">Параметры</param>
        private void Minim_Click(object sender, RoutedEventArgs e)
        {
            // Minimizes rather than closes, so the polling thread keeps running.
            this.WindowState = WindowState.Minimized;
        }

        private void StackPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove lets the borderless window be moved by dragging this panel; WPF only allows
            // it while the left button is held down, which is why it is called from this handler.
            DragMove();
        }

        /// <summary>
        /// Обновление источников
        /// </summary>
        private void RefreshItemsSource()
        {
            // Setting ItemsSource to null and then back to the same list forces the grid to
            // rebind; a plain List sends no change notifications, so additions would otherwise not
            // show up.
            fullArchive.records = recordsList;    //Передача
            dGrid.ItemsSource = null; //Очистка
            dGrid.ItemsSource = fullArchive.records; //Передача с фильтром
            dGrid.Items.Refresh();
            dGrid.UpdateLayout();
            CollectionViewSource.GetDefaultView(dGrid.ItemsSource).Refresh();
        }

        /// <summary>
        /// Сериализация архива
        /// </summary>
        /// <param name="fileName">Имя файла</param>
        private void SerializeArchive(String fileName)
        {
            // lastNumber is the highest ID in the list, found by sorting on ID and taking the last
            // one; SaveFile only calls this when the grid shows at least one row.
            fullArchive.records = recordsList;
            fullArchive.lastNumber = recordsList.OrderBy(x => x.ID).LastOrDefault().ID;
            // FileMode.Create overwrites an existing file of the same name.
            using (FileStream fs = new FileStream(fileName, FileMode.Create))
            {
                formatter.Serialize(fs, fullArchive);
            }
        }

        /// <summary>
        /// Десериализация архива
        /// </summary>
        /// <param name="filePath">Путь к файлу</param>
        private void DeserializeArchive(String filePath)
        {
            using (FileStream fs = new FileStream(filePath, FileMode.Open))
            {
                // The formatter's ArchiveBinder checks every type named in the stream and throws
                // SerializationException for any it does not allow. recordsList is then switched
                // to the loaded list, so later parsing and exports use it.
                fullArchive = (FullArchive)formatter.Deserialize(fs);
                recordsList = fullArchive.records;
            }
            // Called from within OpenFile's Invoke on the UI thread, so this Invoke runs the
            // rebind immediately.
            dGrid.Dispatcher.Invoke(() => RefreshItemsSource());
        }


        /// <summary>
        /// Расшифровка записей
        /// </summary>
        /// <param name="arr">Буфер с данными</param>
        /// <param name="offset">Смещение чтения</param>
        /// <returns></returns>
        private bool ParseRec(byte[] arr, int offset)
        {
            // Decodes one 16-byte record at offset, with multi-byte fields stored low byte first.
            // Byte 0 only has to be non-zero, bytes 1–3 are the ID, 4–7 are Unix seconds, 8–9 are
            // the status, 10–11 are the raw concentration, then come temperature, errors and event
            // index; byte 15 is not read.
            ArchiveRecord arch_rec = new ArchiveRecord();
            String idHex = "";
            String dateHex = "";
            String concHex = "";
            String statusHex = "";

            try
            {
                // A record whose first byte is zero is skipped but still counts as success, so
                // empty slots do not raise the error count.
                if (arr[offset] != 0x00)
                {
                    // This tests the first byte of the whole buffer, not of this record; a buffer
                    // starting with 0x23 yields no rows at all.
                    if (arr[0] != 0x23)
                    {
                        // Each byte is turned into hex text, and the two lower bytes get a leading
                        // zero when they have only one digit, so the text reads as high byte, then
                        // middle, then low. Example: bytes 0x05, 0x01, 0x00 give "0"+"01"+"05" =
                        // 0x105 = 261.
                        offset += 3;

                        //Расшифровка ID
                        if (arr[offset - 1].ToString("X").Length < 2)
                        {
                            if (arr[offset - 2].ToString("X").Length < 2)
                                idHex = arr[offset].ToString("X") + "0" + arr[offset - 1].ToString("X") + "0" + arr[offset - 2].ToString("X");
                            else
                                idHex = arr[offset].ToString("X") + "0" + arr[offset - 1].ToString("X") + arr[offset - 2].ToString("X");
                        }
                        else
                        {
                            if (arr[offset - 2].ToString("X").Length < 2)
                                idHex = arr[offset].ToString("X") + arr[offset - 1].ToString("X") + "0" + arr[offset - 2].ToString("X");
                            else
                                idHex = arr[offset].ToString("X") + arr[offset - 1].ToString("X") + arr[offset - 2].ToString("X");
                        }
                        // A 24-bit value, so IDs range from 0 to 16777215.
                        arch_rec.ID = UInt32.Parse(idHex, System.Globalization.NumberStyles.HexNumber);

                        // Same hex-text assembly over four bytes. Example: 0x80, 0x51, 0x01, 0x00
                        // give "00015180" = 86400 seconds, one day after 1 Jan 1970.
                        offset += 4;
                        //Расшифровка даты
                        dateHex = arr[offset].ToString("X");
                        if (arr[offset - 1].ToString("X").Length < 2)
                            dateHex += "0";
                        dateHex += arr[offset - 1].ToString("X");

                        if (arr[offset - 2].ToString("X").Length < 2)
                            dateHex += "0";
                        dateHex += arr[offset - 2].ToString("X");

                        if (arr[offset - 3].ToString("X").Length < 2)
                            dateHex += "0";
                        dateHex += arr[offset - 3].ToString("X");
                        // The DateTime is built without a time-zone kind, and no local-time
                        // conversion is applied.
                        arch_rec.Date = new DateTime(1970, 1, 1, 0, 0, 0).AddSeconds(Convert.ToDouble(UInt32.Parse(dateHex, System.Globalization.NumberStyles.HexNumber)));

                        // Status is two bytes: 0x34, 0x12 give "1234" = 4660.
                        offset += 2;
                        //Статус
                        if (arr[offset - 1].ToString("X").Length < 2)
                            statusHex = arr[offset].ToString("X") + "0" + arr[offset - 1].ToString("X");
                        else
                            statusHex = arr[offset].ToString("X") + arr[offset - 1].ToString("X");
                        // Two hex bytes can never exceed 0xFFFF, so the cast to UInt16 loses
                        // nothing.
                        arch_rec.Status = (UInt16)UInt32.Parse(statusHex, System.Globalization.NumberStyles.HexNumber);

                        //Расшифровка концентрации
                        offset += 2;
                        //Концентрация
                        if (arr[offset - 1].ToString("X").Length < 2)
                            concHex = arr[offset].ToString("X") + "0" + arr[offset - 1].ToString("X");
                        else
                            concHex = arr[offset].ToString("X") + arr[offset - 1].ToString("X");
                        // The raw two-byte value is divided by main.pg.discret; for example, a raw
                        // 500 (bytes 0xF4, 0x01) with a discret of 10 becomes 50.
                        arch_rec.Концентрация = Convert.ToDouble(UInt32.Parse(concHex, System.Globalization.NumberStyles.HexNumber)) / main.pg.discret;

                        // Temperature is read as a signed byte, so 0xFB becomes -5.
                        offset++;
                        //Температура
                        arch_rec.Температура = (sbyte)arr[offset];

                        offset++;
                        //Ошибка
                        arch_rec.Ошибки = arr[offset];

                        // Event byte values 0–20 index typeOfRec; anything higher throws
                        // IndexOutOfRange, the record is not added and false is returned.
                        offset++;
                        //Событие
                        arch_rec.Тип_записи = typeOfRec[arr[offset]];

                        // A record is added only after every field has decoded, so a failed record
                        // leaves no partial row behind.
                        recordsList.Add(arch_rec); //Добавление записи в список					    
                    }
                }
                // A read past the end of the buffer, such as a trailing partial record, throws
                // inside the try and lands in the catch below.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Вывод в лог
        /// </summary>
        /// <param name="val">Текст</param>
        private void printText(String val)
        {
            // Any exception while writing to the log is swallowed, so logging never interrupts an
            // operation.
            try
            {
                // When the caller is already on the UI thread, as every operation here is, Invoke
                // runs the append at once and in order.
                mainRich.Dispatcher.Invoke(() => {
                    // An empty range at the end of the document receives the text, so the colour
                    // applies only to the new line and earlier lines keep theirs.
                    TextRange tr = new TextRange(mainRich.Document.ContentEnd, mainRich.Document.ContentEnd);
                    tr.Text = val + "\n";
                    tr.ApplyPropertyValue(TextElement.ForegroundProperty, Brushes.DarkGoldenrod);
                    mainRich.ScrollToEnd();
                });
            }
            catch { }
        }

        /// <summary>
        /// Обновление таблицы
        /// </summary>
        private void RefreshGrid()
        {
            // main.pg.buffer has already been copied into buffer by the caller; clearing it makes
            // the next device read start from an empty buffer.
            main.pg.buffer.Clear(); //Очищение буфера

            fullArchive.records = recordsList;    //Передача
            dGrid.ItemsSource = null; //Очистка
            dGrid.ItemsSource = fullArchive.records; //Передача с фильтром

            //Паттерн для временной колонки
            (dGrid.Columns[1] as DataGridTextColumn).Binding.StringFormat = "dd.MM.yyyy   HH:mm:ss";

            dGrid.Items.Refresh();
            dGrid.UpdateLayout();
            CollectionViewSource.GetDefaultView(dGrid.ItemsSource).Refresh();
        }

        /// <summary>
        /// Отдельный поток для чтения
        /// </summary>
        private void ArchiveThread()
        {
            // Polls the archive field continuously with no wait between passes; when the field is
            // empty no case matches and the loop simply spins.
            while (true)
            {
                switch (archive)
                {
                    // The wait label is shown in its own Invoke, before the operation's Invoke
                    // that does the actual read, so it is set before the long read begins.
                    case "Number": //Чтение по записям
                        //Заранее включение анимации ожидания
                        this.Dispatcher.Invoke(() => {labelWait.Visibility = Visibility.Visible; });

                        ReadOnNumber();
                        // Resetting the field after the operation makes each command run once per
                        // button press.
                        archive = "";
                        break;
                    case "Date": //Чтение по дате
                                //Заранее включение анимации ожидания
                        this.Dispatcher.Invoke(() => { labelWait.Visibility = Visibility.Visible; });
                        ReadOnDate();
                        archive = "";
                        break;
                    case "All": //Чтение всего 
                        //Заранее включение анимации ожидания
                        this.Dispatcher.Invoke(() => { labelWait.Visibility = Visibility.Visible; });
                        ReadAll();
                        archive = "";
                        break;
                    case "ReadUnread": //Чтение непрочитанных
                        //Заранее включение анимации ожидания
                        this.Dispatcher.Invoke(() => { labelWait.Visibility = Visibility.Visible; });
                        ReadUnread();
                        archive = "";
                        break;
                    // Clear, file and journal commands do not show the wait label.
                    case "Clear": //Очистка датагрида
                        Clear();
                        archive = "";
                        break;
                    case "OpenFile": //Открытие файла
                        OpenFile();
                        archive = "";
                        break;
                    case "SaveFile": //Сохранение в файл
                        SaveFile();
                        archive = "";
                        break;
                    case "ClearJournal": //Очистка журнала
                        ClearJournal();
                        archive = "";
                        break;
                    case "SaveExcel": //Сохранение в Excel
                        SaveExcel();
                        archive = "";
                        break;
                    case "OpenExcel": //Открытие из Excel
                        OpenExcel();
                        archive = "";
                        break;
                }
            }
        }

        /// <summary>
        /// Чтение непрочитанных записей
        /// </summary>
        private void ReadUnread()
        {
            // The whole read, parse and rebind runs on the UI thread, so the window does not
            // respond until the device read returns.
            this.Dispatcher.Invoke(() => {
                int err = 0; //Счетчик ошибок
                printText("Чтение непрочитанных записей");
                if (!main.demoMode)
                {
                    main.pg.ReadArchiveUnread();
                    buffer = main.pg.buffer.ToArray();
                    // Every 16 bytes is one record; each record ParseRec rejects raises err, and
                    // the count is logged below when above zero.
                    for (int i = 0; i < buffer.Length; i += 16)
                    {
                        if (!ParseRec(buffer, i))
                        {
                            err++;
                        }
                    }

                    if (err > 0)
                    {
                        printText("Не удалось расшифровать " + err.ToString() + " записей");
                    }
                    RefreshGrid();
                }
                else
                    Thread.Sleep(500);

                //Отключение анимации ожидания
                labelWait.Visibility = Visibility.Hidden;
                printText("Чтение завершено");
            });
        }

        /// <summary>
        /// Чтение записей по их номеру
        /// </summary>
        private void ReadOnNumber()
        {
            // The input is validated before anything else is done, and the list is cleared only
            // after the numbers pass; the 69999 limit is checked after that.
            this.Dispatcher.Invoke(() => { 
                // Empty or non-numeric numbers, or an end below the start, get the "enter
                // numbers" message.
                if(UInt32.TryParse(cntStart.Text, out UInt32 start) && UInt32.TryParse(cntEnd.Text, out UInt32 end) && end >= start)
                {
                    // Reading by number replaces the current rows instead of appending to them.
                    recordsList.Clear();
                    printText("Чтение по номеру");
                    UInt32[] Numbers = new UInt32[2];
                    Numbers[0] = start;
                    //Если номер больше 70000
                    if (Numbers[0] > 69999 || end > 69999)
                    {
                        MessageBox.Show("Максимальное количество записей 69999");
                        labelWait.Visibility = Visibility.Hidden;
                        archive = "";
                        return;
                    }
                    printText("Чтение с " + Numbers[0].ToString() + " по " + end.ToString());
                    // The second element is a count, not an end: start 10 and end 19 give 10
                    // records.
                    Numbers[1] = end - Numbers[0] + 1;
                    if (!main.demoMode)
                    {
                        main.pg.ReadArchiveZapis(Numbers);
                        buffer = main.pg.buffer.ToArray();
                        // Failed records are silently left out here; unlike ReadAll and
                        // ReadUnread, no count is logged.
                        for (int i = 0; i < buffer.Length; i += 16)
                        {
                            ParseRec(buffer, i);
                        }
                        RefreshGrid();
                    }
                    else
                        Thread.Sleep(500);

                    printText("Чтение завершено");
                }
                else
                    Application.Current.Dispatcher.Invoke(new Action(() => MessageBox.Show("Введите номера", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand)));
                // Reached on both branches, so the wait label is hidden whether the read ran or
                // the input was refused.
                labelWait.Visibility = Visibility.Hidden;
            });          
        }

        /// <summary>
        /// Чтение всего архива
        /// </summary>
        private void ReadAll()
        {
            this.Dispatcher.Invoke(() => {
                // err starts at -1, so the first failed record is not counted: one failure logs
                // nothing, and three failures log "2".
                int err = -1; //Счетчик ошибок
                printText("Чтение всего архива");
                if (!main.demoMode)
                {
                    // Rows are appended to recordsList without clearing it, so reading twice shows
                    // the records twice unless the grid is cleared in between.
                    main.pg.ReadArchiveAll();
                    buffer = main.pg.buffer.ToArray();
                    for (int i = 0; i < buffer.Length; i += 16)
                    {
                        if (!ParseRec(buffer, i))
                        {
                            err++;
                        }
                    }
                    if (err > 0)
                    {
                        printText("Не удалось расшифровать " + err.ToString() + " записей");
                    }
                    RefreshGrid();
                }
                else
                    Thread.Sleep(500);

                labelWait.Visibility = Visibility.Hidden;
                printText("Чтение завершено");
            });
        }

        /// <summary>
        /// Чтение архива по дате
        /// </summary>
        private void ReadOnDate()
        {
            this.Dispatcher.Invoke(() => { 
                if (!String.IsNullOrEmpty(dtStart.Text) && !String.IsNullOrEmpty(dtEnd.Text))
                {
                    // Convert.ToDateTime parses with the current culture; the result converts to
                    // DateTimeOffset with the local offset.
                    DateTimeOffset start = Convert.ToDateTime(dtStart.Text);
                    DateTimeOffset end = Convert.ToDateTime(dtEnd.Text);
                    printText("Чтение с " + dtStart.Text + " по " + dtEnd.Text);
                    UInt32[] arrTime = new UInt32[2];
                    // Both bounds become whole seconds since 1 Jan 1970 (86400 for one day after
                    // it), matching the Unix-seconds field that ParseRec decodes; the fraction is
                    // dropped by the cast.
                    arrTime[0] = (UInt32)(start.Subtract(new DateTime(1970, 1, 1))).TotalSeconds;
                    arrTime[1] = (UInt32)(end.Subtract(new DateTime(1970, 1, 1))).TotalSeconds;
                    if (!main.demoMode)
                    {
                        main.pg.ReadArchiveDate(arrTime);
                        buffer = main.pg.buffer.ToArray();

                        for (int i = 0; i < buffer.Length; i += 16)
                        {
                            // As in ReadOnNumber, the return value is ignored and failures are not
                            // counted.
                            ParseRec(buffer, i);
                        }
                        RefreshGrid();
                    }
                    else
                        Thread.Sleep(500);

                    printText("Чтение завершено");
                }
                else
                    Application.Current.Dispatcher.Invoke(new Action(() => MessageBox.Show("Введите дату", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand)));

                labelWait.Visibility = Visibility.Hidden;
            });
        }

        /// <summary>
        /// Очистка датагрида
        /// </summary>
        private void Clear()
        {
            this.Dispatcher.Invoke(() => {
                // Both lists are cleared; they are often the same object, in which case the second
                // call finds it already empty.
                fullArchive.records.Clear();
                recordsList.Clear();
                RefreshItemsSource();
                printText("Очистка");
            });
        }

        /// <summary>
        /// Открытие файла
        /// </summary>
        private void OpenFile()
        {
            this.Dispatcher.Invoke(() => {
                // The list is emptied before the dialog opens, so cancelling leaves the grid empty
                // and the log still says the file was read.
                recordsList.Clear(); //Очистка
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Filter = "PG Archive files (*.arc)|*.arc";
                if (openFileDialog.ShowDialog() == true)
                {
                    DeserializeArchive(openFileDialog.FileName);
                }
                // RefreshGrid also clears main.pg.buffer and reapplies the date format after
                // loading.
                RefreshGrid();
                printText("Считано из файла");
            });
        }

        /// <summary>
        /// Сохранение в файл
        /// </summary>
        private void SaveFile()
        {
            this.Dispatcher.Invoke(() => {
                // dGrid.Items counts only rows that pass the current filter, while
                // SerializeArchive writes the whole of recordsList; a filter that hides every row
                // therefore blocks saving.
                if (dGrid.Items.Count > 0)
                {
                    SaveFileDialog sfd = new SaveFileDialog();
                    sfd.Filter = ".arc|*.arc";
                    if (sfd.ShowDialog() == true)
                    {
                        SerializeArchive(sfd.FileName);
                        printText("Файл сохранен");
                    }
                }
                else
                    MessageBox.Show("Данные для сохранения отсутствуют\nСчитайте архив", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
            });
        }

        /// <summary>
        /// Открытие из excel
        /// </summary>
        private void OpenExcel()
        {
            this.Dispatcher.Invoke(() => {
                // Loading from CSV replaces the current rows; the list is emptied before the
                // dialog opens, so cancelling leaves the grid unchanged until the next rebind.
                recordsList.Clear(); //Очистка
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Filter = ".csv|*.csv";
                if (openFileDialog.ShowDialog() == true)
                {
                    // Encoding.Default matches the encoding SaveExcel writes with, so the Cyrillic
                    // header and event names round-trip between the two.
                    String[] recs = File.ReadAllLines(openFileDialog.FileName, Encoding.Default);
                    // Starts at 1 to skip the header row written by SaveExcel.
                    for (int i = 1; i < recs.Length; i++)
                    {
                        // Column order is number, date, status, temperature, errors, event type,
                        // concentration, the same order SaveExcel writes.
                        String[] rec = recs[i].Split(';');
                        ArchiveRecord archiveRecord = new ArchiveRecord();
                        archiveRecord.ID = Convert.ToUInt32(rec[0]);
                        archiveRecord.Date = Convert.ToDateTime(rec[1]);
                        archiveRecord.Status = Convert.ToUInt16(rec[2]);
                        archiveRecord.Температура = Convert.ToSByte(rec[3]);
                        archiveRecord.Ошибки = Convert.ToByte(rec[4]);
                        archiveRecord.Тип_записи = rec[5];
                        archiveRecord.Концентрация = Convert.ToDouble(rec[6]);

                        recordsList.Add(archiveRecord);
                    }
                    // Only rebinds; unlike RefreshGrid, this leaves main.pg.buffer and the date
                    // column format untouched.
                    RefreshItemsSource();
                }
            });
        }

        /// <summary>
        /// Сохранение файла в формате excel
        /// </summary>
        private void SaveExcel()
        {
            this.Dispatcher.Invoke(() => { 
                // Header row that OpenExcel skips; its column order must stay in step with both
                // the row builder below and OpenExcel's field indexes.
                String rec = "Номер; Дата и время; Статус; Температура; Ошибки; Тип записи; Концентрация;";
                List<string> listRecords = new List<string>();
                listRecords.Add(rec);

                SaveFileDialog saveFileDialog = new SaveFileDialog();
                // The suggested name is the device number followed directly by today's date in
                // yyyy_MM_dd form, with no separator between them.
                saveFileDialog.FileName = main.pg.device_number.ToString() + DateTime.Now.ToString("yyyy_MM_dd");

                saveFileDialog.Filter = ".csv|*.csv";
                if (saveFileDialog.ShowDialog() == true)
                {
                    // Exports every row of recordsList, regardless of any filter active on the
                    // grid.
                    for (int i = 0; i < recordsList.Count; i++)
                    {
                        rec = recordsList[i].ID.ToString();
                        // The date uses the current culture's default format, which OpenExcel's
                        // Convert.ToDateTime reads back in the same culture.
                        rec += ";" + recordsList[i].Date.ToString();
                        rec += ";" + recordsList[i].Status.ToString();
                        rec += ";" + recordsList[i].Температура.ToString();
                        rec += ";" + recordsList[i].Ошибки.ToString();
                        rec += ";" + recordsList[i].Тип_записи;
                        // A dot in the concentration becomes a comma, so 12.5 is written as 12,5;
                        // the date keeps its dots.
                        rec += ";" + recordsList[i].Концентрация.ToString().Replace(".", ",");

                        listRecords.Add(rec);
                    }
                    // WriteAllLines overwrites an existing file and ends each row with a line
                    // break.
                    File.WriteAllLines(saveFileDialog.FileName, listRecords, Encoding.Default);
                    RefreshItemsSource();
                }
            });
        }

        /// <summary>
        /// Очистка журнала
        /// </summary>
        private void ClearJournal()
        {
            this.Dispatcher.Invoke(() => {
                // Removes every block, then logs the action; printText adds its own newline, so
                // the message ends with an empty line.
                mainRich.Document.Blocks.Clear(); //Очистка журнала
                printText("Очистка журнала\n");
            });
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the selection leaves the current filter in place; ResetFilterBtn_Click
            // removes it separately.
            if ((sender as ComboBox).SelectedItem != null)
            {
                // Matches rows whose event text contains the selected entry. This replaces any
                // date filter, because the grid holds only one Filter at a time.
                dGrid.Items.Filter = new Predicate<object>(x => (x as ArchiveRecord).Тип_записи.Contains((sender as ComboBox).SelectedItem.ToString()));
            }
        }

        /// <summary>
        /// Builds one predicate from whichever of the two date pickers has a value; with neither
        /// set, the filter is removed.
        /// </summary>
        private void MakeDateFilter(object sender, SelectionChangedEventArgs e)
        {
            Predicate<object> filter;
            if (dateFromFilter.SelectedDate != null)
            {
                if (dateToFilter.SelectedDate != null)
                {
                    // The upper bound is one day after the chosen "to" date, so rows on that day
                    // are kept: a "to" date of day D at midnight lets through anything up to
                    // midnight starting day D+1. The predicates read the pickers again each time a
                    // row is tested.
                    filter = new Predicate<object>(x => (x as ArchiveRecord).Date <= dateToFilter.SelectedDate.Value.AddDays(1) && 
                                                         (x as ArchiveRecord).Date >= dateFromFilter.SelectedDate);
                }
                else
                    filter = new Predicate<object>(x => (x as ArchiveRecord).Date >= dateFromFilter.SelectedDate);  
            }
            else if (dateToFilter.SelectedDate != null)
            {
                filter = new Predicate<object>(x => (x as ArchiveRecord).Date <= dateToFilter.SelectedDate.Value.AddDays(1));
            }
            else
                filter = null;

            // Assigning the filter replaces any event-type filter set by
            // ComboBox_SelectionChanged.
            dGrid.Items.Filter = filter;
           

        }

        /// <summary>
        /// Чтение всего архива
        /// </summary>
        /// <param name="sender">Кнопка</param>
        /// <param name="e">Параметры</param>
        private void GetArchiveButton_Click(object sender, RoutedEventArgs e)
        {
            // Picked up by ArchiveThread on its next pass.
            archive = "All";
        }


        /// <summary>
        /// Кнопка чтения по номерам
        /// </summary>
        /// <param name="sender">Кнопка</param>
        /// <param name="e">Параметры</param>
        private void ReadNumberBtn_Click(object sender, RoutedEventArgs e)
        {
            // An empty or non-numeric end number passes through so ReadOnNumber can show its
            // "enter numbers" message. Otherwise the end must not exceed the count shown in
            // CountArchiveLabel.
            if (!UInt32.TryParse(cntEnd.Text, out UInt32 end) || Convert.ToUInt32(CountArchiveLabel.Content.ToString().Split(':')[1]) >= end)
                archive = "Number";
            else
                MessageBox.Show("Записей в архиве: " + CountArchiveLabel.Content.ToString().Split(':')[1], "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        private void CleardGridButton_Click(object sender, RoutedEventArgs e)
        {
            // Handled by Clear through the polling thread, like the read commands.
            archive = "Clear";
        }

        /// <summary>
        /// Кнопка чтения по дате
        /// </summary>
        /// <param name="sender">Кнопка</param>
        /// <param name="e">Параметры</param>
        private void ReadDateBtn_Click(object sender, RoutedEventArgs e)
        {
            // Date validation happens later, in ReadOnDate, on the UI thread.
            archive = "Date";
        }

        /// <summary>
        /// Кнопка сброса фильтров
        /// </summary>
        /// <param name="sender">Кнопка</param>
        /// <param name="e">Параметры</param>
        private void ResetFilterBtn_Click(object sender, RoutedEventArgs e)
        {
            // The grid filter is cleared last, so no predicate is left behind whatever the
            // selection-change handlers do as the controls are reset.
            eventFilter.SelectedItem = null;
            dateFromFilter.SelectedDate = null; 
            dateToFilter.SelectedDate = null; 
            dGrid.Items.Filter = null; 
        }

        /// <summary>
        /// Кнопка чтения из файла
        /// </summary>
        /// <param name="sender">Кнопка</param>
        /// <param name="e">Параметры</param>
        private void ReadFromFile_Click(object sender, RoutedEventArgs e)
        {
            // The file dialog is opened by OpenFile, inside the polling thread's Invoke.
            archive = "OpenFile";
        }

        /// <summary>
        /// Кнопка сохранения в файл
        /// </summary>
        /// <param name="sender">Кнопка</param>
        /// <param name="e">Параметры</param>
        private void SaveBtn_Click(object sender, RoutedEventArgs e)
        {
            // The empty-grid check and the save dialog happen in SaveFile.
            archive = "SaveFile";
        }

        /// <summary>
        /// Кнопка очистки журнала
        /// </summary>
        /// <param name="sender">Кнопка</param>
        /// <param name="e">Параметры</param>
        private void CleardJournalButton_Click(object sender, RoutedEventArgs e)
        {
            // Routed through the polling thread, like the other commands.
            archive = "ClearJournal";
        }

        /// <summary>
        /// Событие нажатия на выпадающее меню
        /// </summary>
        /// <param name="sender">Выпадающее меню</param>
        /// <param name="e">Параметры</param>
        private void eventFilter_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The dropdown is refilled from typeOfRec on each press, so it offers all 21 event
            // names, including the first one, which is also the text for event value 0.
            eventFilter.ItemsSource = typeOfRec; //Возможные варианты для типа события
            eventFilter.Items.Refresh();
            eventFilter.UpdateLayout();
            CollectionViewSource.GetDefaultView(eventFilter.ItemsSource).Refresh();
        }

        /// <summary>
        /// Чтение непроитанных
        /// </summary>
        /// <param name="sender">Кнопка</param>
        /// <param name="e">Параметры</param>
        private void ReadUnreadBtn_Click(object sender, RoutedEventArgs e)
        {
            // This button is hidden when main.pg.newSoft is above zero.
            archive = "ReadUnread";
        }

        /// <summary>
        /// Кнопка чтения из excel
        /// </summary>
        /// <param name="sender">Кнопка</param>
        /// <param name="e">Параметры</param>
        private void ReadFromExcel_Click(object sender, RoutedEventArgs e)
        {
            // Routed to OpenExcel through the polling thread.
            archive = "OpenExcel";
        }

        /// <summary>
        /// Кнопка записи в excel
        /// </summary>
        /// <param name="sender">Кнопка</param>
        /// <param name="e">Параметры</param>
        private void SaveExcelBtn_Click(object sender, RoutedEventArgs e)
        {
            // Routed to SaveExcel through the polling thread.
            archive = "SaveExcel";
        }

        /// <summary>
        /// Ограничение допустимых типов при чтении файла архива
        /// </summary>
        private sealed class ArchiveBinder : System.Runtime.Serialization.SerializationBinder
        {
            /// <summary>
            /// Called by BinaryFormatter for each type named in the stream; a name that does not
            /// resolve, or a type IsAllowed rejects, stops deserialization with
            /// SerializationException.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = Type.GetType(typeName + ", " + assemblyName);
                if (type == null || !IsAllowed(type))
                    throw new System.Runtime.Serialization.SerializationException("Недопустимый тип в файле архива: " + typeName);
                return type;
            }

            private static bool IsAllowed(Type type)
            {
                // Arrays are judged by their element type, which also covers the internal array a
                // List holds.
                if (type.IsArray)
                    return IsAllowed(type.GetElementType());
                if (type.IsGenericType)
                {
                    Type definition = type.GetGenericTypeDefinition();
                    // Only List<> and Nullable<> are accepted as generics, and only when every
                    // type argument passes too. For example, List<ArchiveRecord> passes when
                    // ArchiveRecord lives in FullArchive's assembly, while any Dictionary is
                    // refused.
                    return (definition == typeof(List<>) || definition == typeof(Nullable<>)) && type.GetGenericArguments().All(IsAllowed);
                }
                // Non-generic types pass only if they come from FullArchive's own assembly or are
                // primitives, enums, string, DateTime, TimeSpan or decimal.
                return type.Assembly == typeof(FullArchive).Assembly || type.IsPrimitive || type.IsEnum
                    || type == typeof(string) || type == typeof(DateTime) || type == typeof(TimeSpan) || type == typeof(decimal);
            }
        }
    }
}
