/*
 * This window shows a live camera preview and offers three ways to make a file: a single snapshot,
 * a video recording, or a timed series of snapshots that FFmpeg (through NReco) joins into an mp4.
 * The flags isCapturing, isRecording and isPhotograph hold the current mode. path holds the newest
 * file, and forApply records whether the last action was a recording or a series. SendMemory
 * writes the chosen path, or "cancel", into a named memory-mapped file, and Exit then ends the
 * process. Several DispatcherTimers run on the UI thread: one keeps the device list in step with
 * the connected cameras every second, and the others drive the series, its time limit, button
 * blinking and the wait for a snapshot file.
 */
using Microsoft.Expression.Encoder.Devices;
using NReco.VideoConverter;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using System.Text;
using System.Threading.Tasks;

namespace VideoEditor
{
    public partial class DocCam : MovedWindow
    {
        private bool isRecording = false;//регистрация факта видеозаписи
        private bool isCapturing = false;//регистрация факта подключения 
        /// <summary>
        /// Set only by the exit button. It tells Exit to delete the recording or series images
        /// instead of keeping them.
        /// </summary>
        private bool notSave = false;
        /// <summary>
        /// Counts the series shots. photoTimer stops the series when this reaches 999.
        /// </summary>
        private int picID = 0;//счетчик Id снимков
        /// <summary>
        /// Result of the last imagesToVideo call: true only when images were found and FFmpeg
        /// finished without throwing.
        /// </summary>
        private bool isDone = false;
        private bool isPhotograph = false; //регистрация фото сессии

        /// <summary>
        /// Refilled by timerTick. videoDevices_SelectionChanged looks up the combo box's
        /// SelectedIndex in this list, so the combo items must be kept in the same order.
        /// </summary>
        public Collection<EncoderDevice> VideoDevices { get; set; }
        public Collection<EncoderDevice> AudioDevices { get; set; }

        /// <summary>
        /// Послать в выделенную память путь к файлу
        /// </summary>
        /// <param name="message">Путь к файлу</param>
        private void SendMemory(string message)
        {
            // Layout in the map: a UInt16 byte count at offset 54, then the UTF-8 bytes from
            // offset 56. A map created here at 1000 bytes therefore has room for at most 944
            // message bytes.
            Byte[] buffer = Encoding.UTF8.GetBytes(message);
            try
            {
                MemoryMappedFile mmf = MemoryMappedFile.OpenExisting("SOVAMESSANGER");
                MemoryMappedViewAccessor accessor = mmf.CreateViewAccessor();
                accessor.Write(54, (UInt16)buffer.Length);
                accessor.WriteArray(56, buffer, 0, buffer.Length);
            }
            catch
            {
                // Reached when the map cannot be opened, for example when no process has created
                // it yet. A new 1000-byte map with the same name is created and the same two
                // writes are made.
                MemoryMappedFile mmf = MemoryMappedFile.CreateNew("SOVAMESSANGER", 1000);
                MemoryMappedViewAccessor accessor = mmf.CreateViewAccessor();
                accessor.Write(54, (UInt16)buffer.Length);
                accessor.WriteArray(56, buffer, 0, buffer.Length);
            }
        }

        //Значения для сравнения
        private string path = string.Empty; //Переменная с путем к файлу
        private string extension = string.Empty;//Расширение итогового файла
        /// <summary>
        /// Holds "recVideo", "timeLapse" or "". applyBtn_Click and Exit read it to decide what to
        /// send or delete.
        /// </summary>
        private string forApply = "";//Для применения необходимой команды по окончанию захвата видеопотока на клиентской части
        private string tempDir = Path.GetTempPath() + @"tempsova\";//Папка для временных файлов
        private DispatcherTimer checkDeviceTimer = new DispatcherTimer();//Таймер проверки наличия камеры в compobox
        private List<string> serialPhotos = new List<string>();//Список для запоминания последовательности серии фотографий
        private string dirForSnapShots = Path.GetTempPath() + @"tempsova\Snapshots\";//Путь к папке для сохранения изображений

        //Таймеры
        private DispatcherTimer photoSessionTimer = new DispatcherTimer();
        /// <summary>
        /// killerTimer ends a series after the chosen duration, flashingTimer blinks the active
        /// button, and searchPhotoTimer waits for a single snapshot file.
        /// </summary>
        private DispatcherTimer killerTimer = new DispatcherTimer();
        private DispatcherTimer flashingTimer = new DispatcherTimer();
        private DispatcherTimer searchPhotoTimer = new DispatcherTimer();

        //Звуки
        private string startRecSound = AppDomain.CurrentDomain.BaseDirectory + @"Data\startRec.mp3";//Звуковой сигнал начала захвата видеопотока
        private string stopRecSound = AppDomain.CurrentDomain.BaseDirectory + @"Data\endRec.mp3";//Звуковой сигнал окончания захавата видеопотока

        /// <summary>
        /// Builds the device list, points both WebcamViewer output folders at tempDir and starts
        /// the preview on the first camera. If the preview throws, the window shows a message and
        /// closes.
        /// </summary>
        public DocCam()
        {
            InitializeComponent();

            //Обработка выбора устрйоств захвата видеопотока
            this.DataContext = this;
            //Поиск подключенных устройств захвата видеопотока
            VideoDevices = EncoderDevices.FindDevices(EncoderDeviceType.Video);
            //Поиск подключенных устройств захвата звука
            AudioDevices = EncoderDevices.FindDevices(EncoderDeviceType.Audio);
            //Проверка наличия устройств захвата видеопотока
            foreach (EncoderDevice videoDevice in VideoDevices)
            {
                VidDevices.Items.Add(videoDevice.Name);
            }
            WebcamViewer.ImageDirectory = tempDir;
            WebcamViewer.VideoDirectory = tempDir;
            if (VideoDevices.Count != 0)
            {
                // Setting SelectedIndex raises SelectionChanged, which assigns
                // WebcamViewer.VideoDevice before startCapturing runs.
                VidDevices.SelectedIndex = 0;
                try
                {
                    startCapturing();
                }
                catch
                {
                    QMessage.Show("Камера не поддерживается.", MessageBoxButton.OK);
                    this.Close();
                }
            }
        }

        /// <summary>
        /// The timer handlers are attached only here, so each timer gets its handler once per
        /// window load.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            //Заполнение comboBox
            fillingComboBoxes();
            //Объявление таймера и запуск
            checkDeviceTimer.Tick += new EventHandler(timerTick);
            // The device list is polled once per second for as long as the window is open. Exit
            // stops this timer.
            checkDeviceTimer.Interval = new TimeSpan(0, 0, 1);
            checkDeviceTimer.Start();

            //Создание директории для фотографий из серии
            if (!Directory.Exists(dirForSnapShots))
            {
                Directory.CreateDirectory(dirForSnapShots);
            }

            //Объявление таймеров для фото сессии
            photoSessionTimer.Tick += new EventHandler(photoTimer);
            killerTimer.Tick += new EventHandler(killTimer);
            flashingTimer.Tick += new EventHandler(flashTimer);
            searchPhotoTimer.Tick += new EventHandler(searchTimer);
            // When the rendered width or height is odd, a half-pixel margin on that axis is
            // applied. If both are odd, the height margin is the one that stays.
            if (WebcamViewer.RenderSize.Width % 2 != 0)
            {
                WebcamViewer.Margin = new Thickness(0.5, 0, 0.5, 0);
            }
            if (WebcamViewer.RenderSize.Height % 2 != 0)
            {
                WebcamViewer.Margin = new Thickness(0, 0.5, 0, 0.5);
            }
            //Фиксация расположения окна
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            VidDevices.SelectedIndex = 1;
        }

        /// <summary>
        /// Удаление неиспользуемого видеофайла
        /// </summary>
        private void removeRecVideo()
        {
            if ((path != string.Empty) && (path != ""))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Очистка папки
        /// </summary>
        /// <param name="files">Массив файлов в директории</param>
        private void removeImages(FileInfo[] files)
        {
            foreach (FileInfo fileInfo in files)
            {
                fileInfo.Delete();
            }
        }

        /// <summary>
        /// Опрос доступных устройств захвата видеопотока/захвата звука
        /// </summary>
        /// <param name="sender">Ссылка на таймер</param>
        /// <param name="e">Параметры события таймера</param>
        public void timerTick(object sender, EventArgs e)
        {
            // combobox is a snapshot of the names currently listed. foundDevices holds the names
            // reported now, in device order. The two are compared to see whether cameras were
            // added, removed or reordered.
            List<string> combobox = new List<string>();
            List<string> foundDevices = new List<string>();

            foreach (object obj in VidDevices.Items)
            {
                combobox.Add(obj.ToString());
            }
            // VideoDevices is replaced on every tick, so the combo box order must be rebuilt from
            // foundDevices to keep index lookups valid.
            VideoDevices = EncoderDevices.FindDevices(EncoderDeviceType.Video);
            AudioDevices = EncoderDevices.FindDevices(EncoderDeviceType.Audio);
            string nameOfDev = "";
            for (int i = 0; i < VideoDevices.Count; i++)
            {
                foundDevices.Add(VideoDevices[i].Name);
            }
            // Any exception in a tick, such as a null SelectedItem, is swallowed by the empty
            // catch, and the timer keeps ticking.
            try
            {
                // This first case runs when both lists are non-empty but differ in content or
                // order. SequenceEqual compares position by position, so a pure reorder also
                // counts as a change.
                if ((foundDevices.Count != 0) && (combobox.Count != 0) && (!combobox.SequenceEqual(foundDevices)))
                {
                    nameOfDev = VidDevices.SelectedItem.ToString();
                    if (isRecording)
                    {
                        // The match is by substring. A recording continues untouched as long as
                        // any found name contains the selected name, and the return skips the
                        // remaining cases for this tick.
                        if (foundDevices.Exists(s => s.Contains(nameOfDev)))
                        {
                            return;
                        }
                        // The selected camera is gone: recording is stopped and abandoned, its
                        // partial file deleted, the list rebuilt and the preview started again.
                        isCapturing = false;
                        QMessage.Show("Ошибка! Устройство видеозаписи не найдено!", MessageBoxButton.OK);
                        VidDevices.Items.Clear();
                        foreach (string videoDevice in foundDevices)
                        {
                            VidDevices.Items.Add(videoDevice);
                        }
                        VidDevices.SelectedIndex = 0;
                        VidDevices.IsEnabled = true;
                        stopRecording();
                        isRecording = false;
                        
                        File.Delete(path);
                        path = "";
                        startCapturing();
                    }

                    // A running series is stopped, but its images stay in the snapshot folder, so
                    // Apply can still turn them into a video.
                    if (isPhotograph)
                    {
                        if (foundDevices.Exists(s => s.Contains(nameOfDev))) 
                        {
                            return;
                        }
                        stopPhotoSession();
                        isPhotograph = false;
                        VidDevices.Items.Clear();
                        foreach (string videoDevice in foundDevices)
                        {
                            VidDevices.Items.Add(videoDevice);
                        }
                        VidDevices.SelectedIndex = 0;
                    }
                    else
                    {
                        // With no recording or series active, the list is rebuilt. Clearing the
                        // items drops the selection to -1, so the previously chosen camera is
                        // selected again if it is still present, and otherwise the first camera is
                        // selected. Each selection raises SelectionChanged, which rebinds
                        // WebcamViewer.VideoDevice to the refreshed list.
                        VidDevices.Items.Clear();
                        foreach (string videoDevice in foundDevices)
                        {
                            VidDevices.Items.Add(videoDevice);
                            if (videoDevice == nameOfDev)
                            {
                                VidDevices.SelectedItem = nameOfDev;
                            }
                            else if (!foundDevices.Contains(nameOfDev))
                            {
                                VidDevices.SelectedIndex = 0;
                            }
                        }
                    }
                }
                // The first cameras appeared while the list was empty: fill it, select the
                // first and start its preview.
                if ((foundDevices.Count != 0) && (combobox.Count == 0))
                {
                    for (int i = 0; i < foundDevices.Count; i++)
                    {
                        VidDevices.Items.Add(foundDevices[i]);
                    }
                    VidDevices.SelectedIndex = 0;
                    startCapturing();
                }
                // The last camera was removed. The list is emptied and isCapturing is cleared, so
                // the snapshot, record and series buttons refuse to start. An active recording is
                // stopped and its file deleted, and an active series is stopped.
                if ((foundDevices.Count == 0) && (combobox.Count != 0))
                {
                    isCapturing = false;
                    VidDevices.Items.Clear();
                    if (isRecording)
                    {
                        QMessage.Show("Ошибка! Устройство видеозаписи не найдено!", MessageBoxButton.OK);
                        VidDevices.IsEnabled = true;
                        stopRecording();
                        isRecording = false;
                        File.Delete(path);
                        path = "";
                    }
                    if (isPhotograph)
                    {
                        QMessage.Show("Ошибка! Устройство видеозаписи не найдено!", MessageBoxButton.OK);
                        stopPhotoSession();
                        isPhotograph = false;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Обработка таймера захвата снимков из последовательности 
        /// </summary>
        /// <param name="sender">Переменная таймера</param>
        /// <param name="e">Параметры события таймера</param>
        public void photoTimer(object sender, EventArgs e)
        {
            // Takes one shot per tick. startPhotoSession has already taken the first one, so with
            // picID starting at 0 the series ends after 999 shots. That count matches the names
            // image000 to image998 used by imagesToVideo.
            snapSerialShot();
            picID++;
            if (picID == 999)
            {
                photoSessionTimer.Stop();
            }
        }

        /// <summary>
        /// Таймер-киллер окончания захвата снимков из случайной сессии
        /// </summary>
        /// <param name="sender">Переменная таймера</param>
        /// <param name="e"> Параметры события таймера</param>
        public void killTimer(object sender, EventArgs e)
        {
            // Called when the session length set in the time combo boxes runs out. It ends the
            // series and converts the images right away.
            stopPhotoSession();
            recVideo.IsEnabled = true;
            photo.IsEnabled = true;
            isPhotograph = false;
            VidDevices.IsEnabled = true;
            // On success imagesToVideo has already sent the path and started the exit, which runs
            // on a background task. The lines after this call still execute.
            imagesToVideo();
            if (!isDone)
            {
                QMessage.Show("Фотографии отсутствуют!", MessageBoxButton.OK);
                return;
            }
            extension = ".mp4";
        }

        /// <summary>
        /// Мигание активной кнопки
        /// </summary>
        /// <param name="sender">Переменная таймера</param>
        /// <param name="e">Параметры события таймера</param>
        public void flashTimer(object sender, EventArgs e)
        {

            // With neither mode active, the fresh Button belongs to no window, so the fade has no
            // visible effect.
            Button button = new Button();
            if (isRecording)
            {
                button = recVideo;
            }
            if (isPhotograph)
            {
                button = serialShot;
            }
            // The two animations hold their end values, so Opacity reads exactly 1 or 0 only after
            // a fade has finished. Mid-fade values match neither check, and nothing new starts.
            // With a 500 ms tick, the button fades out over 500 ms and back in over 100 ms.
            if (button.Opacity == 1)
            {
                attenuation(button);
            }
            if (button.Opacity == 0)
            {
                emersion(button);
            }
        }

        /// <summary>
        /// Поиск созданных снимков во врменной директории для отправки в редактор
        /// </summary>
        /// <param name="sender">Переменная таймера</param>
        /// <param name="e">Параметры события таймера</param>
        public void searchTimer(object sender, EventArgs e)
        {
            // Checked every 100 ms after a single snapshot. Once a .Jpeg in tempDir has the same
            // file name as path, the path is sent and the process exits.
            DirectoryInfo tempFolder = new DirectoryInfo(tempDir);
            
            foreach (FileInfo file in tempFolder.GetFiles("*.Jpeg"))
            {
                if (file.Name == Path.GetFileName(path))
                {
                    SendMemory(path);
                    searchPhotoTimer.Stop();
                    Exit();
                }
            }
        }

        /// <summary>
        /// Форматирование имени файла
        /// </summary>
        /// <param name="date">Текущая дата</param>
        private string getDateForName(string date)
        {
            // The argument is ignored, and the current time in the current culture's format is
            // used instead. Colons, spaces, dots and slashes become underscores, so a value shaped
            // like "d.m.y h:m:s" becomes "d_m_y_h_m_s". Two calls within the same second give the
            // same name.
            date = DateTime.Now.ToString();
            date = date.Replace(':', '_');
            date = date.Replace(' ', '_');
            date = date.Replace('.', '_');
            date = date.Replace('/', '_');
            return date;
        }

        /// <summary>
        /// Начало сбора видеопотока
        /// </summary>
        private void startCapturing()
        {
            WebcamViewer.StartPreview();
            isCapturing = true;
        }

        /// <summary>
        /// Остановка сбора видеопотока
        /// </summary>
        private void stopCapturing()
        {
            WebcamViewer.StopPreview();
            isCapturing = false;
        }

        /// <summary>
        /// Начало сбора аудио и видеопотоков
        /// </summary>
        private void startRecording()
        {
            // The first audio device found is used. Without one, the video is recorded without
            // sound.
            if (AudioDevices.Count != 0)
                WebcamViewer.AudioDevice = AudioDevices[0];
            // path is taken from the viewer's StartRecording, and Stop, Apply and the device timer
            // all work with this file.
            path = WebcamViewer.StartRecording();
        }

        /// <summary>
        /// Остановка сбора видеопотока
        /// </summary>
        private void stopRecording()
        {
            // The blinking is stopped first. If the button stopped faded or mid-fade, it is faded
            // back in so it does not stay dim.
            flashingTimer.Stop();
            if (recVideo.Opacity<1)
            {
                emersion(recVideo);
            }
            WebcamViewer.StopRecording();
        }

        /// <summary>
        /// Сжатие видеопотока при помощи библиотеки nreco-video 
        /// </summary>
        private void videoCompression()
        {
            // Re-encodes tempDir\video.mp4 to H.264 at 1450 kbit/s with the ultrafast preset, into
            // a timestamped mp4 in tempDir. It then sends the new path and deletes the source
            // file.
            FFMpegConverter converter = new FFMpegConverter();
            path = tempDir + getDateForName(path) + ".mp4";
            converter.Invoke(@" -i """ + tempDir + "video.mp4" + "\" -c:v h264 -preset ultrafast -b:v 1450K \"" + path + "\"");
            SendMemory(path);
            File.Delete(tempDir + "video.mp4");
        }

        /// <summary>
        /// Преврашение изображений во временном каталоге в видеофайл
        /// </summary>
        private void imagesToVideo()
        {
            FFMpegConverter converter = new FFMpegConverter();
            string picRate = "5"; //Количество изображений в секунду
            DirectoryInfo snapshotFolder = new DirectoryInfo(dirForSnapShots);
            // Only the camera's .Jpeg snapshots are collected here. The renamed files end in .jpg.
            FileInfo[] files = snapshotFolder.GetFiles("*.Jpeg");
            List<string> fullNameFiles = new List<string>();
            int i;
            foreach (FileInfo file in files)
            {
                fullNameFiles.Add(file.ToString());
            }
            // With no snapshots, isDone is set to false and the method returns without converting,
            // sending or exiting. The callers then show a message.
            if (fullNameFiles.Count == 0)
            {
                isDone = false;
                return;
            }
            else
            {
                i = 0;
                // Each file is renamed to a three-digit sequence in the order GetFiles returns
                // them, because FFmpeg's image%03d pattern reads consecutive numbers starting at
                // 000. For example, i = 7 gives image007, i = 42 gives image042 and i = 123 gives
                // image123.
                foreach (FileInfo file in files)
                {
                    if (i < 10)
                    {
                        file.MoveTo(dirForSnapShots + "image00" + i.ToString() + ".jpg");
                        i++;
                    }
                    else if (i == 10)
                    {
                        file.MoveTo(dirForSnapShots + "image0" + i.ToString() + ".jpg");
                        i++;
                    }
                    else if ((i > 10) && (i < 100))
                    {
                        file.MoveTo(dirForSnapShots + "image0" + i.ToString() + ".jpg");
                        i++;
                    }
                    else if (i > 99)
                    {
                        file.MoveTo(dirForSnapShots + "image" + i.ToString() + ".jpg");
                        i++;
                    }
                }
                path = tempDir + getDateForName(path) + ".mp4";
                try
                {
                    // The images are read at 5 per second and written at 30 fps with libx264, and
                    // -y overwrites an existing output. For example, 50 images give a 10-second
                    // video.
                    converter.Invoke(@"-framerate " + picRate + " -i \"" + dirForSnapShots + "image%03d.jpg\" -c:v libx264 -r 30 \"" + path + "\" -y");
                }
                catch (Exception ex)
                {
                    // A failed conversion is shown and leaves isDone false: the images stay and
                    // no path is sent.
                    MessageBox.Show(ex.Message);
                    isDone = false;
                    return;
                }
                isDone = true;
            }
            // Both the renamed .jpg files and any leftover .Jpeg files are deleted only after a
            // successful conversion.
            removeImages(snapshotFolder.GetFiles("*.jpg"));
            removeImages(snapshotFolder.GetFiles("*.Jpeg"));
            SendMemory(path);
            Exit();
        }

        /// <summary>
        /// Созадние одиночного снимка
        /// </summary>
        private void snapShot()
        {
            path = WebcamViewer.TakeSnapshot();
        }

        /// <summary>
        /// Создание снимков с заданным промежутком
        /// </summary>
        public void snapSerialShot()
        {
            // path always ends up as the newest shot, and serialPhotos keeps every series shot in
            // order.
            path = WebcamViewer.TakeSnapshot();
            serialPhotos.Add(path);
        }

        /// <summary>
        /// Начало сессии фото-таймлапса
        /// </summary>
        private void startPhotoSession()
        {
            // Images from any earlier series are deleted so they do not end up in the new video.
            DirectoryInfo snapshotFolder = new DirectoryInfo(dirForSnapShots);
            removeImages(snapshotFolder.GetFiles("*.jpg"));
            removeImages(snapshotFolder.GetFiles("*.Jpeg"));
            // The combo boxes hold 0 to 59 in order, so each SelectedIndex equals the number
            // shown. For example, 0, 0, 5 gives one shot every 5 seconds.
            photoSessionTimer.Interval = new TimeSpan(intHoursComboBox.SelectedIndex, intMinutesComboBox.SelectedIndex, intSecondsComboBox.SelectedIndex);
            // Series shots go to the snapshot folder rather than tempDir. stopPhotoSession
            // restores tempDir.
            WebcamViewer.ImageDirectory = dirForSnapShots;
            // The first shot is taken immediately. The timer then adds one shot per interval.
            snapSerialShot();
            picID++;
            photoSessionTimer.Start();
            flashingTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);
            flashingTimer.Start();
            // A duration of 0:0:0 means no time limit, and the series runs until Stop, Apply or
            // Exit.
            if (timeHoursComboBox.SelectedIndex == 0 && timeMinutesComboBox.SelectedIndex == 0 && timeSecondsComboBox.SelectedIndex == 0)
            {
                return;
            }
            // For example, 0, 1, 30 ends the series after 90 seconds through killTimer.
            killerTimer.Interval = new TimeSpan(timeHoursComboBox.SelectedIndex, timeMinutesComboBox.SelectedIndex, timeSecondsComboBox.SelectedIndex);
            killerTimer.Start();
        }

        /// <summary>
        /// Остановка сессии фото-таймлапса
        /// </summary>
        private void stopPhotoSession()
        {
            // All three session timers are stopped together, so no further shot, time-out or blink
            // arrives after this.
            if (photoSessionTimer != null)
            {
                photoSessionTimer.Stop();
                killerTimer.Stop();
                flashingTimer.Stop();
                if (serialShot.Opacity<1)
                {
                    emersion(serialShot);
                }
                // Single snapshots are saved to tempDir again, which is where searchTimer looks
                // for them.
                WebcamViewer.ImageDirectory = tempDir;
                VidDevices.IsEnabled = true;
            }
        }

        /// <summary>
        /// Заполнение comboBox
        /// </summary>
        private void fillingComboBoxes()
        {
            fillingComboBox(intHoursComboBox);
            intHoursComboBox.SelectedIndex = 0;
            fillingComboBox(intMinutesComboBox);
            intMinutesComboBox.SelectedIndex = 0;
            fillingComboBox(intSecondsComboBox);
            intSecondsComboBox.SelectedIndex = 0;
            fillingComboBox(timeHoursComboBox);
            timeHoursComboBox.SelectedIndex = 0;
            fillingComboBox(timeMinutesComboBox);
            timeMinutesComboBox.SelectedIndex = 0;
            fillingComboBox(timeSecondsComboBox);
            timeSecondsComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Заполняет comboBox числами от 0 до 59 
        /// </summary>
        /// <param name="comboBox">Объект comboBox</param>
        private void fillingComboBox(ComboBox comboBox)
        {
            // Items are the integers 0 to 59 at indices 0 to 59, which lets code use SelectedIndex
            // as the value.
            for (int i = 0; i < 60; i++)
            {
                comboBox.Items.Add(i);
            }
        }

        /// <summary>
        /// Выбор устрйоств захвата видеопотока
        /// </summary>
        /// <param name="sender">Ссылка на comboBox</param>
        /// <param name="e">Параметры события comboBox</param>
        private void videoDevices_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Index-based lookup: the combo box order must match VideoDevices. A SelectedIndex of
            // -1 after Items.Clear() selects nothing.
            if (VidDevices.SelectedIndex != -1)
                WebcamViewer.VideoDevice = VideoDevices[VidDevices.SelectedIndex];
        }

        /// <summary>
        /// Нажатие по кнопке "Снимок"
        /// </summary>
        /// <param name="sender">Ссылка на кнопку</param>
        /// <param name="e">Параметры события Click</param>
        private void snapShotBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!isCapturing)
            {
                QMessage.Show("Ошибка! Подключите устройство видеозаписи!", MessageBoxButton.OK);
                return;
            }
            if (isPhotograph)
            {
                return;
            }
            if (isRecording)
            {
                return;
            }
            // The snapshot file is located by searchTimer, which then sends its path and exits.
            if (isCapturing)
            {
                snapShot();
                extension = "Jpeg";
                // A 100 ms poll for the snapshot file to appear in tempDir.
                searchPhotoTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
                searchPhotoTimer.Start();
            }
        }

        /// <summary>
        /// Начало записи видеопотока
        /// </summary>
        /// <param name="sender">Ссылка на кнопку</param>
        /// <param name="e">Параметры события Click</param>
        private void recVideo_Click(object sender, RoutedEventArgs e)
        {
            if (isPhotograph)
            {
                return;
            }
            if (isCapturing)
            {
                // A second press while a file is already recorded stops that recording, deletes
                // its file and starts a fresh one.
                if (path != "" && path != string.Empty)
                {
                    WebcamViewer.StopRecording();
                    File.Delete(path);
                    path = "";
                }
                soundSignal(startRecSound);
                startRecording();
                isRecording = true;
                VidDevices.IsEnabled = false;
                flashingTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);
                flashingTimer.Start();
                // Marks the result as a recording, so Apply sends the path and the exit button can
                // delete the file.
                forApply = "recVideo";
            }
            if (!isCapturing)
            {
                QMessage.Show("Ошибка! Подключите устройство видеозаписи!", MessageBoxButton.OK);
                return;
            }
        }

        /// <summary>
        /// Остановка записи
        /// </summary>
        /// <param name="sender">Ссылка на кнопку</param>
        /// <param name="e">Параметры события Click</param>
        private void stop_Click(object sender, RoutedEventArgs e)
        {
            if (isRecording)
            {
                isRecording = false;
                VidDevices.IsEnabled = true;
                soundSignal(stopRecSound);
                // The path is sent before stopping, and the window stays open. Apply can send it
                // again later.
                SendMemory(path);
                stopRecording();
            }
            // A stopped series keeps its images, and forApply stays "timeLapse", so Apply converts
            // them later.
            if (isPhotograph)
            {
                soundSignal(stopRecSound);
                stopPhotoSession();
                isPhotograph = false;
                VidDevices.IsEnabled = true;
                return;
            }
        }

        /// <summary>
        /// Запуск серии снимков с заданным интервалом
        /// </summary>
        /// <param name="sender">Ссылка на кнопку</param>
        /// <param name="e">Параметры события Click</param>
        private void serialShot_Click(object sender, RoutedEventArgs e)
        {
            if (isCapturing)
            {
                if (isPhotograph)
                {
                    return;
                }
                if (isRecording)
                {
                    return;
                }
                if (intHoursComboBox.SelectedIndex == 0 && intMinutesComboBox.SelectedIndex == 0 && intSecondsComboBox.SelectedIndex == 0)
                {
                    QMessage.Show("Установите интервал", MessageBoxButton.OK);
                    return;
                }
                // Starting a new series discards the images of the previous one and resets the
                // shot counter.
                if (forApply == "timeLapse")
                {
                    DirectoryInfo snapshotFolder = new DirectoryInfo(dirForSnapShots);
                    removeImages(snapshotFolder.GetFiles("*.Jpeg"));//удаление случайного снимка
                    removeImages(snapshotFolder.GetFiles("*.jpg"));//удаление тканс-снимков
                    picID = 0;
                }
                // A recording made before this series is deleted, since only one result is kept.
                if (forApply == "recVideo")
                {
                    File.Delete(path);//удаление ненужного тканс-видео файла
                    path = "";
                }
                forApply = "timeLapse";
                soundSignal(startRecSound);
                startPhotoSession();
                isPhotograph = true;
                return;
            }
            QMessage.Show("Ошибка! Подключите устройство видеозаписи!", MessageBoxButton.OK);
        }

        /// <summary>
        /// Выход без создания файла
        /// </summary>
        /// <param name="sender">Ссылка на кнопку</param>
        /// <param name="e">Параметры события Click</param>
        private void ExitBtn_Click(object sender, RoutedEventArgs e)
        {
            // Sends the text "cancel" in place of a path, and notSave makes Exit delete the
            // recorded video or series images.
            SendMemory("cancel");
            notSave = true;
            Exit();
        }

        /// <summary>
        /// Применения настроек
        /// </summary>
        /// <param name="sender">Ссылка на кнопку</param>
        /// <param name="e">Параметры события Click</param>
        private void applyBtn_Click(object sender, RoutedEventArgs e)
        {
            // Exit returns before the process ends, because it only schedules Environment.Exit on
            // a task. The checks below therefore still run, so after this branch the "recVideo"
            // case sends the path a second time.
            if (isRecording)
            {
                SendMemory(path);
                stopRecording();
                extension = "wmv";
                isRecording = false;
                VidDevices.IsEnabled = true;
                Exit();
            }
            // On success imagesToVideo sends the path and exits on its own. The Exit calls below
            // cover the case with no images.
            if (isPhotograph)
            {
                stopPhotoSession();
                isPhotograph = false;
                VidDevices.IsEnabled = true;
                imagesToVideo();
                if (!isDone)
                {
                    QMessage.Show("Фотографии отсутствуют! Не удалось создать видео.", MessageBoxButton.OK);
                    Exit();
                }
                else
                {
                    extension = ".mp4";
                    Exit();
                }
            }
            // Covers a recording already stopped with Stop: the saved path is sent again before
            // exiting.
            if (forApply == "recVideo")
            {
                extension = "wmv";
                forApply = "";
                SendMemory(path);
                Exit();
            }
            else if (forApply == "timeLapse")
            {
                imagesToVideo();
                extension = "mp4";
                Exit();
            }
            else
            {
                Exit();
            }
        }

        /// <summary>
        /// Выход из программы
        /// </summary>
        private void Exit()
        {
            // Recording is stopped before the preview, and the device timer is stopped so no tick
            // changes state during shutdown.
            if (isCapturing && isRecording)
            {
                stopRecording();
                stopCapturing();
            }
            if (isCapturing && !isRecording)
            {
                stopCapturing();
            }
            // Удаляем ненужные файлы
            checkDeviceTimer.Stop();
            // Only on cancel: the recorded video or the series images are deleted, depending on
            // the last mode.
            if (notSave)
            {
                if (forApply == "recVideo")
                {
                    removeRecVideo();
                }
                if (forApply == "timeLapse")
                {
                    DirectoryInfo snapshotFolder = new DirectoryInfo(dirForSnapShots);
                    removeImages(snapshotFolder.GetFiles("*.Jpeg"));
                    removeImages(snapshotFolder.GetFiles("*.jpg"));
                    stopPhotoSession();
                }
            }
            isRecording = false;
            isPhotograph = false;
            // Environment.Exit runs on a thread-pool task, so Exit returns at once, and its
            // caller's remaining statements run before the process ends.
            Task.Factory.StartNew(() =>
            {
                Environment.Exit(0);
            });
        }


        /// <summary>
        /// Эффект затухания кнопки
        /// </summary>
        /// <param name="button">Переменная кнопки</param>
        private void attenuation(Button button)
        {
            DoubleAnimation doubleAnimation = new DoubleAnimation();
            // Starting from the current opacity avoids a jump when a fade-in is still running.
            // emersion below does the same towards 1.
            doubleAnimation.From = button.Opacity;
            doubleAnimation.To = 0;
            doubleAnimation.Duration = TimeSpan.FromMilliseconds(500);
            button.BeginAnimation(OpacityProperty, doubleAnimation);
        }

        /// <summary>
        /// Эффект проявления кнопки
        /// </summary>
        /// <param name="button">Переменная кнопки</param>
        private void emersion(Button button)
        {
            DoubleAnimation doubleAnimation = new DoubleAnimation();
            doubleAnimation.From = button.Opacity;
            doubleAnimation.To = 1;
            doubleAnimation.Duration = TimeSpan.FromMilliseconds(100);
            button.BeginAnimation(OpacityProperty, doubleAnimation);
        }

        private void soundSignal(string fileName)
        {
            // The path is absolute, built from the application directory, so it forms a valid
            // absolute Uri for the MediaElement.
            mediaElement.Source = new Uri(fileName);
            mediaElement.Play();
        }
        private void Window_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            
        }
    }
}
