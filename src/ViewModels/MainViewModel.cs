/*
 * Serves as the WPF view model for a firmware updater that talks to a device through SerialCom,
 * first to a PIC bootloader and then, after switching it to UART bridge mode, to a screen that
 * stores named files. Bound commands open file dialogs, decrypt a zip archive to preview its
 * images, convert and upload a splash image, or run a batch update that flashes PIC.hex, refills
 * the screen's files and relaunches the PIC app. Splash and batch work run on new background
 * threads and share the TotalBytesToSend and BytesSent counters that UpdateProgress reads. Status
 * goes to LogOutput through Log and to the DebugText and DebugColor pair through DebugLog, and
 * each change is announced by PropertyChanged by name.
 */
using BRATANIX;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace BRATANIX.ViewModels
{
    /// <summary>
    /// Severity passed to DebugLog; each value picks the colour name written to DebugColor.
    /// </summary>
    public enum LogLevel
    {
        Neutral,
        Good,
        Bad
    }

    /// <summary>
    /// Properties are plain auto-properties, so setting one does not notify the view; every change
    /// the UI must see is followed by an OnPropertyChanged call whose string must match the
    /// property name exactly.
    /// </summary>
    public class MainViewModel : INotifyPropertyChanged
    {
        public MainWindow MainWindow;
        Dispatcher _dispatcher;
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        public string ToolVersion { get; set; }
        public string COMPort { get; set; }
        public string LogOutput { get; set; }
        public bool AllowSerial { get; set; }
        public string ArchivePath { get; set; }
        public string ProgressPercent { get; set; }
        public string DebugText { get; set; }
        public string DebugColor { get; set; }
        /// <summary>
        /// Computed from AllowSerial with no setter of its own, so it only refreshes where
        /// "LedConnectionState" is raised by name, which is in ConnectPICAction.
        /// </summary>
        public string LedConnectionState => AllowSerial ? "LightGreen" : "IndianRed";
        public BitmapSource BikeImage { get; set; }
        public BitmapSource DashImage { get; set; }
        public ObservableCollection<string> COMPortList { get; set; }
        /// <summary>
        /// Backing fields for the command properties; each getter builds its RelayCommand on first
        /// read and returns that same instance afterwards.
        /// </summary>
        ICommand _setSplash;
        ICommand _test;
        ICommand _chooseArchive;
        ICommand _batchUpdate;

        /// <summary>
        /// Shared progress counters: SetSplashAction and BatchUpdateAction reset BytesSent and set
        /// the total before sending, and UpdateProgress adds each reported chunk.
        /// </summary>
        long TotalBytesToSend;
        long BytesSent;

        public ICommand SetSplash
        {
            get
            {
                // The async method is wrapped in an Action, so the returned Task is dropped and
                // Execute returns as soon as SetSplashAction2 reaches its first incomplete await.
                return _setSplash ?? (_setSplash = new RelayCommand(param => SetSplashAction2(param), param => true));
            }
        }
        public ICommand Test
        {
            get
            {
                return _test ?? (_test = new RelayCommand(param => TestAction(param), param => true));
            }
        }
        public ICommand ChooseArchive
        {
            get
            {
                return _chooseArchive ?? (_chooseArchive = new RelayCommand(param => ChooseArchiveAction(param), param => true));
            }
        }

        public ICommand BatchUpdate
        {
            get
            {
                return _batchUpdate ?? (_batchUpdate = new RelayCommand(param => BatchUpdateAction2(param), param => true));
            }
        }

        /// <summary>
        /// Opens COMPort at 115200 baud for the screen protocol; the splash and batch paths call it
        /// right after BridgePICAction. AllowSerial reflects only the latest attempt.
        /// </summary>
        public async Task ConnectAction(object param)
        {
            Log("Connecting to the device...");
            if (await SerialCom.Connect(COMPort, 115200))
            {
                Log("Connected");
                AllowSerial = true;
                OnPropertyChanged("AllowSerial");
            }
            else
            {
                Log("Not connected");
                AllowSerial = false;
                OnPropertyChanged("AllowSerial");
            }
        }

        /// <summary>
        /// Lists the device's files and erases each one; empty entries are skipped so no erase is
        /// issued for an empty name.
        /// </summary>
        public void EraseAllFilesAction(object param)
        {
            Log("Erasing all the files on the device...");
            foreach (string file in SerialCom.ListFiles())
            {
                if (file != string.Empty) SerialCom.EraseFile(file);
            }
        }

        public void ListFilesAction(object param)
        {
            Log("Listing the files on the device...");
            foreach (string file in SerialCom.ListFiles())
            {
                Log(file);
            }
        }

        public void StartAction(object param)
        {
            Log("Starting main program on the device...");
            SerialCom.Start();
        }

        /// <summary>
        /// Uploads every picked file in turn, awaiting each send before opening the next; the
        /// device file name is the local name without its directory, and no progress callback is
        /// passed.
        /// </summary>
        public async Task SendFilesAction(object param)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.InitialDirectory = Environment.CurrentDirectory;
            openFileDialog.Multiselect = true;
            if (openFileDialog.ShowDialog() == true)
            {
                Stopwatch sw = Stopwatch.StartNew();

                foreach (string filename in openFileDialog.FileNames)
                {
                    FileInfo fileInfo = new FileInfo(filename);
                    Log($"Sending file {fileInfo.Name} ({fileInfo.Length} bytes)");
                    FileStream fs = File.OpenRead(filename);
                    await SerialCom.SendFile(fs, fileInfo.Name, true, null);
                    fs.Close();
                }
                sw.Start();
                Log($"Upload took {sw.ElapsedMilliseconds} ms");
            }
        }

        /// <summary>
        /// Resets the whole log text shown in the view.
        /// </summary>
        public void ClearLogsAction(object param)
        {
            LogOutput = String.Empty;
            OnPropertyChanged("LogOutput");
        }

        /// <summary>
        /// Same connect step as ConnectAction but for the PIC bootloader; it also sets the status
        /// line and returns the result so TestAction and SetSplashAction can stop when the
        /// connection fails.
        /// </summary>
        public async Task<bool> ConnectPICAction(object param)
        {
            Log("Connecting to the device...");
            bool Connected = await SerialCom.ConnectPIC(COMPort, 115200);
            if (Connected)
            {
                DebugLog("Connected", LogLevel.Good);
                AllowSerial = true;
                OnPropertyChanged("AllowSerial");
            }
            else
            {
                DebugLog("Not connected", LogLevel.Bad);
                AllowSerial = false;
                OnPropertyChanged("AllowSerial");
            }
            OnPropertyChanged("LedConnectionState");
            return Connected;
        }

        /// <summary>
        /// Like SendFilesAction, but each stream goes to the PIC bootloader, which is given no file
        /// name.
        /// </summary>
        public async Task SendFilesPICAction(object param)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.InitialDirectory = Environment.CurrentDirectory;
            openFileDialog.Multiselect = true;
            if (openFileDialog.ShowDialog() == true)
            {
                Stopwatch sw = Stopwatch.StartNew();

                foreach (string filename in openFileDialog.FileNames)
                {
                    FileInfo fileInfo = new FileInfo(filename);
                    Log($"Sending file {fileInfo.Name} ({fileInfo.Length} bytes)");
                    FileStream fs = File.OpenRead(filename);
                    await SerialCom.SendFilePIC(fs, null);
                    fs.Close();
                }
                sw.Start();
                Log($"Upload took {sw.ElapsedMilliseconds} ms");
            }
        }

        /// <summary>
        /// Logs a header, then the version string returned by the bootloader as its own log line.
        /// </summary>
        public async Task GetVersionPICAction(object param)
        {
            Log("PIC bootloader version is :");
            Log(await SerialCom.GetVersionPIC());
        }

        public async Task LaunchAppPICAction(object param)
        {
            Log("Launching PIC app :");
            bool Result = await SerialCom.LaunchAppPIC();
            Log($"{Result}");
        }

        /// <summary>
        /// After this call the splash and batch paths switch to the screen protocol with
        /// ConnectAction.
        /// </summary>
        public async Task BridgePICAction(object param)
        {
            bool Result = await SerialCom.BridgePIC();
            Log($"Switching to UART bridge mode : {Result}");
        }

        public void ScreenVersionAction(object param)
        {
            string result = SerialCom.ScreenVersion();
            Log("Screen version is : " + result);
        }

        /// <summary>
        /// Copies the pixels into a new bitmap tagged 96 DPI so WPF lays it out at its pixel size;
        /// an image saved at 300 DPI would otherwise show at about 96/300 of it. Stride is bytes
        /// per row: a 200-pixel wide Bgra32 image has 32 bits per pixel, so 200 * 4 = 800.
        /// </summary>
        public static BitmapSource ConvertTo96DPI(BitmapImage bitmapImage)
        {
            int width = bitmapImage.PixelWidth;
            int height = bitmapImage.PixelHeight;

            int stride = width * (bitmapImage.Format.BitsPerPixel / 8);
            byte[] pixelData = new byte[stride * height];

            bitmapImage.CopyPixels(pixelData, stride, 0);

            return BitmapSource.Create(width, height, 96, 96, bitmapImage.Format, null, pixelData, stride);
        }

        /// <summary>
        /// Previews the chosen image, then runs the upload on a new background thread so the
        /// handler returns at once. The preview is scaled by 0.75 after DPI normalisation, so a
        /// 400x240 image shows as 300x180.
        /// </summary>
        public async Task SetSplashAction2(object param)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.InitialDirectory = Environment.CurrentDirectory;
            dlg.Filter = "Images| *.png; *.jpg|All Files (*.*)|*.*";
            dlg.Multiselect = false;
            DebugLog("Updating splashscreen...", LogLevel.Neutral);

            // ShowDialog returns bool?, and the cast relies on a modal dialog returning true or
            // false; GCI.IsFileValid is checked before the file is read.
            if ((bool)dlg.ShowDialog() && GCI.IsFileValid(dlg.FileName, false))
            {
                BitmapImage rawBitmap = new BitmapImage();
                rawBitmap.BeginInit();
                // The file is copied into memory and loaded with OnLoad, then frozen so the bitmap
                // can be used from other threads.
                rawBitmap.StreamSource = new MemoryStream();
                File.OpenRead(dlg.FileName).CopyTo(rawBitmap.StreamSource);
                rawBitmap.CacheOption = BitmapCacheOption.OnLoad;
                rawBitmap.EndInit();
                rawBitmap.Freeze();
                DashImage = new TransformedBitmap(ConvertTo96DPI(rawBitmap), new ScaleTransform(0.75, 0.75));
                OnPropertyChanged("DashImage");
                // The lambda is async void, so the try/catch inside is the only place its
                // exceptions are handled; IsBackground lets the process exit while an upload is
                // still running.
                new System.Threading.Thread(async () =>
                {
                    System.Threading.Thread.CurrentThread.IsBackground = true;
                    try
                    {
                        await SetSplashAction(dlg.FileName);
                    }
                    catch (Exception ex)
                    {
                        DebugLog("Splashscreen not updated", LogLevel.Bad);
                        Log($"Exception occured : {ex}");
                    }
                }).Start();
            }
            else
            {
                DebugLog("Invalid image", LogLevel.Bad);
            }
        }

        /// <summary>
        /// Runs the splash sequence: connect to the PIC, switch it to bridge mode, connect to the
        /// screen, convert the image to GCI, replace splash.gci and start the screen's main
        /// program. If the PIC connect fails, nothing else runs and only ConnectPICAction's message
        /// is shown.
        /// </summary>
        public async Task SetSplashAction(string filename)
        {
            Stopwatch sw = Stopwatch.StartNew();
            sw.Start();
            if (await ConnectPICAction(null))
            {
                await BridgePICAction(null);
                await ConnectAction(null);

                Stream streamGci = GCI.ConvertToGci(filename);
                // The total is the converted stream's length, so progress counts GCI bytes rather
                // than the source image's size.
                TotalBytesToSend = streamGci.Length;
                BytesSent = 0;
                // The old file is erased first so the upload writes splash.gci from scratch under
                // the same name.
                SerialCom.EraseFile("splash.gci");
                await SerialCom.SendFile(streamGci, "splash.gci", true, UpdateProgress);
                streamGci.Close();

                Log($"Upload took {sw.ElapsedMilliseconds} ms");
                DebugLog("Splashscreen updated", LogLevel.Good);
                StartAction(null);
            }
        }

        /// <summary>
        /// Checks that the PIC bootloader answers and logs its version only when the connection
        /// succeeded.
        /// </summary>
        public async Task TestAction(object param)
        {
            if (await ConnectPICAction(null))
            {
                await GetVersionPICAction(null);
            }
        }

        /// <summary>
        /// ArchivePath only changes when LoadArchiveInfo accepts the file, so a rejected file
        /// leaves the previous archive selected for BatchUpdate.
        /// </summary>
        public void ChooseArchiveAction(object param)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.InitialDirectory = Environment.CurrentDirectory;
            dlg.Filter = "IxleZa updates (*.dev)|*.dev|All Files (*.*)|*.*";
            dlg.Multiselect = false;
            DebugLog("Loading the file...", LogLevel.Neutral);
            
            if ((bool)dlg.ShowDialog())
            {
                if (LoadArchiveInfo(dlg.FileName))
                {
                    ArchivePath = dlg.FileName;
                }
            }
        }

        /// <summary>
        /// Decrypts the archive and shows its dash.png and bike.png previews. It returns true once
        /// decryption and zip parsing succeed, even if neither image is present; any exception
        /// gives false with a logged trace, and a missing file gives false with no message.
        /// </summary>
        public bool LoadArchiveInfo(string path)
        {
            bool ret = false;
            if (File.Exists(path))
            {
                try
                {
                    // First, load images
                    string key = Path.GetFileNameWithoutExtension(path);
                    key += "KEY_SUFFIX_PLACEHOLDER";
                    // The IV string comes from Crypto.SimpleHash of a fixed passphrase, the same
                    // input for every archive.
                    string IVstring = Crypto.SimpleHash("IV_PASSPHRASE_PLACEHOLDER");
                    using (Stream memoryStream = Crypto.Decrypt(new FileStream(path, FileMode.Open), key, IVstring))
                    using (ZipArchive archive = new ZipArchive(memoryStream, ZipArchiveMode.Read))
                    {
                        var dashImageEntry = archive.GetEntry("dash.png");
                        var bikeImageEntry = archive.GetEntry("bike.png");
                        if (dashImageEntry != null)
                        {
                            // Same in-memory load as in SetSplashAction2, but with no DPI
                            // conversion or scaling.
                            BitmapImage image = new BitmapImage();
                            image.BeginInit();
                            image.StreamSource = new MemoryStream();
                            dashImageEntry.Open().CopyTo(image.StreamSource);
                            image.CacheOption = BitmapCacheOption.OnLoad;
                            image.EndInit();
                            image.Freeze();
                            DashImage = image;
                            OnPropertyChanged("DashImage");
                        }
                        if (bikeImageEntry != null)
                        {
                            BitmapImage image = new BitmapImage();
                            image.BeginInit();
                            image.StreamSource = new MemoryStream();
                            bikeImageEntry.Open().CopyTo(image.StreamSource);
                            image.CacheOption = BitmapCacheOption.OnLoad;
                            image.EndInit();
                            image.Freeze();
                            BikeImage = image;
                            OnPropertyChanged("BikeImage");
                        }
                        // Also reached when both images are missing; only decryption and zip
                        // parsing decide success.
                        DebugLog("File is loaded correctly", LogLevel.Good);
                        ret = true;
                    }
                }
                catch (Exception ex)
                {
                    DebugLog("File is not recognized", LogLevel.Bad);
                    Log($"Exception occured : {ex}");
                }
            }
            return ret;
        }

        /// <summary>
        /// Runs the batch update on its own background thread; the returned Task completes at once
        /// and says nothing about the update. BatchUpdateAction catches its own exceptions, which
        /// matters because the thread lambda is async void.
        /// </summary>
        public async Task BatchUpdateAction2(object param)
        {
            new System.Threading.Thread(async () =>
            {
                System.Threading.Thread.CurrentThread.IsBackground = true;
                await BatchUpdateAction(null);
            }).Start();
        }

        /// <summary>
        /// Progress callback for SendFile and SendFilePIC; sent is added, so it must be the size of
        /// the latest chunk. With a total of 2000 and two chunks of 500, it shows "1000 / 2000 sent
        /// (50%)". Multiplying before dividing keeps integer precision: 1999 * 100 / 2000 = 99.
        /// </summary>
        public void UpdateProgress(long sent)
        {
            BytesSent += sent;
            ProgressPercent = $"{BytesSent} / {TotalBytesToSend} sent ({BytesSent * 100 / TotalBytesToSend}%)";
            OnPropertyChanged("ProgressPercent");
        }

        /// <summary>
        /// Totals all payload sizes, connects to the PIC and flashes PIC.hex, switches to bridge
        /// mode, connects to the screen, erases every file, uploads RUNBANK1.4XE then each .dat and
        /// .gci entry, then reconnects to the PIC and launches its app. It does nothing if
        /// ArchivePath does not exist, and any exception stops the remaining steps.
        /// </summary>
        public async Task BatchUpdateAction(object param)
        {
            if (File.Exists(ArchivePath))
            {
                Stopwatch sw = Stopwatch.StartNew();
                sw.Start();
                try
                {
                    // First, open the archive
                    string key = Path.GetFileNameWithoutExtension(ArchivePath);
                    key += "KEY_SUFFIX_PLACEHOLDER";
                    string IVstring = Crypto.SimpleHash("IV_PASSPHRASE_PLACEHOLDER");
                    using (Stream memoryStream = Crypto.Decrypt(new FileStream(ArchivePath, FileMode.Open), key, IVstring))
                    using (ZipArchive archive = new ZipArchive(memoryStream, ZipArchiveMode.Read))
                    {
                        var hexFile = archive.GetEntry("PIC.hex");
                        var runbankFile = archive.GetEntry("RUNBANK1.4XE");
                        List<ZipArchiveEntry> ScreenFiles = new List<ZipArchiveEntry>();
                        MemoryStream stream = null;

                        TotalBytesToSend = 0;
                        BytesSent = 0;

                        // Get all other relevant files
                        foreach (ZipArchiveEntry entry in archive.Entries)
                        {
                            // EndsWith(string) is case-sensitive, so an entry named "logo.GCI" is
                            // not collected.
                            if (entry.Name.EndsWith(".dat") || entry.Name.EndsWith(".gci"))
                            {
                                ScreenFiles.Add(entry);

                            }
                        }

                        // Sums the uncompressed sizes of everything that will be sent so the
                        // percentage covers the whole batch: a 10000-byte hex, a 4000-byte runbank
                        // and two 3000-byte screen files give 20000.
                        TotalBytesToSend += hexFile != null ? hexFile.Length : 0;
                        TotalBytesToSend += runbankFile != null ? runbankFile.Length : 0;
                        foreach (ZipArchiveEntry entry in ScreenFiles)
                        {
                            TotalBytesToSend += entry.Length;
                        }

                        // Connect to PIC bootloader
                        await ConnectPICAction(null);
                        // Logs the bootloader version before flashing.
                        await GetVersionPICAction(null);

                        // Send PIC.hex to PIC bootloader
                        if (hexFile != null)
                        {
                            Log($"Sending file {hexFile.Name} ({hexFile.Length} bytes)");
                            // The zip entry stream goes straight to the bootloader, whereas the
                            // screen files below are buffered first.
                            await SerialCom.SendFilePIC(hexFile.Open(),UpdateProgress);
                            Log("Upload done.");
                        }

                        // Check for connection
                        await GetVersionPICAction(null);

                        // Switch to bridge mode
                        await BridgePICAction(null);
                        
                        // Connect to screen
                        await ConnectAction(null);
                        // Wipes every file on the screen before uploading, so files not in the
                        // archive are gone afterwards.
                        EraseAllFilesAction(null);

                        // Send RUNBANK1 file
                        if (runbankFile != null)
                        {
                            Log($"Sending file {runbankFile.Name} ({runbankFile.Length} bytes)");
                            // The entry is copied into a seekable MemoryStream and rewound;
                            // without the Seek the send would start at the end of the buffer.
                            stream = new MemoryStream();
                            runbankFile.Open().CopyTo(stream);
                            stream.Seek(0, SeekOrigin.Begin);
                            await SerialCom.SendFile(stream, runbankFile.Name, true, UpdateProgress);
                            Log("Upload done.");
                        }
                        // Send all other relevant files
                        foreach (ZipArchiveEntry entry in ScreenFiles)
                        {
                            Log($"Sending file {entry.Name} ({entry.Length} bytes)");
                            stream = new MemoryStream();
                            entry.Open().CopyTo(stream);
                            stream.Seek(0, SeekOrigin.Begin);
                            await SerialCom.SendFile(stream, entry.Name, true, UpdateProgress);
                            Log("Upload done.");
                        }

                        //Connect back to PIC bootloader
                        await ConnectPICAction(null);

                        // Launch application mode
                        await LaunchAppPICAction(null);

                    }
                }
                catch (Exception ex)
                {
                    Log($"Exception occured : {ex}");
                }
                finally
                {
                    // Integer division, so 2500 ms is logged as 2 s; it runs whether the update
                    // finished or threw.
                    Log($"Update took {sw.ElapsedMilliseconds/1000} s");
                }
            }
        }

        /// <summary>
        /// Sets the one-line status and its colour, echoes the text to the console and appends it
        /// to LogOutput. A level outside the three leaves the previous colour.
        /// </summary>
        private void DebugLog(string text, LogLevel level)
        {
            DebugText = text;
            switch (level)
            {
                case LogLevel.Neutral:
                    DebugColor = "LightGray";
                    break;
                case LogLevel.Good:
                    DebugColor = "LightGreen";
                    break;
                case LogLevel.Bad:
                    DebugColor = "IndianRed";
                    break;
                default:
                    break;
            }
            
            OnPropertyChanged("DebugText");
            OnPropertyChanged("DebugColor");
            Console.WriteLine(text);
            Log(text);
        }

        /// <summary>
        /// Refills COMPortList through SerialCom and keeps the current selection if that port is
        /// still listed; otherwise it picks the last port, and with an empty list COMPort keeps its
        /// old value.
        /// </summary>
        public void RefreshCOMPorts()
        {
            string oldCOMPort = COMPort;
            SerialCom.FillPortsList(COMPortList);
            if (COMPortList.Contains(oldCOMPort))
            {
                COMPort = oldCOMPort;
            }
            else if (COMPortList.Count > 0)
            {
                COMPort = COMPortList[COMPortList.Count - 1];
            }
            OnPropertyChanged("COMPort");
        }

        /// <summary>
        /// COMPortList must exist before RefreshCOMPorts fills it. No handler can be attached
        /// during construction, so these notifications have no listeners; SetLogger routes
        /// SerialCom's messages into Log.
        /// </summary>
        public MainViewModel(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
            ToolVersion = "Firmware updater v0.1 by IxleZa";
            COMPortList = new ObservableCollection<string>();
            RefreshCOMPorts();
            AllowSerial = false;
            OnPropertyChanged("AllowSerial");
            DebugText = String.Empty;
            DebugColor = "LightGray";
            OnPropertyChanged("DebugText");
            OnPropertyChanged("DebugColor");
            SerialCom.SetLogger(Log);
        }

        private void Log(string message)
        {
            // Each entry is a timestamp using the 12-hour "hh" field, then " : ", the message and
            // a newline; the text grows until ClearLogsAction resets it.
            LogOutput += DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss,fff : ") + message + "\n";
            OnPropertyChanged("LogOutput");
        }

        /// <summary>
        /// Shows the first status message in green.
        /// </summary>
        public void Started()
        {
            DebugLog("Program started", LogLevel.Good);
        }


        /// <summary>
        /// ICommand wrapper behind the command properties; CanExecuteChanged is forwarded to
        /// CommandManager.RequerySuggested, so WPF re-queries CanExecute on its own triggers.
        /// </summary>
        public class RelayCommand : ICommand
        {
            private Action<object> execute;
            private Func<object, bool> canExecute;

            public event EventHandler CanExecuteChanged
            {
                add { CommandManager.RequerySuggested += value; }
                remove { CommandManager.RequerySuggested -= value; }
            }

            public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
            {
                this.execute = execute;
                this.canExecute = canExecute;
            }

            public bool CanExecute(object parameter)
            {
                // A null predicate leaves the command always enabled.
                return canExecute == null || canExecute(parameter);
            }

            public void Execute(object parameter)
            {
                execute(parameter);
            }
        }
    }
}
