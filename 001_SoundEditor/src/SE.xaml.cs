/*
 * Edits one sound and hands the result back through a named memory-mapped block: ReadSoundParam
 * takes a "path|repeat|volume" string from it, and Apply writes an MP3 to the temp folder, writes
 * the updated string back and exits the process. Each loaded or recorded sound becomes a 32-bit
 * float stereo WAV in rangeSlider.sound, with an untouched copy in rangeSlider.sourceSound.
 * Effects run on background tasks over the raw float samples after a 58-byte header, and each
 * replaces rangeSlider.sound with a new stream, so checked effects stack. Unchecking an effect or
 * moving the trim range unchecks all of them and rebuilds the sound from sourceSound, cut to the
 * range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NAudio.Wave;
using NAudio.Lame;
using System.IO;
using System.Runtime.InteropServices;
using NAudio.Codecs;
using System.Windows.Threading;
using Microsoft.Win32;
using SoundEditor.Classes;
using System.IO.MemoryMappedFiles;
using System.Windows.Media.Animation;
using VideoEditor;

namespace SoundEditor
{
    public partial class SE : MovedWindow
    {
        /// <summary>
        /// Counter for temporary file names. Being static, it keeps its value across windows in the
        /// same process, so applyBtn_Click starts its search for a free soundStudio_N.mp3 name from
        /// the last number used.
        /// </summary>
        private static int id = 0;

        /// <summary>
        /// Raises timerTick on the UI thread every 500 ms while playing, so the rewind cursor
        /// follows playback; PlaySound starts it and StopSound stops it.
        /// </summary>
        private DispatcherTimer rewPosTimer = new DispatcherTimer();
        /// <summary>
        /// Folder under the user's temp directory where Apply writes its soundStudio_N.mp3 files;
        /// Start recomputes it and creates the folder when it is missing.
        /// </summary>
        private string path = Path.GetTempPath() + "tempsova\\";
        /// <summary>
        /// Holds the shared block most recently opened or created. ReadSoundParam and
        /// SendSoundParam both use the same layout: a ushort byte count at offset 54, followed by
        /// the UTF-8 parameter string at offset 56.
        /// </summary>
        private MemoryMappedFile mmf;
        private Mp3FileReader mp3Reader; 
        /// <summary>
        /// File the current sound came from. Save and Apply copy it unchanged when it is an
        /// untouched MP3, and Apply points it at the new temp file; delete clears it.
        /// </summary>
        private string pathToFile = string.Empty;
        /// <summary>
        /// Extension of the current source: ".mp3", ".wav", or empty after delete, with recording
        /// setting ".wav". Only ".mp3" allows the plain file copy instead of encoding.
        /// </summary>
        private string extension = string.Empty;

        /// <summary>
        /// Output name chosen by applyBtn_Click, later turned into the full path inside the temp
        /// folder.
        /// </summary>
        private string reserveName = string.Empty;
        /// <summary>
        /// Parameters sent back on Apply. Start replaces this object with the parsed incoming
        /// values, and the repeat checkbox handlers keep its repeat flag current.
        /// </summary>
        public SoundOptions so = new SoundOptions();

        /// <summary>
        /// Width of the trim range in slider units when playback started; PlaySound divides the
        /// cursor offset by it to find the starting byte position.
        /// </summary>
        private double soundLenght;

        /// <summary>
        /// Set while effect_Unchecked clears the other boxes, so the Unchecked events this raises
        /// return at once and removeEffect runs only once.
        /// </summary>
        private bool isUnchecedEffect;

        /// <summary>
        /// Microphone input, alive only between StartRec and the RecordingStopped handler.
        /// </summary>
        private IWaveIn waveIn;
        /// <summary>
        /// Writes the recorded buffers into rangeSlider.sound as a WAV; StartRec sets it and
        /// OnRecordingStopped clears it.
        /// </summary>
        private WaveFileWriter waveFileWriter;

        public SE()
        {
            this.InitializeComponent();

            // The parameters are read as soon as the controls exist. Start is queued on the
            // dispatcher, so it runs only after the constructor has returned.
            ReadSoundParam();
        }
        private void ReadSoundParam()
        {
            // Tries up to 1000 times, back to back with no pause, because the block may not exist
            // yet. The first success returns; only when every try fails is the window closed.
            for (int i=0;i<1000;i++)
            {
                try
                {
                    // OpenExisting throws while no block of that name exists, and the catch turns
                    // that into another try.
                    mmf = MemoryMappedFile.OpenExisting("SOVAMESSANGER");
                    var acc = mmf.CreateViewAccessor();
                    // Byte count of the parameter string, written by the other side at offset 54;
                    // the string itself starts at offset 56.
                    var len = acc.ReadUInt16(54);
                    byte[] buffer = new byte[len];
                    acc.ReadArray(56, buffer, 0, buffer.Length);
                    // A length of 0 or 1 means there are no usable parameters. The method still
                    // returns, so the window stays open with nothing loaded and Start never runs.
                    if(len>1)
                    this.Dispatcher.BeginInvoke(new Action(() => Start(System.Text.Encoding.UTF8.GetString(buffer)))); // что бы была возможность обратиться к UI потоку.
                }
                catch
                {
                    continue;
                }
                return;
            }
            Close();
        }
        private void SendSoundParam()
        {
            // Packs the parameters as path|repeat|volume, the layout Start splits on '|'. For
            // example, a path C:\a.mp3 with repeat on and volume 0.5 gives C:\a.mp3|True|0.5 where
            // the culture uses a dot as decimal separator.
            byte[] data = System.Text.Encoding.UTF8.GetBytes(so.pathToFile + "|" + so.repeat.ToString() + "|" + so.volume.ToString());

            try
            {
                mmf = MemoryMappedFile.OpenExisting("SOVAMESSANGER");
                var acc = mmf.CreateViewAccessor();


                // Length first, then the bytes, at the same offsets ReadSoundParam uses, so the
                // reader can size its buffer from offset 54.
                acc.Write(54, (ushort)data.Length);
                acc.WriteArray(56, data, 0, data.Length);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                // When the block cannot be opened, a new 1000-byte block is created under the same
                // name and written with the same layout; that leaves 944 bytes for the string
                // after offset 56.
                mmf = MemoryMappedFile.CreateNew("SOVAMESSANGER", 1000);
                var acc1 = mmf.CreateViewAccessor();
                acc1.Write(54, (ushort)data.Length);
                acc1.WriteArray(56, data, 0, data.Length);
            }
            return;

        }

        private void Start(string param)
        {
            // A fresh options object is filled first and only then assigned to the field.
            SoundOptions so = new SoundOptions();
            // Expects three '|'-separated fields: the path, a bool as bool.ToString writes it, and
            // the volume as a float in the current culture. Fewer fields make the indexing below
            // throw.
            string[] arrParams = param.Split('|');

            so.pathToFile = arrParams[0];
            so.repeat = Convert.ToBoolean(arrParams[1]);
            so.volume = float.Parse(arrParams[2]);

            path = Path.GetTempPath() + "tempsova\\";   
            if (!Directory.Exists(path))    //указанной папки не существует
            {
                Directory.CreateDirectory(path);   //создаем нужную папку
            }

            this.so = so;

            // An empty path disables playing and saving because there is nothing to use; the graph
            // is still built below from whatever rangeSlider.sound holds.
            if (so.pathToFile == null)
            {
                saveToCollectionBtn.IsEnabled = false;
                playStop.IsEnabled = false;
                so.pathToFile = string.Empty;
            }
            else
            {
                if (so.pathToFile.Length == 0)
                {
                    saveToCollectionBtn.IsEnabled = false;
                    playStop.IsEnabled = false;
                }
            }

            if (so.pathToFile != string.Empty)
            {
                FileInfo fileInfo = new FileInfo(so.pathToFile);
                extension = fileInfo.Extension;
                // The MP3 is decoded to PCM and written as a WAV into rangeSlider.sound. The
                // writer is flushed rather than disposed, because disposing a WaveFileWriter also
                // disposes the stream it wraps.
                if (fileInfo.Extension == ".mp3")
                {   
                    mp3Reader = new Mp3FileReader(so.pathToFile);
                    WaveStream pcm = WaveFormatConversionStream.CreatePcmStream(mp3Reader);
                    Stream writer = new WaveFileWriter(rangeSlider.sound, pcm.WaveFormat);
                    
                    // The whole decoded stream is read into a single buffer, so its length must
                    // fit in an int.
                    int l = (int)pcm.Length;
                    byte[] buffer = new byte[l];

                    pcm.Position = 0x0;
                    pcm.Read(buffer, 0, l);
                    writer.Write(buffer, 0, l);
                    writer.Flush();
                    pcm.Dispose();
                }
                // WAV input also goes through CreatePcmStream, so a non-PCM WAV is decoded to PCM
                // before it is copied.
                if (fileInfo.Extension == ".wav")
                {   WaveStream pcm = WaveFormatConversionStream.CreatePcmStream(new WaveFileReader(so.pathToFile));
                    Stream writer = new WaveFileWriter(rangeSlider.sound, pcm.WaveFormat);

                    int l = (int)pcm.Length;
                    byte[] buffer = new byte[l];

                    pcm.Position = 0x0;
                    pcm.Read(buffer, 0, l);
                    writer.Write(buffer, 0, l);
                    writer.Flush();
                    pcm.Dispose();
                }

                // Converts to 32-bit float stereo, the layout every effect and the trim code
                // expect, and replaces rangeSlider.sound with the converted stream.
                toWaveChannel32();
                rangeSlider.sound.Seek(0, SeekOrigin.Begin);

                // The converted sound is copied into sourceSound as the untouched copy that
                // removeEffect restores. The rewind before and after is needed because CopyTo
                // starts at the current position, and the reader below must start at the header.
                rangeSlider.sound.CopyTo(rangeSlider.sourceSound);
                rangeSlider.sound.Seek(0, SeekOrigin.Begin);
                rangeSlider.waveFileReader = new WaveFileReader(rangeSlider.sound);

                playStop.IsEnabled = true;
                saveToCollectionBtn.IsEnabled = true;

                // pathToFile is set only after loading succeeds, so a later save of an untouched
                // MP3 copies this file.
                this.pathToFile = so.pathToFile;

            }
            rangeSlider.createGraph();

            // Syncs the repeat checkbox; its Checked and Unchecked handlers write the same value
            // back into so.repeat.
            if (so.repeat == true)
            {
                checkBox_repeat.IsChecked = true;
            }
            if (so.repeat == false)
            {
                checkBox_repeat.IsChecked = false;
            }
            // Setting the slider raises slider_volume_ValueChanged, which changes playback only
            // when a sound is loaded.
            slider_volume.Value = so.volume;
        }

        public void timerTick(object sender, EventArgs e)
        {
            // While the user drags the cursor, the timer leaves it alone so it does not jump back
            // under the mouse.
            if (rangeSlider.isDrag)
                return;

            double rangeValue = rangeSlider.UpperValue - rangeSlider.LowerValue;
            // Maps playback progress into slider units. Example: trim 10 to 30 with play started
            // at 15, so startPlayShift is 5. After a quarter of the reader's bytes have played,
            // rewindPos is 0.25 × 20 + 10 = 15, and the cursor is set to 20, which is 15 plus the
            // 5 skipped at the start.
            double rewindPos = (double)rangeSlider.waveOut.GetPosition() / rangeSlider.waveFileReader.Length * rangeValue + rangeSlider.LowerValue;
            rangeSlider.rewindSlider.Value = rangeSlider.startPlayShift + rewindPos;
        }
        private void StartRec()
        {
            if (rangeSlider.waveOut != null) // при записи звук должен быть остановлен
                StopSound();

            waveIn = new WaveIn();
            // Records at 44.1 kHz mono in WaveIn's own sample format, which StopRec later widens
            // to float stereo.
            waveIn.WaveFormat = new WaveFormat(44100, 1);

            // Recording goes into a fresh stream. IgnoreDisposeStream keeps it open when StopRec
            // disposes the writer, so the WAV can still be read and converted.
            rangeSlider.sound = new MemoryStream();
            waveFileWriter = new WaveFileWriter(new NAudio.Utils.IgnoreDisposeStream(rangeSlider.sound), waveIn.WaveFormat);

            // OnDataAvailable appends each buffer from the device; OnRecordingStopped releases the
            // device and writer.
            waveIn.DataAvailable += OnDataAvailable;
            waveIn.RecordingStopped += OnRecordingStopped;

            waveIn.StartRecording();
        }
        private void OnDataAvailable(object sender, WaveInEventArgs e)
        {
            // Only the first e.BytesRecorded bytes of e.Buffer are valid, so only those are
            // written.
            waveFileWriter.Write(e.Buffer, 0, e.BytesRecorded);           
        }

        public void OnRecordingStopped(object sender, StoppedEventArgs e)
        {
            // Releases the device and writer and clears both fields, so the next StartRec begins
            // with new ones.
            if (waveIn != null)
            {
                waveIn.Dispose();
                waveIn = null;
            }
            if (waveFileWriter!=null)
            {
            waveFileWriter.Close();
            waveFileWriter = null;
            }
        }
        private void StopRec()
        {
            // Stops the device, then disposes the writer, which writes the final sizes into the
            // WAV header before toWaveChannel32 reads it.
            waveIn.StopRecording();
            waveFileWriter.Dispose();
            toWaveChannel32(); // повышаем битность, поскольку WaveIn получает информацию в 16 битах

            // The converted recording becomes the new untouched copy. sourceSound is rewound and
            // overwritten, then cut with SetLength so no bytes from an earlier, longer sound
            // remain at its end.
            rangeSlider.sourceSound.Seek(0, SeekOrigin.Begin);
            rangeSlider.sound.CopyTo(rangeSlider.sourceSound);
            rangeSlider.sourceSound.SetLength(rangeSlider.sound.Length);

            // Old playback is dropped so PlaySound builds a new device over the new sound.
            if (rangeSlider.waveOut != null)
                rangeSlider.waveOut.Dispose();
            rangeSlider.waveOut = null;

            // Marks the recording as WAV, so saving and Apply always encode it to MP3 instead of
            // copying a file.
            extension = ".wav";
            rangeSlider.sound.Seek(0, SeekOrigin.Begin);
            rangeSlider.waveFileReader = new WaveFileReader(rangeSlider.sound);
        }
        private void PlaySound()
        {
            // Playback covers the current sound, which is already cut to the trim range;
            // soundLenght is that range's width in slider units.
            soundLenght = rangeSlider.UpperValue - rangeSlider.LowerValue;
            rangeSlider.sound.Seek(0, SeekOrigin.Begin);
            // A new device and reader are built for every play, because an effect or trim may have
            // replaced the sound stream since the last one.
            if (rangeSlider.waveOut != null)
                rangeSlider.waveOut.Dispose();
            rangeSlider.waveOut = new WaveOut();
            rangeSlider.waveFileReader = new WaveFileReader(rangeSlider.sound);
            
            rangeSlider.waveOut.Init(rangeSlider.waveFileReader);

            if (rangeSlider.rewindSlider.Value == rangeSlider.UpperValue) // если музыка закончилась, перемещает указатель на начало
            {
                rangeSlider.rewindSlider.Value = rangeSlider.LowerValue;
            }

            // Offset of the cursor inside the range. It is stored as startPlayShift so timerTick
            // can add back the part skipped at the start.
            double partDuration = rangeSlider.rewindSlider.Value - rangeSlider.LowerValue;

            rangeSlider.startPlayShift = partDuration;

            // Converts the offset to a byte position using the same ratio. Example: range 10 to 30
            // with the cursor at 20 gives 10 / 20 = 0.5, so the reader starts halfway through the
            // stream length.
            rangeSlider.waveFileReader.Position = (long)((partDuration / soundLenght) * (rangeSlider.sound.Length));
            
            rangeSlider.likeAsWaveOutNull = false;

            rewPosTimer.Tick += timerTick;
            rewPosTimer.Interval = TimeSpan.FromMilliseconds(500);
            rewPosTimer.Start();

            // When playback ends or is stopped, SetIsChecked unchecks the play toggle and rewinds
            // the cursor if the end of the sound was reached.
            rangeSlider.waveOut.PlaybackStopped += (s, e) =>
            {
                SetIsChecked(playStop, false);
            };

            // The slider level is applied before Play, so the first samples already use it.
            if (rangeSlider.waveOut != null)
                rangeSlider.waveOut.Volume = (float)slider_volume.Value;

            rangeSlider.waveOut.Play();
        }
        private void StopSound()
        {
            // Needs a playback device in rangeSlider.waveOut. Stopping it raises PlaybackStopped,
            // which the handler added in PlaySound receives.
            rangeSlider.waveOut.Stop();
            rewPosTimer.Stop();
        }
        private void SetIsChecked(CheckBox checkBox, bool value)
        {
                 // дабы избежать вызова не в потоке владельца..
            if (!checkBox.Dispatcher.CheckAccess())
            {
                //  при вызове этого метода делегат будет запущен в потоке диспетчера элемента управления
                checkBox.Dispatcher.Invoke(
                          new Action<bool>(s => checkBox.IsChecked = s),
                                         value); 
            }
            else
                checkBox.IsChecked = value; // сделали безопасный вызов 

            // After the box is set, a reader at the end of the data, or 8 bytes short of it (one
            // float stereo frame), counts as finished. The cursor then returns to the lower bound
            // so the next play starts at the range start.
            if (rangeSlider.waveOut != null)
            {
                if ((rangeSlider.waveFileReader.Position == rangeSlider.waveFileReader.Length)
                   ||
                   (rangeSlider.waveFileReader.Position == rangeSlider.waveFileReader.Length - 8)
                    )
                {
                    rangeSlider.rewindSlider.Value = rangeSlider.LowerValue;
                    rangeSlider.likeAsWaveOutNull = true;
                }
            }
        }
        
        /// <summary>
        /// True when no effect box is checked, so the sound is the source, at most trimmed.
        /// </summary>
        private bool noEffectsChecked()
        {
            // A null IsChecked counts as checked here, since only an explicit false passes each
            // test.
            return (effectGaint.IsChecked == false) && (effectEcho.IsChecked == false) && (effectGnome.IsChecked == false) && (effectPhone.IsChecked == false) && (effectXenos.IsChecked == false) && (effectRobot.IsChecked == false);
        }

        private void SaveToCollection()
        {
            // Playback is stopped and the play toggle disabled while the dialog is open; the
            // toggle is re-enabled whatever the user chooses.
            if(rangeSlider.waveOut!=null)
            StopSound();
            playStop.IsEnabled = false;

            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.FileName = "Record";
            saveFileDialog.DefaultExt = ".mp3";
            saveFileDialog.Filter = "MP3 файлы (.mp3)|*.mp3";
            bool? result = saveFileDialog.ShowDialog();
            

            if (result == true)
            {
                // Reads the bits-per-sample field at byte 34 of a standard WAV header: 12 bytes of
                // RIFF header, 8 bytes of fmt chunk header, then 14 bytes of format fields before
                // it.
                int bitsPerSample = BitConverter.ToInt16(rangeSlider.sound.ToArray(), 34);
                bool noEffects = noEffectsChecked();

                // An MP3 with no trim and no effects is copied as is rather than encoded again.
                if ((rangeSlider.sourceSound.Length == rangeSlider.sound.Length) && extension == ".mp3" && noEffects && pathToFile != saveFileDialog.FileName)
                {
                    // Overwrites an existing file at the destination.
                    File.Copy(pathToFile, saveFileDialog.FileName, true);
                }
                // Every case the copy does not cover is encoded, with two exceptions that match
                // neither branch and write nothing: an untouched MP3 saved over its own path, and
                // an empty extension with no trim and no effects.
                if ((rangeSlider.sourceSound.Length != rangeSlider.sound.Length) || extension == ".wav" || !noEffects)
                {
                    // Encoding reads rangeSlider.sound from its start; the field is not replaced.
                    ConvertWavStreamToMp3File(ref rangeSlider.sound, saveFileDialog.FileName, bitsPerSample);
                }
            }
            playStop.IsEnabled = true;
        }

        public static void ConvertWavStreamToMp3File(ref MemoryStream ms, string saveToFileName, int bitsPerSample)
        {
            // Rewinds first, since playback or earlier writes may have left the stream at its end.
            ms.Seek(0, SeekOrigin.Begin);

            WaveFileReader reader = new WaveFileReader(ms);
            // 8-bit data is first converted to NAudio's default WaveFormat, 44.1 kHz 16-bit
            // stereo; other depths go to the encoder in their own format.
            if (bitsPerSample == 8)
            {
                NAudio.Wave.WaveFormatConversionStream str = new WaveFormatConversionStream(new WaveFormat(), reader);
                // Uses LAME's V1 variable-bitrate preset. Disposing the writer flushes the last
                // frames and closes the file.
                LameMP3FileWriter writer = new LameMP3FileWriter(saveToFileName, str.WaveFormat, LAMEPreset.V1, null);
                str.CopyTo(writer);
                writer.Dispose();
            }
            else
            {
                LameMP3FileWriter writer = new LameMP3FileWriter(saveToFileName, reader.WaveFormat, LAMEPreset.V1, null);
                reader.CopyTo(writer);
                writer.Dispose();
            }
        }

        private void playStop_Checked(object sender, RoutedEventArgs e)
        {
            // All three branches play. Only when both a device and a reader exist is the current
            // playback stopped first.
            if (rangeSlider.waveOut == null)
            {
                PlaySound();
            }
            else
            {
                if (rangeSlider.waveFileReader == null)
                {
                    PlaySound();
                }
                else
                {
                    rangeSlider.waveOut.Stop();
                    PlaySound();
                }
            }
        }

        private void playStop_Unchecked(object sender, RoutedEventArgs e)
        {
            // Unchecking the toggle, whether by the user or by SetIsChecked at the end of
            // playback, stops the device and the position timer.
            StopSound();
        }

        private void startStopRec_Checked(object sender, RoutedEventArgs e)
        {
            // Effects are cleared before recording. The first uncheck restores the source through
            // effect_Unchecked, and StartRec then replaces the sound with the new recording.
            if (effectGaint.IsChecked == true)
            {
                effectGaint.IsChecked=false;
            }

            if (effectEcho.IsChecked == true)
            {
                effectEcho.IsChecked = false;
            }

            if (effectGnome.IsChecked == true)
            {
                effectGnome.IsChecked = false;
            }

            if (effectPhone.IsChecked == true)
            {
                effectPhone.IsChecked = false;
            }

            if (effectXenos.IsChecked == true)
            {
                effectXenos.IsChecked = false;
            }

            if (effectRobot.IsChecked == true)
            {
                effectRobot.IsChecked = false;
            }

            // Locks every editing control, so nothing reads or replaces rangeSlider.sound while
            // the recorder writes into it.
            setIsEnableInterface(false);

            StartRec();

            labelRec.Visibility = Visibility.Visible;
            playStop.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Switches all effect, range and file controls together. The record toggle is not among
        /// them, so it stays usable to stop recording.
        /// </summary>
        private void setIsEnableInterface(bool enable)
        {
            effectRobot.IsEnabled = enable;
            effectEcho.IsEnabled = enable;
            effectGaint.IsEnabled =enable;
            effectPhone.IsEnabled =enable;
            effectGnome.IsEnabled =enable;
            effectXenos.IsEnabled = enable;

            rangeSlider.IsEnabled = enable;

            saveToCollectionBtn.IsEnabled=enable;
            playStop.IsEnabled = enable;
            addSoundBtn.IsEnabled = enable;
            delRecBtn.IsEnabled = enable;
            applyBtn.IsEnabled = enable;
        }
        private void startStopRec_Unchecked(object sender, RoutedEventArgs e)
        {
            setIsEnableInterface(true);

            StopRec();

            // The range is reset to full after StopRec, so the bounds and cursor cover the whole
            // new recording, and the graph is then redrawn from it.
            rangeSlider.LowerValue = rangeSlider.Minimum;
            rangeSlider.UpperValue = rangeSlider.Maximum;
            rangeSlider.rewindSlider.Value = rangeSlider.Minimum;

            rangeSlider.createGraph();

            playStop.Visibility = Visibility.Visible;
            labelRec.Visibility = Visibility.Collapsed;
        }

        private void saveToCollectionBtn_Click(object sender, RoutedEventArgs e)
        {
            SaveToCollection();
        }

        private void applyBtn_Click(object sender, RoutedEventArgs e)
        {
            if(rangeSlider.waveOut !=null)
            StopSound();

            // With no sound loaded, nothing is written, and the current pathToFile, possibly
            // empty, is sent back.
            if (rangeSlider.sound.Length != 0)
            {
                reserveName = "soundStudio_" + id.ToString() + ".mp3";
                Directory.CreateDirectory(path);
                DirectoryInfo dirInfo = new DirectoryInfo(path);
                FileInfo[] files = dirInfo.GetFiles();


                // Compares each file in the temp folder with the candidate name; on a match, the
                // number goes up and the scan restarts. Example: with id 0 and soundStudio_0.mp3
                // present, the candidate becomes soundStudio_1.mp3.
                for (int i = 0; i < files.Count(); i++)
                {
                    if (files[i].Name == reserveName)
                    {
                        id++;
                        reserveName = "soundStudio_" + id.ToString() + ".mp3";
                        i = 0;
                    }

                }
                reserveName = path + reserveName;

                // An untouched MP3 from a known file is copied instead of being encoded again;
                // File.Copy here does not overwrite.
                if ((rangeSlider.sourceSound.Length == rangeSlider.sound.Length) && (pathToFile != "") 
                    && (extension == ".mp3")
                    && noEffectsChecked()
                    )
                {
                    File.Copy(pathToFile, reserveName);
                }
                else
                {
                    // Same bit-depth read and encode path as ConvertWavStreamToMp3File, but
                    // writing to the temp name.
                    int bitsPerSample = BitConverter.ToInt16(rangeSlider.sound.ToArray(), 34);

                    rangeSlider.sound.Seek(0, SeekOrigin.Begin);
                    WaveFileReader reader = new WaveFileReader(rangeSlider.sound);

                    if (bitsPerSample == 8) // данные кодируются 8 битами. И WaveFileReader способен читать только 16 и 32 битные форматы
                    {

                        NAudio.Wave.WaveFormatConversionStream str = new WaveFormatConversionStream(new WaveFormat(), reader);
                        LameMP3FileWriter writer = new LameMP3FileWriter(reserveName, str.WaveFormat, LAMEPreset.V1, null);

                        str.CopyTo(writer);
                        writer.Dispose();
                    }
                    else
                    {
                        LameMP3FileWriter writer = new LameMP3FileWriter(reserveName, reader.WaveFormat, LAMEPreset.V1, null);
                        
                        reader.CopyTo(writer);
                        writer.Dispose();
                    }
                }
                // The temp MP3 becomes the path reported back, so the caller receives the edited
                // file instead of the original.
                pathToFile = reserveName;
            }

            // Path and volume are stored into so before sending; the checkbox handlers have
            // already kept repeat current.
            so.pathToFile = pathToFile;

            so.volume = (float)slider_volume.Value;
            SendSoundParam();
            // The process exits from a background task after SendSoundParam has written the block.
            // Environment.Exit ends the whole process, not just this window.
            Task.Factory.StartNew(() =>
            {
                Environment.Exit(0);
            });
        }

        private void checkBox_repeat_Checked(object sender, RoutedEventArgs e)
        {
            so.repeat = true;
        }

        private void checkBox_repeat_Unchecked(object sender, RoutedEventArgs e)
        {
            so.repeat = false;
        }

        private void slider_volume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (rangeSlider.sound.Length == 0) // если звук еще не загружен это недопустимо
            {
                return;
            }

            // The change takes effect on the playing device at once; PlaySound applies the slider
            // again for each new play.
            if (rangeSlider.waveOut != null)
                rangeSlider.waveOut.Volume = (float)slider_volume.Value;
        }

        private void delRecBtn_Click(object sender, RoutedEventArgs e)
        {
            if (rangeSlider.waveOut != null)
            {
                // Unchecking the toggle stops playback through playStop_Unchecked while the device
                // still exists; the device is then disposed and both playback fields cleared.
                playStop.IsChecked = false;

                rangeSlider.waveOut.Dispose();
                rangeSlider.waveOut = null;
                rangeSlider.waveFileReader = null;
            }

            playStop.IsEnabled = false;
            saveToCollectionBtn.IsEnabled = false;

            // The graph, both streams and the range are reset. The new empty streams make every
            // Length == 0 check elsewhere treat the editor as having no sound.
            rangeSlider.disposeGraph();

            rangeSlider.sound.Dispose();
            rangeSlider.sourceSound.Dispose();

            rangeSlider.LowerValue = rangeSlider.Minimum;
            rangeSlider.UpperValue = rangeSlider.Maximum;
            rangeSlider.rewindSlider.Value = rangeSlider.LowerValue;

            rangeSlider.sound = new MemoryStream();
            rangeSlider.sourceSound = new MemoryStream();

            // Cleared so Save and Apply no longer copy the old file.
            pathToFile = string.Empty;
            extension = string.Empty;
            
        }

        private void addSoundBtn_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
             openFileDialog.Filter = "Музыкальные файлы |*.wav;*.mp3";

            if (openFileDialog.ShowDialog() == true)
            {
                // Effects are cleared while the old sound is still present, so effect_Unchecked
                // works on it; the new streams below then replace it.
                if (effectGaint.IsChecked == true)
                {
                    effectGaint.IsChecked = false;
                }

                if (effectEcho.IsChecked == true)
                {
                    effectEcho.IsChecked = false;
                }

                if (effectGnome.IsChecked == true)
                {
                    effectGnome.IsChecked = false;
                }

                if (effectPhone.IsChecked == true)
                {
                    effectPhone.IsChecked = false;
                }

                if (effectXenos.IsChecked == true)
                {
                    effectXenos.IsChecked = false;
                }

                if (effectRobot.IsChecked == true)
                {
                    effectRobot.IsChecked = false;
                }

                rangeSlider.sourceSound = new MemoryStream();
                rangeSlider.sound = new MemoryStream();

                FileInfo fileInfo = new FileInfo(openFileDialog.FileName);

                try
                {
                    switch (fileInfo.Extension)
                    {
                        // A WAV file is copied byte for byte, header included, for toWaveChannel32
                        // to read as it is.
                        case ".wav":
                             FileStream fileStream = new FileStream(openFileDialog.FileName, FileMode.Open, FileAccess.Read);
                             byte[] byteBuffer = new byte[fileStream.Length];
                             fileStream.Read(byteBuffer, 0, (int)fileStream.Length);

                             rangeSlider.sound.Write(byteBuffer, 0, (int)fileStream.Length);
                             fileStream.Close();
                            break;

                        case ".mp3":
                            // Decoded to a PCM WAV in memory, the same way Start does it.
                            mp3Reader = new Mp3FileReader(openFileDialog.FileName);
                            WaveStream pcm = WaveFormatConversionStream.CreatePcmStream(mp3Reader);
                            Stream writer = new WaveFileWriter(rangeSlider.sound, pcm.WaveFormat);

                            int l = (int)pcm.Length;
                            byte[] buffer = new byte[l];

                            pcm.Position = 0x0; // начало потока данных
                            pcm.Read(buffer, 0, l);
                            writer.Write(buffer, 0, l);
                            writer.Flush(); //  сбрасывает буфер в MemoryStream
                            mp3Reader.Dispose();
                            break;

                    }
                }
                catch
                {
                    // Any failure while reading or decoding, such as a buffer too large to
                    // allocate, resets both streams, shows the size message and leaves the
                    // previous state of the buttons and range.
                    if(mp3Reader!=null)
                    mp3Reader.Dispose();
                    rangeSlider.sourceSound = new MemoryStream();
                    rangeSlider.sound = new MemoryStream();
                    QMessage.Show("Файл слишком велик.", MessageBoxButton.OK);
                    return;
                }
                

                try
                {
                    toWaveChannel32(); // .wav и .mp3 конвертируются к одной битности - 32
                    rangeSlider.sound.Seek(0, SeekOrigin.Begin);
                }
                catch
                {
                    // A failed conversion resets both streams the same way.
                    rangeSlider.sourceSound = new MemoryStream();
                    rangeSlider.sound = new MemoryStream();
                    QMessage.Show("Файл превышает допустимый размер", MessageBoxButton.OK); 
                    return;
                }

                // After conversion, the sound may not exceed 150,000,000 bytes. At 44.1 kHz float
                // stereo (352,800 bytes a second), that is about 425 seconds.
                if (rangeSlider.sound.Length > 150000000)
                {
                    rangeSlider.sourceSound = new MemoryStream();
                    rangeSlider.sound = new MemoryStream();
                    QMessage.Show("Файл превышает допустимый размер", MessageBoxButton.OK);
                    return;
                }

                // The converted bytes become the untouched copy that removeEffect restores.
                rangeSlider.sourceSound.Write(rangeSlider.sound.ToArray(), 0, (int)rangeSlider.sound.Length);

                pathToFile = openFileDialog.FileName;
                extension = fileInfo.Extension;
                rangeSlider.createGraph();

                if (rangeSlider.waveOut != null)
                    StopSound();

                playStop.IsEnabled = true;
                saveToCollectionBtn.IsEnabled = true;

                // Range and cursor return to full extent for the new sound.
                rangeSlider.LowerValue = rangeSlider.Minimum;
                rangeSlider.UpperValue = rangeSlider.Maximum;
                rangeSlider.rewindSlider.Value = rangeSlider.Minimum;

                // A reader is made over the new sound so the effects can take its sample rate
                // before the first play.
                rangeSlider.waveFileReader = new WaveFileReader(rangeSlider.sound);
                
            }
            return;
        }
        private void toWaveChannel32()
        {
            // Reads the whole current sound through WaveChannel32, which outputs 32-bit float
            // stereo, and writes it into a new WAV stream that replaces rangeSlider.sound. The
            // data is held in a single array, so its length must fit in an int.
            rangeSlider.sound.Seek(0, SeekOrigin.Begin);
            WaveChannel32 wc32 = new WaveChannel32(new WaveFileReader(rangeSlider.sound));
            byte[] data = new byte[wc32.Length];
            wc32.Read(data, 0, (int)wc32.Length);

            MemoryStream ms1 = new MemoryStream();

            // IgnoreDisposeStream lets Close write the final header sizes while ms1 stays open for
            // reading.
            Stream writer = new WaveFileWriter(new NAudio.Utils.IgnoreDisposeStream(ms1), wc32.WaveFormat);
            writer.Write(data, 0, data.Length);
            writer.Close();

            // Rewound so readers and CopyTo start at the header.
            ms1.Seek(0, SeekOrigin.Begin);
            rangeSlider.sound = ms1;
        }
        
        /// <summary>
        /// Eight-voice chorus on the left channel: delayed copies read at slowly swept delays are
        /// added to the dry signal, and the same result goes to both channels. The header is copied
        /// unchanged, which stays valid because one 8-byte frame is written for each frame read.
        /// </summary>
        private void chorus()
        {
            byte[] data = rangeSlider.sound.ToArray();
            MemoryStream newStream = new MemoryStream();

            rangeSlider.sound.Seek(0, SeekOrigin.Begin);
            newStream.Write(data, 0, 58); // допусимо 58, поскольку нас не интересует шапка wav, а 58 кратно 2

            // Taken from the reader over the current sound, so rangeSlider.waveFileReader must
            // exist before any effect runs.
            float sampleRate = rangeSlider.waveFileReader.WaveFormat.SampleRate;

            // Delay line length of 125 ms in samples: 5512.5 at 44,100 Hz.
            float delayLength = 125 * sampleRate * 0.001f;
            float voices = 8.0f;
            float vSep = 16.0f;
            float inGain = 0.7f;
            float wetGain = -5.0f;
            float dryGain = -2.0f;

            int writePos = 0;
            int delayLineStart = 16384;

            // Base spacing between voices: 5512.5 / 8 × 0.7 ≈ 482 samples at 44,100 Hz. Voice i is
            // delayed by a swept share of (i + 1) times this.
            float voiceDelay = delayLength / voices * inGain;

            // One array serves two uses: entries 0 to 7 hold each voice's phase, and the delay
            // line starts at index 16384, past them.
            float[] buff = new float[1000000];

            // Levels are converted with 2^(x / 6), so wetGain −5 becomes about 0.561 and dryGain
            // −2 about 0.794.
            wetGain = (float)Math.Pow(2, wetGain / 6.0f);
            dryGain = (float)Math.Pow(2, dryGain / 6.0f);

            // Phase step per sample for a 16 Hz sweep: about 0.00228 radians at 44,100 Hz.
            float phaseStep = (float)((vSep * 2.0f * Math.PI) / sampleRate);

            // Spreads the starting phases so voice i starts at (i + 1) / 8 × π: π/8 for the first
            // voice and π for the last.
            for (int i = 0; i < voices; i++)
            {
                buff[i] = (float)((i + 1) / voices * Math.PI);
            }

            // Walks the data in 8-byte frames, a left float then a right float, starting right
            // after the 58-byte header.
            for (int n = 58; n < data.Length; n += 8)
            {
                float leftSample = BitConverter.ToSingle(data, n);
                float rightSample = BitConverter.ToSingle(data, n + 4);

                // Wraps the write index inside the delay line; with the fractional length 5512.5,
                // it runs from 0 to 5512.
                if (writePos >= delayLength)
                {
                    writePos = 0;
                }

                // The unscaled left input is kept for the delay line, while the output starts from
                // it scaled by dryGain.
                float dryLeft = leftSample;
                leftSample *= dryGain;

                // Each voice gets an equal share of the wet level: about 0.070 for eight voices.
                float voiceGain = wetGain / voices;

                for (int i = 0; i < voices; i++)
                {
                    float smpStart = 0.5f;
                    float smpMult = 0.49f;

                    // Each voice reads behind the write index. The factor 0.5 + 0.49 ×
                    // sin(πx)/(πx) of its growing phase x settles toward 0.5 over time, so the
                    // sweep fades as the sound goes on.
                    float readPos = writePos - (smpStart + smpMult * (float)(Math.Sin(Math.PI * (buff[i] += phaseStep)) / (Math.PI * buff[i]))) * (i + 1) * voiceDelay;

                    // Wraps the read position into the circular delay line of delayLength samples.
                    if (readPos < 0)
                        readPos += delayLength;

                    // Wraps the other way when the offset lands past the end of the line.
                    if (readPos > delayLength)
                        readPos -= delayLength;

                    // Linear interpolation between two neighbouring delay entries; nextPos wraps
                    // to 0 at the end of the line.
                    float fraction = (readPos - (int)readPos);

                    float nextPos = (readPos >= delayLength - 1) ? 0 : readPos + 1;
                    leftSample += ((buff[delayLineStart + (int)readPos] * (1 - fraction) + buff[delayLineStart + (int)nextPos] * fraction)) * voiceGain;
                }

                // The dry left input is stored only after all voices have read, so no voice reads
                // the sample written in this step.
                buff[delayLineStart + writePos] = dryLeft;

                writePos++;

                // The right channel gets the processed left value, so the output is mono.
                rightSample = leftSample;

                newStream.Write(BitConverter.GetBytes(leftSample), 0, 4);
                newStream.Write(BitConverter.GetBytes(rightSample), 0, 4);
            }
            rangeSlider.sound = newStream;
        }
        /// <summary>
        /// Shifts pitch by reading a short ring buffer at scalePitch times the write speed and
        /// crossfading where the read and write positions meet; the output replaces the stream
        /// passed by ref. The total shift is 6 semitones plus the octaves argument: 0.05 gives
        /// 2^0.55 ≈ 1.46, and −1.1 gives 2^−0.6 ≈ 0.66.
        /// </summary>
        private void superPitch(float octaves, ref MemoryStream stream)
        {
           
            byte[] data = stream.ToArray();

            MemoryStream newStream = new MemoryStream();

            stream.Seek(0, SeekOrigin.Begin);
            newStream.Write(data, 0, 58);

            float sampleRate = rangeSlider.waveFileReader.WaveFormat.SampleRate;
            float cents = 0;
            float semitones = 6;
            float periodMs = 50;
            float crossFadeMs = 20;
            float wetGain = 0;
            float dryGain = -120;
            float mix = 1;
            int period = (int)sampleRate;
            float crossFadeSize = 100;
            int bufferSize = 10000;
            // At 44,100 Hz this is 10000 + 44100 + 1000 = 55100, so dataStep is 45100; the
            // one-second period here only sizes the buffer and is replaced below.
            int needBufferSize = bufferSize + period + 1000;
            int writePos = bufferSize;
            int dataStep = needBufferSize - bufferSize;
            float filterPitch = 1;
            // A tiny constant added in the filter keeps its state from decaying into denormal
            // floats, which are slow to compute.
            float antiDenormal = (float)Math.Pow(10, -20);

            bool useFilter = true;

            float readPos = 0;

            // The right channel sits dataStep samples after the left one, so the buffer holds
            // both rings for any sample rate.
            float[] buffer = new float[needBufferSize + dataStep];

            float leftY2 = 0, leftX1 = 0, leftX2 = 0, leftY1 = 0, rightY1 = 0, leftX0, rightX0;

            float rightX1 = 0, rightX2 = 0, a2 = 0, rightY2 = 0, b2 = 0, b1 = 0, b0 = 0, a1 = 0;

            // With mix fixed at 1, the low-pass filter is in use.
            useFilter = mix > 0.5;

            // The period is periodMs in samples. At 44100 Hz, 50 ms gives 2205 samples.
            int newPeriod = (int)(Math.Min(periodMs, 1000) * 0.001 * sampleRate);
            // Only indices bufferSize to bufferSize + period − 1 form the ring. Reading starts
            // half a period ahead of writing: 10000 + 1102.5 = 11102.5 at 44,100 Hz.
            if (newPeriod != period)
            {
                period = newPeriod;
                readPos = writePos + period * 0.5f;
                if (readPos > bufferSize + period)
                {
                    readPos -= period;
                }
            }

            // A 20 ms crossfade is 882 samples at 44,100 Hz; it is capped at half a period,
            // 1102.5, so the fade zone covers at most half the ring.
            crossFadeSize = (int)(crossFadeMs * 0.001 * sampleRate);
            if (crossFadeSize > newPeriod * 0.5)
                crossFadeSize = newPeriod * 0.5f;

            float scalePitch = (float)Math.Pow(2, ((semitones + cents * 0.01f) / 12.0f + octaves));
            if (filterPitch != scalePitch)// кажется, пересчитывается некий коэфициент
            {
                filterPitch = scalePitch;
                // Second-order low-pass. Its cutoff, as a fraction of the Nyquist frequency, is
                // 1/scalePitch when raising pitch and scalePitch when lowering it. At 1.46 that is
                // about 0.68, roughly 15 kHz at 44.1 kHz. The coefficients come from w0 = 1/tan(π
                // f / 2), and the filter state is zeroed.
                float normFrequency = filterPitch > 1 ? 1 / filterPitch : filterPitch;
                // Keeps the cutoff above zero, so the tangent stays finite.
                if (normFrequency < 0.1f / sampleRate) normFrequency = 0.1f / sampleRate;
                float q = 1;
                float w0 = (float)(1 / (Math.Tan(Math.PI * normFrequency * 0.5)));
                b2 = 1 / (1 + q * w0 + w0 * w0);
                b1 = 2 * b2;
                b0 = b2;
                a1 = 2 * (1 - w0 * w0) * b2;
                a2 = (1 - q * w0 + w0 * w0) * b2;
                rightX1 = rightX2 = rightY2 = leftY2 = leftX1 = leftX2 = leftY1 = rightY1 = 0;
            }
            
// -------------------------- Применить усиление то же самое ------------------------------------
            dryGain = (float)Math.Pow(2, dryGain / 6.0f);
            // wetGain 0 becomes 1, so the shifted signal passes at full level.
            wetGain = (float)Math.Pow(2, wetGain / 6.0f);
// ----------------------------------------------------------------------------------------------
            for (int n = 58; n < data.Length; n += 8)
            {
                float leftSample = BitConverter.ToSingle(data, n);
                float rightSample = BitConverter.ToSingle(data, n + 4);

                // Interpolated read of both channels at the fractional read position; nextIndex
                // wraps from the ring's last slot back to its first.
                int readIndex = (int)readPos;
                float readFraction = readPos - readIndex;

                int nextIndex = readIndex >= bufferSize + period - 1 ? readIndex - (period) + 1 : readIndex + 1;
                float readLeft = buffer[readIndex] * (1 - readFraction) + buffer[nextIndex] * readFraction;
                float readRight = buffer[readIndex + dataStep] * (1 - readFraction) + buffer[nextIndex + dataStep] * readFraction;

                // When raising pitch, reading gains on writing. Within crossFadeSize behind the
                // write position, the output blends toward a copy crossFadeSize further on, which
                // holds older data. Once the next step would pass the write position, readPos
                // jumps by crossFadeSize.
                if (scalePitch >= 1.0)
                {
                    float delta = readPos;
                    if (delta > writePos)
                    {
                        delta -= period;
                    }
                    if (delta >= (writePos - crossFadeSize) && delta < writePos)
                    {
                        float fade = (writePos - delta) / crossFadeSize;
                        float fadePos = readPos + crossFadeSize;
                        if (fadePos >= bufferSize + period)
                        {
                            fadePos -= period;
                        }
                        float fadeNextPos = fadePos >= bufferSize + period - 1 ? bufferSize : fadePos + 1;
                        readLeft = readLeft * fade + (1 - fade) * (buffer[(int)fadePos] * (1 - readFraction) + buffer[(int)fadeNextPos] * readFraction);
                        readRight = readRight * fade + (1 - fade) * (buffer[(int)fadePos + dataStep] * (1 - readFraction) + buffer[(int)fadeNextPos + dataStep] * readFraction);
                        if (delta + scalePitch > writePos + 1)
                        {
                            readPos += crossFadeSize;
                        }
                    }
                }
                else
                {
                    // When lowering pitch, writing gains on reading. Within crossFadeSize after
                    // the write position, the output blends the same way, and readPos jumps ahead
                    // before the write position catches it.
                    float delta = readPos;
                    if (delta < writePos)
                    {
                        delta += period;
                    }
                    if (delta >= writePos && delta < writePos + crossFadeSize)
                    {
                        float fade = (delta - (writePos)) / crossFadeSize;
                        float fadePos = readPos + crossFadeSize;

                        if (fadePos >= bufferSize + period)
                        {
                            fadePos -= period;
                        }
                        float fadeNextPos = fadePos >= bufferSize + period - 1 ? bufferSize : fadePos + 1;
                        readLeft = readLeft * fade + (1 - fade) * (buffer[(int)fadePos] * (1 - readFraction) + buffer[(int)fadeNextPos] * readFraction);
                        readRight = readRight * fade + (1 - fade) * (buffer[(int)fadePos + dataStep] * (1 - readFraction) + buffer[(int)fadeNextPos + dataStep] * readFraction);
                        if (delta + scalePitch < writePos + 1)
                        {
                            readPos += crossFadeSize;
                        }
                    }
                }

                // The read position advances by scalePitch per sample and wraps back by one
                // period; at 1.46 it moves about 1.46 slots for each slot written.
                if ((readPos += scalePitch) >= bufferSize + period)
                {
                    readPos -= period;
                }

                float dryLeft = leftSample;
                float dryRight = rightSample;

                // For a pitch rise, the input is low-passed before it enters the ring, so content
                // that the speed-up would push past the Nyquist frequency is removed first.
                if (useFilter && scalePitch > 1)
                {
                    leftX0 = leftSample;
                    rightX0 = rightSample;
                    leftSample = b0 * leftSample + b1 * leftX1 + b2 * leftX2 - a1 * leftY1 - a2 * leftY2 + antiDenormal;
                    rightSample = b0 * rightSample + b1 * rightX1 + b2 * rightX2 - a1 * rightY1 - a2 * rightY2 + antiDenormal;
                    leftX2 = leftX1;
                    leftX1 = leftX0;
                    rightX2 = rightX1;
                    rightX1 = rightX0;
                    leftY2 = leftY1;
                    leftY1 = leftSample;
                    rightY2 = rightY1;
                    rightY1 = rightSample;
                }
                // Both channels go into the ring at the same index, the right one dataStep entries
                // later.
                buffer[writePos] = leftSample;
                buffer[writePos + dataStep] = rightSample;

                leftSample = readLeft * wetGain;
                rightSample = readRight * wetGain;


                // For a pitch drop, the same filter is applied to the shifted output instead.
                if (useFilter && (scalePitch<1))
                {
                    leftX0 = leftSample;
                    rightX0 = rightSample;
                    leftSample = b0 * leftSample + b1 * leftX1 + b2 * leftX2 - a1 * leftY1 - a2 * leftY2 + antiDenormal;
                    rightSample = b0 * rightSample + b1 * rightX1 + b2 * rightX2 - a1 * rightY1 - a2 * rightY2 + antiDenormal;
                    leftX2 = leftX1;
                    leftX1 = leftX0;
                    rightX2 = rightX1;
                    rightX1 = rightX0;
                    leftY2 = leftY1;
                    leftY1 = leftSample;
                    rightY2 = rightY1;
                    rightY1 = rightSample;
                }
 
                // The dry input is mixed back in at the dryGain level. The -120 dB setting makes
                // this about 2^-20, so nearly nothing is added.
                leftSample += dryLeft * dryGain;
                rightSample += dryRight * dryGain;

                if ((writePos += 1) >= bufferSize + period) // если значение текущей точки звука больше размера буффера
                {
                    writePos -= period;
                }

                newStream.Write(BitConverter.GetBytes(leftSample), 0, 4); // конвертация в байты
                newStream.Write(BitConverter.GetBytes(rightSample), 0, 4);
            }

            stream = newStream;
        }
        /// <summary>
        /// Echo with feedback: each frame is kept in a stereo delay line and read back one delay
        /// later, then mixed as mono into both channels.
        /// </summary>
        private void delayPong()
        {
            byte[] data = rangeSlider.sound.ToArray();

            MemoryStream newStream = new MemoryStream();

            rangeSlider.sound.Seek(0, SeekOrigin.Begin);
            newStream.Write(data, 0, 58);

            float sampleRate = rangeSlider.waveFileReader.WaveFormat.SampleRate;
            float maxDelayTime = 120;
            float delayTime = 250; // Delay time in msec (or select tempo sync)
            float dlFeedBack = -45; // Delay level
            float outputPan = 0;
            float inFeedBack = -10;
            float pongStereo = 0; // Pinpong Stereo
            float dryLeft = 0; // Dry Out Left (Pong only)
            float delayStereoPan = 0;
            float mixLevel = 0.25f;
            int pong = 0;
            // With delayStereoPan at 0, pangain is 0.5 and each side gets half of the mono echo,
            // so pongValue has no effect on the output.
            float pangain = (1.0f - delayStereoPan / 100) / 2;
            float oneStep;

            float inputFdBack;
            float dlevel;
            float outputBlend;
            float inputBlend;

            // oneStep and maxDelayTime matter only when delayTime is 0; at 250 ms, the second
            // branch below sets the delay.
            oneStep = 240f * mixLevel;
            // Levels in 2^(x / 6) form: inFeedBack −10 gives about 0.315 for the echo in the
            // output, dlFeedBack −45 about 0.0055 for feedback in the line, and 0 gives 1 for both
            // blends.
            inputFdBack = (float)Math.Pow(2.0, inFeedBack / 6.0f);
            dlevel = (float)Math.Pow(2.0, dlFeedBack / 6.0f);
            outputBlend = (float)Math.Pow(2.0, outputPan / 6.0f);
            inputBlend = (float)Math.Pow(2.0, dryLeft / 6.0f);

            // Stereo pairs sit at even and odd indices, so the 500000-sample cap keeps 2 × pong +
            // 1 inside the million-entry array.
            float[] dl = new float[1000000];
            float delaySamples;
            float panningLeft;
            float panningRight;

            // At 250 ms and 44,100 Hz, the delay is 11025 samples.
            if (delayTime == 0)
                delaySamples = Math.Min(oneStep / maxDelayTime * sampleRate, 500000);

            else
                delaySamples = Math.Min(delayTime * sampleRate / 1000, 500000);


            float pongValue = 0;

            for (int n = 58; n < data.Length; n += 8)
            {
                float firstSound = BitConverter.ToSingle(data, n);
                float secondSound = BitConverter.ToSingle(data, n+4);
                // The slot for this position still holds the frame stored one delay ago; it is
                // read before being replaced.
                int buffPos = pong * 2;
                float firstDl = dl[buffPos];
                float secondDl = dl[buffPos + 1];
 
                // Each slot stores the new input plus the old echo times dlevel, clamped to ±4 so
                // the feedback stays bounded.
                dl[buffPos] = Math.Min(Math.Max((firstSound * outputBlend) + (firstDl * dlevel), -4), 4);
                dl[buffPos + 1] = Math.Min(Math.Max((secondSound * outputBlend) + (secondDl * dlevel), -4), 4);


                if (Math.Abs(pong) < 400)
                {
                    pongValue = pongStereo != 0 ? Math.Abs(pong) / 400 : (400 - Math.Abs(pong)) / 400;
                }            

                // pong wraps at the delay length, and each wrap flips pongStereo between 0 and 1.
                if ((pong += 1) >= delaySamples)
                {
                    pong = 0;
                    pongStereo = (pongStereo * -1) + 1;
                }


                float delayedMono = (firstDl + secondDl) / 2; // подавление стерео
                panningLeft = pangain + delayStereoPan * 0.01f * pongValue;
                panningRight = 1.0f - panningLeft;

                // The output is the dry input plus the mono echo at 0.315 × 0.5 ≈ 0.16 on each
                // side.
                firstSound = (firstSound * inputBlend) + (delayedMono * inputFdBack * panningLeft);
                secondSound = (secondSound * inputBlend) + (delayedMono * inputFdBack * panningRight);

                newStream.Write(BitConverter.GetBytes(firstSound), 0, 4);
                newStream.Write(BitConverter.GetBytes(secondSound), 0, 4);
            }
            rangeSlider.sound = newStream;
        }

        /// <summary>
        /// Three-band gain and drive stage for both channels. Each sample is split into low, mid
        /// and high parts by two one-pole filters; each part is scaled by its gain and mixed with a
        /// softly saturated copy set by its drive, and the parts are summed. Drive is a percentage
        /// and gain is in decibels.
        /// </summary>
        private void fourByFourEQ(float loDrive, float loGain, float midDrive, float midGain, float hiDrive, float hiGain)
        {
            byte[] data = rangeSlider.sound.ToArray();

            MemoryStream newStream = new MemoryStream();

            rangeSlider.sound.Seek(0, SeekOrigin.Begin);
            newStream.Write(data, 0, 58);


            float sampleRate = rangeSlider.waveFileReader.WaveFormat.SampleRate;
            float lowDrive = loDrive; // уровень басов
            float lowGain = loGain;
            
            float lowMidDrive = midDrive; // уровень средних частот
            float lowMidGain = midGain;

            float highMidDrive = hiDrive; // уровень высоких частот
            float highMidGain = hiGain;

            float lowFreqHz = 240; // граница нижнего диапазона в Гц 
            float highFreqHz = 2400; // граница среднего диапазона в Гц

            // This is ln(10) / 20, so Math.Exp(gain × gainFactor) turns decibels into a factor: 12
            // gives about 3.98, and −12 about 0.251.
            float gainFactor = 0.115129255f;

            // Drive 5 gives a trim of 0.05: 95 % of each band stays clean and 5 % goes through the
            // saturating path, scaled by 1 / (1 − 0.025) ≈ 1.026.
            float lowDriveTrim = lowDrive / 100;
            float lowMidDriveTrim = lowMidDrive / 100;
            float highMidDriveTrim = highMidDrive / 100;

            float lowDriveFeedback = lowDriveTrim;
            float lowMidDriveFeedback = lowMidDriveTrim;
            float highMidDriveFeedback = highMidDriveTrim;

            float lowDriveTrimAdjsuted = 1 / (1 - (lowDriveFeedback / 2));
            float lowMidDriveTrimAdjsuted = 1 / (1 - (lowMidDriveFeedback / 2));
            float highMidDriveTrimAdjsuted = 1 / (1 - (highMidDriveFeedback / 2));

            float lowCompFeedback = lowDriveFeedback / 2;
            float lowMidCompFeedback = lowMidDriveFeedback / 2;
            float highMidCompFeedback = highMidDriveFeedback / 2;

            // Filter coefficients as fractions of the sample rate: 240 / 44100 ≈ 0.0054 and 2400 /
            // 44100 ≈ 0.054. The high limit is kept at or above the low one.
            float lowFreqLimit = Math.Min(lowFreqHz, sampleRate) / sampleRate;
            float highFreqLimit = Math.Max(Math.Min(highFreqHz, sampleRate) / sampleRate, lowFreqLimit);

            float lowCleanMix = 1 - lowDriveTrim;
            float lowMidCleanMix = 1 - lowMidDriveTrim;
            float highMidCleanMix = 1 - highMidDriveTrim;

            float actualLowGain = (float)(Math.Exp(lowGain * gainFactor));
            float actualLowMidGain = (float)(Math.Exp(lowMidGain * gainFactor));
            float actualHighMidGain = (float)(Math.Exp(highMidGain * gainFactor));

            float lowDrivenGain = lowDriveTrim * actualLowGain * lowDriveTrimAdjsuted;
            float lowMidDrivenGain = lowMidDriveTrim * actualLowMidGain * lowMidDriveTrimAdjsuted;
            float highMidDrivenGain = highMidDriveTrim * actualHighMidGain * highMidDriveTrimAdjsuted;

            float lowCleanGain = lowCleanMix * actualLowGain;
            float lowMidCleanGain = lowMidCleanMix * actualLowMidGain;
            float highMidCleanGain = highMidCleanMix * actualHighMidGain;

            float leftXn = 0;
            float leftYn = 0;
            float rightXn = 0;
            float rightYn = 0;

            for (int n = 58; n < data.Length; n += 8)
            {
                float leftSample = BitConverter.ToSingle(data, n);
                float rightSample = BitConverter.ToSingle(data, n+4);

                float prevLeftXn = leftXn;
                // leftXn is a leaky integrator; leftXn × highFreqLimit follows the signal below
                // about 2.4 kHz, and the high band is what remains.
                leftXn = (leftSample + leftXn) - (highFreqLimit * prevLeftXn);
                float leftHigh = leftSample - (leftXn * highFreqLimit);

                float prevLeftYn = leftYn;
                // The same filter at the low limit gives the part below about 240 Hz. The mid band
                // is the rest, so low + mid + high equals the input sample exactly.
                leftYn = (leftSample + leftYn) - (lowFreqLimit * prevLeftYn);
                float leftLow = leftYn * lowFreqLimit;
                float leftMid = leftSample - leftLow - leftHigh;

                float prevRightXn = rightXn;
                rightXn = (rightSample + rightXn) - (highFreqLimit * prevRightXn);
                float rightHigh = rightSample - (rightXn * highFreqLimit);

                float prevRightYn = rightYn;
                rightYn = (rightSample + rightYn) - (lowFreqLimit * prevRightYn);
                float rightLow = rightYn * lowFreqLimit;
                float rightMid = rightSample - rightLow - rightHigh;

                // Each band's driven part is x × (1 − |x × feedback|), which shrinks large values:
                // with feedback 0.025, a sample of 1.0 is scaled by 0.975.
                float leftDriven = lowDrivenGain * leftLow * (1 - Math.Abs(leftLow * lowCompFeedback))
                    + lowMidDrivenGain * leftMid * (1 - Math.Abs(leftMid * lowMidCompFeedback))
                    + highMidDrivenGain * leftHigh * (1 - Math.Abs(leftHigh * highMidCompFeedback));

                float leftClean = leftLow * lowCleanGain + leftMid * lowMidCleanGain + leftHigh * highMidCleanGain;

                float rightDriven = lowDrivenGain * rightLow * (1 - Math.Abs(rightLow * lowCompFeedback))
                    + lowMidDrivenGain * rightMid * (1 - Math.Abs(rightMid * lowMidCompFeedback))
                    + highMidDrivenGain * rightHigh * (1 - Math.Abs(rightHigh * highMidCompFeedback));

                float rightClean = rightLow * lowCleanGain + rightMid * lowMidCleanGain + rightHigh * highMidCleanGain;

                // For small samples at drive 5, each band's total factor is about its gain, since
                // 0.95 × g + 0.05 × g × 1.026 ≈ 1.001 × g.
                leftSample = leftClean + leftDriven;
                rightSample = rightClean + rightDriven;

                newStream.Write(BitConverter.GetBytes(leftSample), 0, 4);
                newStream.Write(BitConverter.GetBytes(rightSample), 0, 4);
            }
            rangeSlider.sound = newStream;


        }
        /// <summary>
        /// Mixes the sound with two pitch-shifted copies, one about 1.46 times higher and one about
        /// 0.66 times lower, computed on a background task.
        /// </summary>
        private void effectXenos_Checked(object sender, RoutedEventArgs e)
        {
            // With no sound, the box is flipped back at once; the resulting Unchecked event finds
            // no sound and does nothing.
            if (rangeSlider.sound.Length == 0)//если еще звука не было
            {
                var s = sender as CheckBox; 
                s.IsChecked = !s.IsChecked;
                return;
            }


            // The window is disabled and playback stopped while the task reads and replaces the
            // sound, and a waiting overlay covers the canvas.
            this.IsEnabled = false;
            if (rangeSlider.waveOut != null)
                rangeSlider.waveOut.Stop();

            WaitingPage WP = new WaitingPage();
            WP.Width = soundCanvas.Width;
            WP.Height = soundCanvas.Height;
            soundCanvas.Children.Add(WP);
            soundCanvas.IsEnabled = false;

            Task.Factory.StartNew(() =>
       
                {
                    // Three copies of the current sound: the original, one for the higher shift
                    // and one for the lower; newStream2 receives the mix.
                    MemoryStream oldStream = new MemoryStream();
                    MemoryStream newStream = new MemoryStream();
                    MemoryStream newStream1 = new MemoryStream();
                    MemoryStream newStream2 = new MemoryStream();

                    rangeSlider.sound.Seek(0, SeekOrigin.Begin);
                    rangeSlider.sound.CopyTo(oldStream);

                    rangeSlider.sound.Seek(0, SeekOrigin.Begin);
                    rangeSlider.sound.CopyTo(newStream);

                    rangeSlider.sound.Seek(0, SeekOrigin.Begin);
                    rangeSlider.sound.CopyTo(newStream1);


                    superPitch(0.05f, ref newStream);
                    superPitch(-1.1f, ref newStream1);

                    newStream.Seek(0, SeekOrigin.Begin);
                    byte[] positiveByteArray = newStream.ToArray();

                    oldStream.Seek(0, SeekOrigin.Begin);
                    byte[] mainByteArray = oldStream.ToArray();

                    newStream1.Seek(0, SeekOrigin.Begin);
                    byte[] negativeByteArray = newStream1.ToArray();

                    newStream2.Write(mainByteArray, 0, 58);


                    // Frames are mixed only up to the shortest of the three arrays, and the header
                    // comes from the original.
                    int lmin = Math.Min(negativeByteArray.Length, Math.Min(mainByteArray.Length, positiveByteArray.Length));
                    for (int n = 58; n < lmin; n += 8)
                    {
                        float mainLeft = BitConverter.ToSingle(mainByteArray, n);
                        float mainRight = BitConverter.ToSingle(mainByteArray, n + 4);

                        float positiveLeft = BitConverter.ToSingle(positiveByteArray, n);
                        float positiveRight = BitConverter.ToSingle(positiveByteArray, n + 4);

                        float negativeLeft = BitConverter.ToSingle(negativeByteArray, n);
                        float negativeRight = BitConverter.ToSingle(negativeByteArray, n + 4);

                        // Each side is the sum of the three signals halved, so a result can reach
                        // 1.5 times the largest of them.
                        newStream2.Write(BitConverter.GetBytes(
                           (mainLeft+negativeLeft+positiveLeft)/2
                            ), 0, 4);

                        newStream2.Write(BitConverter.GetBytes(

                            (mainRight+ positiveRight+negativeRight)/2
                           ), 0, 4);


                    }

                    rangeSlider.sound = newStream2;
                }
            ).ContinueWith((tsk) => // что будет дальше выполнятся когда обработка звука завершиться 
            {
                // The continuation runs after success or failure alike. It returns to the UI
                // thread to remove the overlay, re-enable the window and let uncheckFailedEffect
                // handle a fault.
                return this.Dispatcher.BeginInvoke(new Action(() => // возвращаемся к интерфейсному потоку для выполнения обработки
                {
                    soundCanvas.Children.Remove(WP);
                    soundCanvas.IsEnabled = true;
                    this.IsEnabled = true;
                    uncheckFailedEffect(tsk, sender);
                }));
            });
        }
        private void effectPhone_Checked(object sender, RoutedEventArgs e)
        {
            if (rangeSlider.sound.Length == 0)
            {
                var s = sender as CheckBox;
                s.IsChecked = !s.IsChecked;
                return;
            }

            this.IsEnabled = false;
            if (rangeSlider.waveOut != null)
                rangeSlider.waveOut.Stop();

            WaitingPage WP = new WaitingPage();
            WP.Width = soundCanvas.Width;
            WP.Height = soundCanvas.Height;
            soundCanvas.Children.Add(WP);
            soundCanvas.IsEnabled = false;

            Task.Factory.StartNew(() =>
            {
                // Five passes raise low and high by 12 dB and cut mid by 12 dB, then three passes
                // cut every band by 12 dB. For small samples, this nets about +24 dB on low and
                // high and −96 dB on mid.
                for (int i= 0; i < 5; i ++)
                {
                    fourByFourEQ(5, 12, 5, -12, 5, 12);
                }
                for (int i = 0; i < 3; i++)
                {
                    fourByFourEQ(5, -12, 5, -12, 5, -12);
                }
            }
            ).ContinueWith((tsk) => // что будет дальше выполнятся когда обработка звука завершиться 
            {
                return this.Dispatcher.BeginInvoke(new Action(() => // возвращаемся к интерфейсному потоку для выполнения обработки
                {
                    soundCanvas.Children.Remove(WP);
                    soundCanvas.IsEnabled = true;
                    this.IsEnabled = true;
                    uncheckFailedEffect(tsk, sender);
                }));
            });

        }
        private void effectRobot_Checked(object sender, RoutedEventArgs e)
        {
            if (rangeSlider.sound.Length == 0)
            {
                var s = sender as CheckBox;
                s.IsChecked = !s.IsChecked;
                return;
            }

            this.IsEnabled = false;
            if (rangeSlider.waveOut != null)
                rangeSlider.waveOut.Stop();

            WaitingPage WP = new WaitingPage();
            WP.Width = soundCanvas.Width;
            WP.Height = soundCanvas.Height;
            soundCanvas.Children.Add(WP);
            soundCanvas.IsEnabled = false;

            Task.Factory.StartNew(() =>
            {
                // Five chorus passes, each working on the previous pass's output; since chorus
                // writes the left result to both channels, the result is mono.
                for (int i= 0; i < 5; i++)
                { 
                    chorus();
                }
            }
            ).ContinueWith((tsk) => // что будет дальше выполнятся когда обработка звука завершиться 
            {
                return this.Dispatcher.BeginInvoke(new Action(() => // возвращаемся к интерфейсному потоку для выполнения обработки
                {
                    soundCanvas.Children.Remove(WP);
                    soundCanvas.IsEnabled = true;
                    this.IsEnabled = true;
                    uncheckFailedEffect(tsk, sender);
                }));
            });

        }
        private void effectEcho_Checked(object sender, RoutedEventArgs e)
        {
            if (rangeSlider.sound.Length == 0)
            {
                var s = sender as CheckBox;
                s.IsChecked = !s.IsChecked;
                return;
            }

            this.IsEnabled = false;
            if (rangeSlider.waveOut != null)
                rangeSlider.waveOut.Stop();

            WaitingPage WP = new WaitingPage();
            WP.Width = soundCanvas.Width;
            WP.Height = soundCanvas.Height;
            soundCanvas.Children.Add(WP);

            // Applies the echo once to the current sound.
            Task.Factory.StartNew(() =>
                delayPong()
            ).ContinueWith((tsk) => // что будет дальше выполнятся когда обработка звука завершиться 
            {
                return this.Dispatcher.BeginInvoke(new Action(() => // возвращаемся к интерфейсному потоку для выполнения обработки
                {
                    soundCanvas.Children.Remove(WP);
                    soundCanvas.IsEnabled = true;
                    this.IsEnabled = true;
                    uncheckFailedEffect(tsk, sender);
                }));
            });


        }
        private void effectGnome_Checked(object sender, RoutedEventArgs e)
        {
            if (rangeSlider.sound.Length == 0)
            {
                var s = sender as CheckBox;
                s.IsChecked = !s.IsChecked;
                return;
            }
            this.IsEnabled = false;
            if (rangeSlider.waveOut != null)
                rangeSlider.waveOut.Stop();

            WaitingPage WP = new WaitingPage();
            WP.Width = soundCanvas.Width;
            WP.Height = soundCanvas.Height;
            soundCanvas.Children.Add(WP);
            soundCanvas.IsEnabled = false;

            // superPitch gets rangeSlider.sound by ref and replaces it with the shifted stream, a
            // rise of about 1.46.
            Task.Factory.StartNew(() =>
                superPitch(0.05f, ref rangeSlider.sound)
            ).ContinueWith((tsk) =>
            {
                  return this.Dispatcher.BeginInvoke(new Action(() => // возвращаемся к интерфейсному потоку для выполнения обработки
                 {
                     soundCanvas.Children.Remove(WP);
                     soundCanvas.IsEnabled = true;
                     this.IsEnabled = true;
                     uncheckFailedEffect(tsk, sender);
                 }));
            });
           
        }
        private void effectGaint_Checked(object sender, RoutedEventArgs e)
        {
            
            if (rangeSlider.sound.Length == 0)
            {
                var s = sender as CheckBox;
                s.IsChecked = !s.IsChecked;
                return;
            }

            this.IsEnabled = false;
            if (rangeSlider.waveOut != null)
                rangeSlider.waveOut.Stop();

            WaitingPage WP = new WaitingPage();
            WP.Width = soundCanvas.Width;
            WP.Height = soundCanvas.Height;
            soundCanvas.Children.Add(WP);
            soundCanvas.IsEnabled = false;

            // Same as the other pitch effect, but with −1.1 octaves, a drop to about 0.66.
            Task.Factory.StartNew(() =>
                    superPitch(-1.1f, ref rangeSlider.sound)
            ).ContinueWith((tsk) =>
            {
                return this.Dispatcher.BeginInvoke(new Action(() => // возвращаемся к интерфейсному потоку для выполнения обработки
                 {
                     soundCanvas.Children.Remove(WP);
                     soundCanvas.IsEnabled = true;
                     this.IsEnabled = true;
                     uncheckFailedEffect(tsk, sender);
                 }));

            });



        }

        /// <summary>
        /// A failed effect leaves the sound unchanged: its box is unchecked, which rebuilds the
        /// sound from the source, and the error is shown.
        /// </summary>
        private void uncheckFailedEffect(Task tsk, object sender)
        {
            if (tsk.IsFaulted)
            {
                (sender as CheckBox).IsChecked = false;
                // A faulted task wraps the effect's exception in an AggregateException, so the
                // inner message is the one shown.
                QMessage.Show(tsk.Exception.InnerException.Message, MessageBoxButton.OK);
            }
        }

        private void effect_Unchecked(object sender, RoutedEventArgs e)
        {
            // Unchecking one effect clears all of them and rebuilds the sound from the source,
            // since each effect was applied to the output of the ones before it.
            if (isUnchecedEffect)
                return;
            if (rangeSlider.sound == null)
                return;
            if (rangeSlider.sound.Length == 0)
                return;

            // The guard is set before the other boxes are cleared, because each of those unchecks
            // raises this handler again.
            isUnchecedEffect = true;
            // при снятии эффектов, отключить остальные
            //---------------------------------------------
            if (effectGaint.IsChecked == true)
            {
                effectGaint.IsChecked = false;
            }

            if (effectEcho.IsChecked == true)
            {
                effectEcho.IsChecked = false;
            }

            if (effectGnome.IsChecked == true)
            {
                effectGnome.IsChecked = false;
            }

            if (effectPhone.IsChecked == true)
            {
                effectPhone.IsChecked = false;
            }

            if (effectXenos.IsChecked == true)
            {
                effectXenos.IsChecked = false;
            }

            if (effectRobot.IsChecked == true)
            {
                effectRobot.IsChecked = false;
            }




            // removeEffect runs once, after every box is clear.
            removeEffect();
            isUnchecedEffect = false;
        }
        private void removeEffect()
        {
            if (rangeSlider.sound == null)
                return;
            if (rangeSlider.sound.Length == 0)
                return;

            if (rangeSlider.waveOut != null)
            {
                StopSound();
            }

            // sound and sourceSound now refer to the same stream. Effects and trims only read from
            // it and write new streams, so the untouched copy keeps its bytes.
            rangeSlider.sound = rangeSlider.sourceSound;

            if (rangeSlider.LowerValue != rangeSlider.Minimum || rangeSlider.UpperValue != rangeSlider.Maximum)
            {
                // Data size from the WAV header at byte 54, the four bytes just before the samples
                // at 58.
                int sizeBytes = BitConverter.ToInt32(rangeSlider.sound.ToArray(), 54);
                
                // The cut starts at the same fraction of the data as LowerValue is of Maximum.
                // Example: 1000 data bytes with LowerValue 1 and Maximum 3 give 333.
                int indexCutStart = (int)(((float)(rangeSlider.LowerValue) / rangeSlider.Maximum) * sizeBytes);
                // Moves the start down to a multiple of 8 so it falls on a frame boundary: 333
                // becomes 328.
                for (; indexCutStart % 8 != 0; indexCutStart--) { }
                // для красоты вычитываются ровно необходимые сэмплы. 

                int cutTo = (int)(((float)(rangeSlider.UpperValue) / rangeSlider.Maximum) * sizeBytes) - indexCutStart;
                // The length up to UpperValue is also rounded down to whole frames. With
                // UpperValue 2 in the example, 666 − 328 = 338, which becomes 336.
                for (; cutTo % 8 != 0; cutTo--) { }

                // Builds the cut WAV: the first 54 header bytes, the new data size, then cutTo
                // bytes starting at 58 + indexCutStart.
                byte[] sampleBytes = BitConverter.GetBytes(cutTo);
                MemoryStream newStreamSound = new MemoryStream();
                newStreamSound.Write(rangeSlider.sound.ToArray(), 0, 54);
                newStreamSound.Write(sampleBytes, 0, 4);
                newStreamSound.Write(rangeSlider.sound.ToArray(), indexCutStart + 58, cutTo);

                rangeSlider.sound = newStreamSound;

            }
        }

        private void cancel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (rangeSlider.waveOut != null)
            {
                StopSound();
            }
            // Closes without writing to the shared block, so the other side keeps the parameters
            // it had.
            Close();
            
        }

        /// <summary>
        /// Changing the trim range unchecks every effect, then the sound is cut from the source to
        /// the new bounds.
        /// </summary>
        private void rangeSlider_RangeChanged(object sender, EventArgs e)
        {
            // при изменении длительности, отключить эффекты
            //---------------------------------------------
            if (effectGaint.IsChecked == true)
            {
                effectGaint.IsChecked = false;

            }

            if (effectEcho.IsChecked == true)
            {
                effectEcho.IsChecked = false;

            }

            if (effectGnome.IsChecked == true)
            {
                effectGnome.IsChecked = false;

            }

            if (effectPhone.IsChecked == true)
            {
                effectPhone.IsChecked = false;

            }

            if (effectXenos.IsChecked == true)
            {
                effectXenos.IsChecked = false;

            }

            if (effectRobot.IsChecked == true)
            {
                effectRobot.IsChecked = false;
            }
            // Called directly as well, because no Unchecked event fires when no effect was
            // checked, and the cut would otherwise not happen. When an effect was checked, this
            // repeats the rebuild from the source with the same result.
            removeEffect();
        }

        private void MovedWindow_Loaded(object sender, RoutedEventArgs e)
        {

        }
    }
}
