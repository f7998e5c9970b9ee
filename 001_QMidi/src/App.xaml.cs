/*
 * Starts the desktop launcher, routes project files to one of two editor windows by extension, and
 * lets only one copy per executable path stay running. Application_Startup applies the saved
 * language and then calls NewStartup3. NewStartup3 either forwards its argument over a named pipe
 * and shuts down, or shows the start window, opens any file argument, starts auto-update and opens
 * the pipe server, whose connect handler repeats the routing. Both editors are built by
 * CreateNy25Window and CreateNx1Ny5Plus67Window, which hook their view-model events back into this
 * class. The shared _languageType and _languageIsChanging keep both editors in the same language
 * without their handlers calling each other in a loop.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight.Threading;
using Nyquest.Tools.QCode.BuildService;
using Nyquest.Tools;
using Q_Midi.Service;
using Q_Midi.SharedComponent;
using Q_Midi.SharedComponent.EventArg;
using Q_Midi.Utility;
using Q_Midi.SharedComponent.Utility;
using Q_Midi.View;
using Q_Midi.ViewModel;
using Q_Midi.WCFService;
using Q_Midi.WCFService.Service;

namespace Q_Midi
{
    /// <summary>
    /// App.xaml 的互動邏輯
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Build service that is shut down on application exit; if it is still null at that point,
        /// Application_Exit fetches it from the application resources under the key
        /// "QCodeBuildService".
        /// </summary>
        private QCodeBuildService _qCodeBuildService;
        /// <summary>
        /// Re-entrancy flag shared by the two language handlers. Pushing a language into the other
        /// editor's view model raises that model's PropertyChanged, whose handler would push it
        /// straight back; while this is true, the second handler returns at once.
        /// </summary>
        private bool _languageIsChanging;
        /// <summary>
        /// Current language shared by startup, window creation and both language handlers.
        /// CreateNy25Window and CreateNx1Ny5Plus67Window read it, so it must be set before an
        /// editor is created. Until Settings or an argument sets it, it holds the enum's default
        /// value.
        /// </summary>
        private LanguageType _languageType;
        /// <summary>
        /// Pipe name used by both the server and the clients. It is taken from the executable path,
        /// so only copies started from the same path reach each other, matching the path test in
        /// ProgramIsRunning.
        /// </summary>
        private string _qMidiNamePipeServerName = AppUtility.GetExePath();

        #region C#附加功能 Method
        /// <summary>
        /// Runs once per process, before the first App instance is used, so the class handler
        /// registered here covers every Button in every window: the start window and both editors.
        /// </summary>
        static App()
        {
            // Captures the dispatcher of the current (UI) thread for MVVM Light's
            // DispatcherHelper; anything that later marshals work through DispatcherHelper depends
            // on this having run first.
            DispatcherHelper.Initialize();
            //do this for all button
            EventManager.RegisterClassHandler(
                  typeof(Button), Button.ClickEvent, new RoutedEventHandler(GenericButtonClickHandler)
                );
        }
        //Corresponding to code above
        private static void GenericButtonClickHandler(object sender,RoutedEventArgs e)
        {
            // The handler is registered for the Button class, so sender is normally a Button; the
            // check only stops other senders from reaching the focus call.
            Button btn = sender as Button;
            if (btn == null)
            {
                return;
            }
            //check if it's default button
            if (btn.IsDefault)
            {
                // A default button can be clicked with Enter while focus stays in another control.
                // Giving the button focus first makes that control lose focus, so values that
                // update on LostFocus are written before the button's own Click handlers run.
                btn.Focus();//if yes, focus it
            }
        }
        #endregion
        /// <summary>
        /// Starts the auto-update tool. It does nothing in the portable version or when
        /// ToolInfoManager has no entry for the AutoUpdate tool.
        /// </summary>
        internal void InvokeAutoUpdate()
        {
            if (AppUtility.IsPortableVersion())
            {
                return;
            }
            var toolInfo = ToolInfoManager.GetInfo(ToolId.AutoUpdate);
            if (toolInfo == null)
            {
                return;
            }
            // Passes a fixed title string and the current thread's UI culture, so SetThreadCulture
            // must already have run for the tool to open in the chosen language.
            var invokePara = new AutoUpdateInvokeParameter("Q-MIDI 4.60 [Build 250904.00]", null) { UiCulture = Thread.CurrentThread.CurrentUICulture };
            toolInfo.Invoke(invokePara);
        }

        /// <summary>
        /// Maps a culture string to LanguageType ignoring case: "zh-TW" gives TraditionalChinese,
        /// "ZH-CN" gives SimplifiedChinese, and anything else, such as "en-US" or "fr-FR", gives
        /// English. The argument must not be null, because ToLower is called on it.
        /// </summary>
        private LanguageType GetLanguageType(string languageString)
        {
            LanguageType type = LanguageType.English;

            string lowerLang = languageString.ToLower();
            if (lowerLang == "zh-tw")
            {
                type = LanguageType.TraditionalChinese;
            }
            else if (lowerLang == "zh-cn")
            {
                type = LanguageType.SimplifiedChinese;
            }
            return type;
        }

        /// <summary>
        /// Sets both the formatting culture and the UI culture of the calling thread only.
        /// SimplifiedChinese maps to zh-CN, TraditionalChinese to zh-TW, and English or any other
        /// value to en-US.
        /// </summary>
        private void SetThreadCulture(LanguageType type)
        {
            if (type == LanguageType.SimplifiedChinese)
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("zh-CN");
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("zh-CN");
            }
            else if (type == LanguageType.TraditionalChinese)
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("zh-TW");
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("zh-TW");
            }
            else
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
            }
        }

        /// <summary>
        /// Shuts the build service down when the application exits. Any exception from Shutdown is
        /// caught and dropped, so a failing service cannot interrupt the exit.
        /// </summary>
        private void Application_Exit(object sender, ExitEventArgs e)
        {
            // Application.Current is checked because it may be null this late. The resource lookup
            // only runs while the field is still empty.
            if (_qCodeBuildService == null && Application.Current != null)
            {
                var key = "QCodeBuildService";
                if (Application.Current.Resources.Contains(key))
                {
                    _qCodeBuildService = (QCodeBuildService)Application.Current.Resources[key];
                }
            }
            if (_qCodeBuildService != null)
            {
                try
                {
                    _qCodeBuildService.Shutdown();
                }
                catch (Exception ex)
                {
                    var msg = ex.Message;
                }
            }
        }
        /// <summary>
        /// Removing the handler before adding it keeps exactly one Exit subscription, even if this
        /// method runs more than once.
        /// </summary>
        private void InitializeQCodeBuildService()
        {
            if (Application.Current != null)
            {
                Application.Current.Exit -= Application_Exit;
                Application.Current.Exit += Application_Exit;
            }
        }
        /// <summary>
        /// Order matters. The saved language is read and applied to MessageService, UiService and
        /// the thread culture before NewStartup3 creates any window, because window creation and
        /// the auto-update call both read that state.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {

            // An empty or missing saved language leaves _languageType at its default. A value such
            // as "zh-CN", written by Ny25Vm_PropertyChanged, is read back here as
            // SimplifiedChinese.
            if (!String.IsNullOrEmpty(Q_Midi.Properties.Settings.Default.Language))
            {
                _languageType = GetLanguageType(Q_Midi.Properties.Settings.Default.Language);
            }
            MessageService.ChangeLanguage(_languageType);
            UiService.ChangeLanguage(_languageType);
            SetThreadCulture(_languageType);

            NewStartup3(sender, e);
            InitializeQCodeBuildService();
        }

        /// <summary>
        /// Connect handler that takes the first parameter as a file path; a missing parameter
        /// counts as an empty path. An empty path brings the MainWindow editor forward or creates
        /// it. For .mpr/.mpr3, any open QMelody.Ui.View.MainWindow is told to exit and the file
        /// opens in MainWindow; .mpj/.mpj2 does the reverse. Any other extension shows message
        /// 1056.
        /// </summary>
        private void Server_CilentConnectEvent4(object sender, NamePipeConnectEventArgs e)
        {
            //確認是否nx1/ny5/ny67 project, 因為這兩個project檔案內容詳細
            string filePath = string.Empty;
            if(e.Parameters != null && e.Parameters.Length >0)
            {
                filePath = e.Parameters[0].ToString();
            }
            // ToLower makes the extension tests ignore case, so "Song.MPR" takes the same branch
            // as "song.mpr".
            string lowerFilePath = filePath.ToLower();
            if (lowerFilePath == "")
            {
                Window window = null;
                WindowExists(w => window = w, typeof(MainWindow));
                if (window != null)
                {
                    if(window.WindowState == WindowState.Minimized)
                    {
                        window.WindowState = WindowState.Normal;
                    }
                    window.Activate();
                    window.Focus();
                    return;
                }
                // Only reached when no MainWindow editor exists; the new window becomes the
                // application's MainWindow.
                var mainWindow = CreateNx1Ny5Plus67Window();

                Current.MainWindow = mainWindow;
                mainWindow.Show();
                return;
            }
            if(lowerFilePath.EndsWith(".mpr") || lowerFilePath.EndsWith(".mpr3"))
            {
                Window openedWindow = null;
                WindowExists(w => openedWindow = w, typeof(QMelody.Ui.View.MainWindow));

                if (openedWindow != null)
                {
                    if (openedWindow.WindowState == WindowState.Minimized)
                    {
                        openedWindow.WindowState = WindowState.Normal;
                    }

                    //注意Window可能會被彈出另一個對話編輯註解,
                    //因為Activate()後, 會造成輸入錯誤的文字, 視對話窗屬於ReadOnly形式
                    openedWindow.Activate();//用WCF模式無效果需用後面的Topmost、false，然永久的top window方式不行，程式會卡ko小框
                    openedWindow.Topmost = true;  // important
                    openedWindow.Topmost = false; // important
                    openedWindow.Focus();         // important

                    // Before the file is opened in the other editor, the open
                    // QMelody.Ui.View.MainWindow is passed to its own view model's ExitCommand. If
                    // its DataContext is not that MainViewModel, the null-conditional call skips
                    // it.
                    var oldVm = openedWindow.DataContext as QMelody.Ui.ViewModel.MainViewModel;
                    oldVm?.ExitCommand.Execute(openedWindow);
                }
                //如果有的話, 再檢查原來的視窗是不是Nx1Ny5Ny67視窗, 不是的話, 再叫出另外的視窗

                Window window = null;
                WindowExists(w => window = w, typeof(MainWindow));
                if (window != null)
                {
                    if (window.WindowState == WindowState.Minimized)
                    {
                        window.WindowState = WindowState.Normal;
                    }
                    window.Activate();
                    window.Topmost = true;  // important
                    window.Topmost = false; // important
                    window.Focus();         // important
                }
                else
                {
                    // The locator reset comes before CreateNx1Ny5Plus67Window, so the new window
                    // is built after the reset.
                    ViewModelLocator.Reset();
                    window = CreateNx1Ny5Plus67Window();
                    Current.MainWindow = window;
                    window.Show();
                    window.Activate();
                    window.Focus();
                }
                //目前視窗不管是否存在還是剛剛才開, 都要show出來
                //直接執行openproject
                var mainVm = window.DataContext as MainViewModel;
                // The file is opened whether the editor was found or just created. The
                // update-check flag is cleared for the portable version.
                if (mainVm != null)
                {
                    mainVm.CheckForUpdatesIsEnabled = !AppUtility.IsPortableVersion();
                    mainVm.OpenProjectFile(filePath);
                }
                //如果有開啟舊有視窗, 再重設vm, 否則view開啟會失敗
                if (openedWindow != null)
                {
                    // This reset runs after OpenProjectFile, and only when an editor of the other
                    // kind was found and told to exit.
                    QMelody.Ui.ViewModel.QMelodyLocator.Reset();
                }
            }
            else if (lowerFilePath.EndsWith(".mpj2") || lowerFilePath.EndsWith(".mpj"))
            {
                //判斷有無nx1/ny5/ny67視窗, 如果有的話, 跳出editor,
                Window openedWindow = null;
                WindowExists(w => openedWindow = w, typeof(MainWindow));

                if (openedWindow != null)
                {
                    if (openedWindow.WindowState == WindowState.Minimized)
                    {
                        openedWindow.WindowState = WindowState.Normal;
                    }

                    //注意Window可能會被彈出另一個對話編輯註解,
                    //因為Activate()後, 會造成輸入錯誤的文字, 視對話窗屬於ReadOnly形式
                    openedWindow.Activate();
                    openedWindow.Topmost = true;  // important
                    openedWindow.Topmost = false; // important
                    openedWindow.Focus();         // important

                    // Mirror of the .mpr branch: the MainWindow editor's ExitCommand receives its
                    // own window before the file is handed to QMelody.Ui.View.MainWindow.
                    var oldVm = openedWindow.DataContext as MainViewModel;
                    oldVm?.ExitCommand.Execute(openedWindow);


                }
                //判斷有無Editor Ny25視窗, 如果沒的話, 建立一個, 再叫出目前視窗
                //如果有的話, 再檢查原來的視窗是不是Ny25視窗, 不是的話, 再叫出另外的視窗
                //如果不是的話, 要close原來的視窗
                Window window = null;
                WindowExists(w => window = w, typeof(QMelody.Ui.View.MainWindow));
                if (window != null)
                {
                    if (window.WindowState == WindowState.Minimized)
                    {
                        window.WindowState = WindowState.Normal;
                    }
                    window.Activate();
                    window.Topmost = true;  // important
                    window.Topmost = false; // important
                    window.Focus();         // important
                }
                else
                {
                    // QMelodyLocator is reset before CreateNy25Window, the same order the .mpr
                    // branch uses for ViewModelLocator.
                    QMelody.Ui.ViewModel.QMelodyLocator.Reset();
                    window = CreateNy25Window();
                    // In this path the new QMelody.Ui.View.MainWindow also becomes the
                    // application's MainWindow.
                    Current.MainWindow = window;
                    window.Show();
                    window.Activate();
                    window.Focus();
                }
                //目前視窗不管是否存在還是剛剛才開, 都要show出來
                //直接執行openproject
                var mainVm = window.DataContext as QMelody.Ui.ViewModel.MainViewModel;
                if (mainVm != null)
                {
                    mainVm.IsCheckForUpdate = !AppUtility.IsPortableVersion();
                    mainVm.OpenProject(filePath);
                }
                //如果有開啟舊有視窗, 再關閉, view會自動重設vm
                if (openedWindow != null)
                {
                    ViewModelLocator.Reset();
                }
            }
            else
            {
                // Any path that is neither empty nor one of the four project extensions ends here
                // with an error box and no change to the windows.
                MessageBox.Show(MessageService.GetMessage(1056, new string[] { "Q-MIDI" }), "Q-MIDI", MessageBoxButton.OK,
                        MessageBoxImage.Hand);
                return;
            }
        }
        /// <summary>
        /// Disconnect notifications are received and ignored.
        /// </summary>
        private void Server_ClientDisConnentEvent4(object sender, NamePipeConnectEventArgs e)
        {
        }
        /// <summary>
        /// Returns true when at least two running processes share this executable's file name and
        /// full path. The calling process is always one of them, so a count of 2 means one other
        /// copy is running. Example: a first launch counts 1 and returns false; a second launch
        /// from the same path counts 2 and returns true; a copy started from another folder is not
        /// counted.
        /// </summary>
        private bool ProgramIsRunning(string fullPath)
        {
            // GetProcessesByName expects the name without ".exe", so the extension is stripped.
            // The full-path comparison below then drops same-named programs installed elsewhere.
            string fileName = Path.GetFileNameWithoutExtension(fullPath).ToLower();
            bool flag = false;
            Process[] process = Process.GetProcessesByName(fileName);
            int i = 0;
            foreach (Process p in process)
            {
                if (p.MainModule.FileName.ToLower() == fullPath.ToLower())
                {
                    i++;
                }
            }
            if (i >= 2)
            {
                flag = true;
            }
            return flag;
        }

        /// <summary>
        /// Every start-window view model is wired to InitialVm_InitialProjectFinished, so the
        /// project chosen in the start window opens the matching editor.
        /// </summary>
        private InitialWindowViewModel CreateInitialWindowViewModel()
        {
            var initialVm = new InitialWindowViewModel() { Title = "Q-MIDI 4.60" };
            initialVm.InitialProjectFinished += InitialVm_InitialProjectFinished;
            return initialVm;
        }
        /// <summary>
        /// If another copy from the same path is running, this copy acts as a pipe client: it sends
        /// its first argument, or an empty string when there is none, and shuts down. Otherwise it
        /// shows the start window, opens a single file argument in the editor that matches its
        /// extension, starts auto-update and opens the pipe server.
        /// </summary>
        private void NewStartup3(object sender, StartupEventArgs e)
        {
            //設定path
            var fullPath = AppUtility.GetExePath();
            //如果程式正在執行，檢查有無該參數檔案，沒有的話，直接client跳出，有的話，發送指令給server
            if (ProgramIsRunning(fullPath))
            {
                try
                {
                    // With no arguments an empty string is still sent. Server_CilentConnectEvent
                    // treats it as a request to bring the start window forward.
                    if (e.Args == null || e.Args.Length == 0)
                    {
                        var oClient = new NamePipeClient(new NamePipeCallbackService(), _qMidiNamePipeServerName);
                        oClient.ClientName = fullPath;
                        oClient.Parameters = new object[] { "" };
                        // Close follows Open at once; this copy waits for no reply before shutting
                        // down.
                        oClient.Open();
                        oClient.Close();
                        return;
                    }

                    // Only the first argument is forwarded; any further arguments are not sent.
                    string filePath = e.Args[0].ToString();
                    var client = new NamePipeClient(new NamePipeCallbackService(), _qMidiNamePipeServerName);
                    client.ClientName = fullPath;
                    client.Parameters = new object[] { filePath };
                    client.Open();
                    client.Close();


                    return;
                }
                catch (Exception ex)
                {

                    return;
                }
                finally
                {
                    // The finally block runs on every exit from the try, including both returns
                    // and a failed Open, so the client copy always shuts down without showing a
                    // window.
                    Shutdown();
                }
            }
            else
            {
                // The start window is shown on every first-instance start, even when a file
                // argument follows.
                var initialWin = new InitialWindow();

                var initialVm = CreateInitialWindowViewModel();

                
                initialWin.DataContext = initialVm;
                initialWin.Show();

                //args[0]:如果有參數, 直接執行檔名開啟專案檔案
                if (e.Args != null && e.Args.Length == 1)
                {
                    //show InitWindow和MainViewModel都要, 但是initwindow要先close, main要最後
                    var filePath = e.Args[0].ToString();
                    // This branch runs only with exactly one argument; with two or more, no file
                    // is opened and only the start window appears. The lowercased path makes the
                    // extension test ignore case.
                    var lowerFilePath = filePath.ToLower();
                    if (lowerFilePath.EndsWith(".mpr") || lowerFilePath.EndsWith(".mpr3"))
                    {
                        Window window = null;
                        WindowExists(w => window = w, typeof(MainWindow));
                        if (window != null)
                        {
                            if (window.WindowState == WindowState.Minimized)
                            {
                                window.WindowState = WindowState.Normal;
                            }
                            window.Activate();
                            // Returning here also skips InvokeAutoUpdate and InitialWcfPipeServer
                            // at the end of this method; after the error box for an unknown
                            // extension only InvokeAutoUpdate is skipped.
                            return;
                        }
                        //執行nx1/ny5/ny67 editor
                        ViewModelLocator.Reset();

                        var win = CreateNx1Ny5Plus67Window();
                        Current.MainWindow = win;
                        win.Show();
                        //error執行openfile, 找不到檔案就跳錯
                        var mainVm = win.DataContext as MainViewModel;
                        if (mainVm != null)
                        {
                            // Update checks are switched off for the portable version before the
                            // file is opened.
                            mainVm.CheckForUpdatesIsEnabled = !AppUtility.IsPortableVersion();
                            mainVm.OpenProjectFile(filePath);
                        }
                    }
                    else if (lowerFilePath.EndsWith(".mpj2") || lowerFilePath.EndsWith(".mpj"))
                    {
                        Window window = null;
                        WindowExists(w => window = w, typeof(QMelody.Ui.View.MainWindow));
                        if (window != null)
                        {
                            if (window.WindowState == WindowState.Minimized)
                            {
                                window.WindowState = WindowState.Normal;
                            }
                            window.Activate();
                            return;
                        }
                        QMelody.Ui.ViewModel.QMelodyLocator.Reset();
                        var win = CreateNy25Window();
                        win.Show();
                        //error執行openfile, 找不到檔案就跳錯
                        var mainVm = win.DataContext as QMelody.Ui.ViewModel.MainViewModel;
                        if (mainVm != null)
                        {
                            mainVm.IsCheckForUpdate = !AppUtility.IsPortableVersion();
                            mainVm.OpenProject(filePath);
                        }
                    }
                    else
                    {
                        MessageBox.Show(MessageService.GetMessage(1056,new string[]{"Q-MIDI"}), "Q-MIDI", MessageBoxButton.OK,
                            MessageBoxImage.Hand);
                        InitialWcfPipeServer();
                        return;
                    }

                }
                //設定AutoUpdate, 只有在Q-MIDI下執行
                InvokeAutoUpdate();
                //WCF Create Server
                InitialWcfPipeServer();

            }
        }

        /// <summary>
        /// Alternative startup. It forwards every argument to a running copy and, when it is the
        /// first instance, splits the arguments into a file path and a language code.
        /// </summary>
        private void NewStartup4(object sender, StartupEventArgs e)
        {
            //設定path
            var fullPath = AppUtility.GetExePath();
            //如果程式正在執行，檢查有無該參數檔案，沒有的話，直接client跳出，有的話，發送指令給server
            if (ProgramIsRunning(fullPath))
            {
                try
                {
                    NamePipeClient client = new NamePipeClient(new NamePipeCallbackService(), _qMidiNamePipeServerName);
                    client.ClientName = fullPath;

                    if (e.Args != null && e.Args.Length > 0)
                    {
                        // All arguments are copied in order, so the server receives both the file
                        // path and any language code that was given.
                        object[] obj = new object[e.Args.Length];

                        for (int i = 0; i < e.Args.Length; i++)
                        {
                            obj[i] = e.Args[i];
                        }
                        client.Parameters = obj;
                    }
                    else
                    {
                        client.Parameters = new object[] { "" };
                    }
                    client.Open();
                    client.Close();

                    return;
                }
                catch (Exception ex)
                {

                    return;
                }
                finally
                {
                    Shutdown();
                }
            }
            else
            {
                var initialVm = CreateInitialWindowViewModel();
                var initialWin = new InitialWindow() { DataContext = initialVm };
                initialWin.Show();

                //args[0]:如果有參數, 直接執行檔名開啟專案檔案
                if (e.Args != null && e.Args.Length > 0)
                {
                    // Each argument that names an existing file is a candidate path, and only the
                    // first one is kept. Other arguments are checked against "en-us", "zh-tw" and
                    // "zh-cn" ignoring case, and the last match wins. Example: {"zh-cn", "a.mpr",
                    // "b.mpr"} with both files present gives filePath "a.mpr" and language
                    // "zh-CN".
                    string filePath = string.Empty;
                    string language = string.Empty;
                    foreach (var item in e.Args)
                    {
                        if (File.Exists(item))
                        {
                            if (filePath == string.Empty)
                            {
                                filePath = item;
                            }
                        }
                        else
                        {
                            var lowerArg = item.ToLower();
                            if (lowerArg == "en-us")
                            {
                                language = "en-US";
                            }
                            else if (lowerArg == "zh-tw")
                            {
                                language = "zh-TW";
                            }
                            else if (lowerArg == "zh-cn")
                            {
                                language = "zh-CN";
                            }
                        }
                    }
                    // The language is stored in _languageType before any editor is created, so
                    // CreateNy25Window and CreateNx1Ny5Plus67Window below already use it.
                    if (language != string.Empty)
                    {
                        _languageType = GetLanguageType(language);
                        SetThreadCulture(_languageType);
                    }
                    //show InitWindow和MainViewModel都要, 但是initwindow要先close, main要最後
                    var lowerFilePath = filePath.ToLower();
                    // If no argument named an existing file, filePath stays empty, matches no
                    // extension, and the error box below is shown.
                    if (lowerFilePath.EndsWith(".mpr") || lowerFilePath.EndsWith(".mpr3"))
                    {
                        Window window = null;
                        WindowExists(w => window = w, typeof(MainWindow));
                        if (window != null)
                        {
                            if (window.WindowState == WindowState.Minimized)
                            {
                                window.WindowState = WindowState.Normal;
                            }
                            window.Activate();
                            return;
                        }
                        //執行nx1/ny5/ny67 editor
                        ViewModelLocator.Reset();

                        var win = CreateNx1Ny5Plus67Window();
                        Current.MainWindow = win;
                        win.Show();
                        //error執行openfile, 找不到檔案就跳錯
                        var mainVm = win.DataContext as MainViewModel;
                        if (mainVm != null)
                        {
                            mainVm.CheckForUpdatesIsEnabled = !AppUtility.IsPortableVersion();
                            mainVm.OpenProjectFile(filePath);
                            // For the MainWindow editor, the message and UI services switch
                            // language only after the project has been opened.
                            if (language != string.Empty)
                            {
                                MessageService.ChangeLanguage(_languageType);
                                UiService.ChangeLanguage(_languageType);
                            }
                        }
                    }
                    else if (lowerFilePath.EndsWith(".mpj2") || lowerFilePath.EndsWith(".mpj"))
                    {
                        Window window = null;
                        WindowExists(w => window = w, typeof(QMelody.Ui.View.MainWindow));
                        if (window != null)
                        {
                            if (window.WindowState == WindowState.Minimized)
                            {
                                window.WindowState = WindowState.Normal;
                            }
                            window.Activate();
                            return;
                        }
                        QMelody.Ui.ViewModel.QMelodyLocator.Reset();
                        var win = CreateNy25Window();
                        win.Show();
                        //error執行openfile, 找不到檔案就跳錯
                        var mainVm = win.DataContext as QMelody.Ui.ViewModel.MainViewModel;
                        if (mainVm != null)
                        {
                            mainVm.IsCheckForUpdate = !AppUtility.IsPortableVersion();
                            mainVm.OpenProject(filePath);
                            // The language is mapped to the QMelody.Ui enum and set after
                            // OpenProject. The view model already received the same value in
                            // CreateNy25Window, because _languageType was updated before the
                            // window was created.
                            if (language != string.Empty)
                            {
                                if (_languageType == LanguageType.SimplifiedChinese)
                                {
                                    mainVm.Language = QMelody.Ui.Enum.LanguageType.SimplifiedChinese;
                                }
                                else if (_languageType == LanguageType.TraditionalChinese)
                                {
                                    mainVm.Language = QMelody.Ui.Enum.LanguageType.TraditionalChinese;
                                }
                                else
                                {
                                    mainVm.Language = QMelody.Ui.Enum.LanguageType.English;
                                }
                            }
                        }
                    }
                    else
                    {
                        MessageBox.Show(MessageService.GetMessage(1056, new string[] { "Q-MIDI" }), "Q-MIDI", MessageBoxButton.OK,
                            MessageBoxImage.Hand);
                        return;
                    }

                }

                //設定AutoUpdate, 只有在Q-MIDI下執行
                InvokeAutoUpdate();
                //WCF Create Server
                InitialWcfPipeServer();
            }
        }

        /// <summary>
        /// Opens the editor for the series chosen in the start window. Ny5Plus67Nx1 and Ny8L use
        /// the MainWindow editor; every other series uses QMelody.Ui.View.MainWindow. A sender that
        /// is not an InitialWindowViewModel is ignored.
        /// </summary>
        private void InitialVm_InitialProjectFinished(object sender, EventArgs e)
        {
            var vm = sender as InitialWindowViewModel;
            if (vm == null)
            {
                return;
            }
            if (vm.ProjectSeries == ProjectSeries.Ny5Plus67Nx1 || vm.ProjectSeries == ProjectSeries.Ny8L)
            {
                ShowNy678LNxpWindow(vm.ProjectSeries);
                return;
            }
            ShowNy25Window();
        }

        /// <summary>
        /// Calls action exactly once: with the first open window whose runtime type equals type, or
        /// with null if none does. The comparison is exact, so a subclass of type is never matched.
        /// Callers pass a lambda that stores the argument in a local, which is how they get the
        /// result.
        /// </summary>
        private void WindowExists(Action<Window> action, Type type)
        {
            foreach (Window win in Current.Windows)
            {
                if (win.GetType() == type)
                {
                    action(win);
                    return;
                }
            }
            action(null);
        }

        /// <summary>
        /// Brings an existing MainWindow editor forward, or creates one and makes it the
        /// application's MainWindow. For Ny8L, the view model is then initialised with
        /// IcSeries.NY8L.
        /// </summary>
        private void ShowNy678LNxpWindow(ProjectSeries projectSeries)
        {
            Window win = null;
            WindowExists(w => win = w, typeof(MainWindow));
            if (win != null)
            {
                if (win.WindowState == WindowState.Minimized)
                {
                    win.WindowState = WindowState.Normal;
                }
                win.Activate();
                // An existing editor is only activated. The portable-version flag and the Ny8L
                // initialisation below apply only to a window created here.
                return;
            }
            //執行nx1/ny5/ny67 editor
            ViewModelLocator.Reset();
            
            var nw = CreateNx1Ny5Plus67Window();
            this.MainWindow = nw;
            nw.Show();
            var vm = nw.DataContext as MainViewModel;
            if (vm != null)
            {
                vm.CheckForUpdatesIsEnabled = !AppUtility.IsPortableVersion();
            }
            if (projectSeries == ProjectSeries.Ny8L)
            {
                var ny8lVm = nw.DataContext as MainViewModel;
                ny8lVm?.InitialNy8L(IcSeries.NY8L);
            }
        }

        /// <summary>
        /// Same pattern for QMelody.Ui.View.MainWindow: activate an existing one, or reset
        /// QMelodyLocator, create and show a new one, and set its update-check flag.
        /// </summary>
        private void ShowNy25Window()
        {
            Window win = null;
            WindowExists(w => win = w, typeof(QMelody.Ui.View.MainWindow));
            if (win != null)
            {
                if (win.WindowState == WindowState.Minimized)
                {
                    win.WindowState = WindowState.Normal;
                }
                win.Activate();
                return;
            }
            QMelody.Ui.ViewModel.QMelodyLocator.Reset();

            var nw = CreateNy25Window();
            nw.Show();
            var vm = nw.DataContext as QMelody.Ui.ViewModel.MainViewModel;
            if (vm != null)
            {
                vm.IsCheckForUpdate = !AppUtility.IsPortableVersion();
            }
        }

        /// <summary>
        /// Opens the pipe server under the executable-path name that the clients in NewStartup3 and
        /// NewStartup4 use. Connect requests are handled by Server_CilentConnectEvent.
        /// </summary>
        private void InitialWcfPipeServer()
        {
            var server = new NamePipeServer(_qMidiNamePipeServerName);
            server.CilentConnectEvent += Server_CilentConnectEvent;
            server.ClientDisConnentEvent += Server_ClientDisConnentEvent;
            server.Open();
        }
        /// <summary>
        /// Handles a request from a second copy. A missing parameter list is ignored, and an empty
        /// path brings the start window forward or shows a new one. .mpr/.mpr3 and .mpj/.mpj2 files
        /// open in their editor, reusing an open one; any other extension shows message 1056.
        /// </summary>
        private void Server_CilentConnectEvent(object sender, NamePipeConnectEventArgs e)
        {
            if (e.Parameters == null || e.Parameters.Length == 0)
            {
                return;
            }
            string filePath = e.Parameters[0].ToString();
            string lowerFilePath = filePath.ToLower();
            if (lowerFilePath == "")
            {
                Window window = null;
                WindowExists(w => window = w, typeof(InitialWindow));
                if (window != null)
                {
                    if (window.WindowState == WindowState.Minimized)
                    {
                        window.WindowState = WindowState.Normal;
                    }
                    window.Activate();
                    // Setting Topmost to true and then back to false raises the window above the
                    // others without leaving it pinned on top.
                    window.Topmost = true;
                    window.Topmost = false;
                    window.Focus();
                    return;
                }
                var initialWin = new InitialWindow();
                var initialVm = CreateInitialWindowViewModel();

                initialWin.DataContext = initialVm;
                initialWin.Show();
                return;
            }
            //確認是否nx1/ny5/ny67 project, 因為這兩個project檔案內容詳細
            if (lowerFilePath.EndsWith(".mpr") || lowerFilePath.EndsWith(".mpr3"))
            {
                Window window = null;
                WindowExists(w => window = w, typeof(MainWindow));
                if (window != null)
                {
                    if (window.WindowState == WindowState.Minimized)
                    {
                        window.WindowState = WindowState.Normal;
                    }
                    window.Activate();
                    window.Topmost = true;
                    window.Topmost = false;
                    window.Focus();
                }
                // This reset runs whether or not an editor was found. When none was found, it runs
                // before CreateNx1Ny5Plus67Window.
                ViewModelLocator.Reset();
                if (window == null)
                {
                    window = CreateNx1Ny5Plus67Window();
                    
                    Current.MainWindow = window;
                    window.Show();

                    window.Activate();
                    window.Topmost = true;
                    window.Topmost = false;
                    window.Focus();
                }
                // Any exception thrown while opening the file is caught and reported with message
                // 17, so it does not propagate out of the event handler.
                try
                {
                    var mainVm = window.DataContext as MainViewModel;
                    if (mainVm != null)
                    {
                        mainVm.CheckForUpdatesIsEnabled = !AppUtility.IsPortableVersion();
                        mainVm.OpenProjectFile(filePath);
                    }
                }
                catch
                {
                    MessageBox.Show(MessageService.GetMessage(17), "Q-MIDI", MessageBoxButton.OK,
                    MessageBoxImage.Hand);
                    return;
                }
            }
            else if (lowerFilePath.EndsWith(".mpj2") || lowerFilePath.EndsWith(".mpj"))
            {
                Window window = null;
                WindowExists(w => window = w, typeof(QMelody.Ui.View.MainWindow));

                if (window != null)
                {
                    if (window.WindowState == WindowState.Minimized)
                    {
                        window.WindowState = WindowState.Normal;
                    }
                    window.Activate();
                    window.Topmost = true;
                    window.Topmost = false;
                    window.Focus();
                }

                // Same placement as in the .mpr branch: QMelodyLocator is reset even when an
                // existing window is reused, and before creation otherwise.
                QMelody.Ui.ViewModel.QMelodyLocator.Reset();
                if (window == null)
                {
                    window = CreateNy25Window();

                    window.Show();
                    window.Activate();
                    window.Topmost = true;
                    window.Topmost = false;
                    window.Focus();
                }
                try
                {
                    var mainVm = window.DataContext as QMelody.Ui.ViewModel.MainViewModel;
                    if (mainVm != null)
                    {
                        mainVm.IsCheckForUpdate = !AppUtility.IsPortableVersion();
                        mainVm.OpenProject(filePath);
                    }
                }
                catch
                {
                    MessageBox.Show(MessageService.GetMessage(17), "Q-MIDI", MessageBoxButton.OK,
                    MessageBoxImage.Hand);
                    return;
                }
            }
            else
            {
                MessageBox.Show(MessageService.GetMessage(1056,new string[] { "Q-MIDI" }), "Q-MIDI", MessageBoxButton.OK,
                        MessageBoxImage.Hand);
                return;
            }
        }

        private void Server_ClientDisConnentEvent(object sender, NamePipeConnectEventArgs e)
        {
        }

        //舊有的的程式碼, 目前沒呼叫
        private void Server_CilentConnectEvent2(object sender, NamePipeConnectEventArgs e)
        {
            // Handler that accepts several parameters. The first parameter naming an existing file
            // becomes the path; a language code, matched ignoring case, sets _languageType and the
            // thread culture before any window is created, and the last code wins.
            if (e.Parameters == null || e.Parameters.Length == 0)
            {
                return;
            }
            //filepath[0] = filePath, filepath[1] = language
            string filePath = string.Empty;
            string language = string.Empty;
            foreach (var args in e.Parameters)
            {
                //檢查是否為 file path 或 language path
                if (File.Exists(args.ToString()))
                {
                    if (filePath == string.Empty)
                    {
                        filePath = args.ToString();
                    }
                }
                else
                {
                    var key = args.ToString().ToLower();
                    if (key == "zh-tw")
                    {
                        language = "zh-TW";
                    }
                    else if (key == "zh-cn")
                    {
                        language = "zh-CN";
                    }
                    else if (key == "en-us")
                    {
                        language = "en-US";
                    }
                }
            }
            
            // Settings are not written here; the language only affects this run and the windows
            // created or updated below.
            if (language != string.Empty)
            {
                _languageType = GetLanguageType(language);
                SetThreadCulture(_languageType);
            }
            
            // If no parameter named an existing file, the path is empty and the start window is
            // brought forward or shown.
            string lowerFilePath = filePath.ToLower();
            if (lowerFilePath == "")
            {
                Window window = null;
                WindowExists(w => window = w, typeof(InitialWindow));
                if (window != null)
                {
                    if (window.WindowState == WindowState.Minimized)
                    {
                        window.WindowState = WindowState.Normal;
                    }
                    window.Activate();
                    window.Topmost = true;
                    window.Topmost = false;
                    window.Focus();
                    return;
                }
                var initialVm = CreateInitialWindowViewModel();

                var initialWin = new InitialWindow();
                initialWin.DataContext = initialVm;

                initialWin.DataContext = initialVm;
                initialWin.Show();
                return;
            }

            //確認是否nx1/ny5/ny67 project, 因為這兩個project檔案內容詳細
            if (lowerFilePath.EndsWith(".mpr") || lowerFilePath.EndsWith(".mpr3"))
            {
                Window window = null;
                WindowExists(w => window = w, typeof(MainWindow));
                if (window != null)
                {
                    if (window.WindowState == WindowState.Minimized)
                    {
                        window.WindowState = WindowState.Normal;
                    }
                    window.Activate();
                    window.Topmost = true;  // important
                    window.Topmost = false; // important
                    window.Focus();         // important
                }
                ViewModelLocator.Reset();
                if (window == null)
                {
                    window = CreateNx1Ny5Plus67Window();
                    Current.MainWindow = window;
                    window.Show();
                    
                    //用WCF模式無效果需用後面的Topmost、false，然永久的top window方式不行，程式會卡ko小框
                    window.Activate();
                    window.Topmost = true;  // important
                    window.Topmost = false; // important
                    window.Focus();         // important
                }
                try
                {
                    //目前視窗不管是否存在還是剛剛才開, 都要show出來
                    //直接執行openproject
                    var mainVm = window.DataContext as MainViewModel;
                    if (mainVm != null)
                    {
                        mainVm.CheckForUpdatesIsEnabled = !AppUtility.IsPortableVersion();
                        mainVm.OpenProjectFile(filePath);
                        // Language services switch after the project is opened, and only when a
                        // language code was sent.
                        if (language != string.Empty)
                        {
                            MessageService.ChangeLanguage(_languageType);
                            UiService.ChangeLanguage(_languageType);
                        }
                    }
                }
                catch
                {
                    MessageBox.Show(MessageService.GetMessage(17), "Q-MIDI", MessageBoxButton.OK,
                    MessageBoxImage.Hand);
                    return;
                }
            }
            else if (lowerFilePath.EndsWith(".mpj2") || lowerFilePath.EndsWith(".mpj"))
            {
                Window window = null;
                WindowExists(w => window = w, typeof(QMelody.Ui.View.MainWindow));

                if (window != null)
                {
                    if (window.WindowState == WindowState.Minimized)
                    {
                        window.WindowState = WindowState.Normal;
                    }
                    window.Activate();
                    window.Topmost = true;  // important
                    window.Topmost = false; // important
                    window.Focus();         // important
                }

                //判斷有無Editor Ny25視窗, 如果沒的話, 建立一個, 再叫出目前視窗
                QMelody.Ui.ViewModel.QMelodyLocator.Reset();
                if (window == null)
                {
                    window = CreateNy25Window();
                    window.Show();
                    window.Activate();
                    window.Topmost = true;  // important
                    window.Topmost = false; // important
                    window.Focus();         // important
                }
                try
                {
                    //目前視窗不管是否存在還是剛剛才開, 都要show出來
                    //直接執行openproject
                    var mainVm = window.DataContext as QMelody.Ui.ViewModel.MainViewModel;
                    if (mainVm != null)
                    {
                        mainVm.IsCheckForUpdate = !AppUtility.IsPortableVersion();
                        mainVm.OpenProject(filePath);
                        if (language != string.Empty)
                        {
                            // The LanguageType value is translated to the QMelody.Ui enum, because
                            // the two editors use separate language enums.
                            if (_languageType == LanguageType.SimplifiedChinese)
                            {
                                mainVm.Language = QMelody.Ui.Enum.LanguageType.SimplifiedChinese;
                            }
                            else if (_languageType == LanguageType.TraditionalChinese)
                            {
                                mainVm.Language = QMelody.Ui.Enum.LanguageType.TraditionalChinese;
                            }
                            else
                            {
                                mainVm.Language = QMelody.Ui.Enum.LanguageType.English;
                            }
                        }
                    }
                }
                catch
                {
                    MessageBox.Show(MessageService.GetMessage(17), "Q-MIDI", MessageBoxButton.OK,
                    MessageBoxImage.Hand);
                    return;
                }
            }
            else
            {
                MessageBox.Show(MessageService.GetMessage(1056,new string[] { "Q-MIDI" }), "Q-MIDI", MessageBoxButton.OK,
                        MessageBoxImage.Hand);
            }

        }
        /// <summary>
        /// Called when an editor asks for a new project of a given IC series. NY2A/B, NY2C and NY5 go
        /// to QMelody.Ui.View.MainWindow; NX1, NY5+, NY6 and NY7 go to the MainWindow editor. Any
        /// other series, or missing settings, leave the windows unchanged.
        /// </summary>
        private void Vm_RaiseCreateIcSeriesProject(object sender, SharedComponent.EventArg.ProjectEventArgs e)
        {
            if (e.NewProjectSettings == null)
            {
                return;
            }
            var series = e.NewProjectSettings.IcSeries;
            switch (series)
            {
                case SharedComponent.IcSeries.NY2AB:
                case SharedComponent.IcSeries.NY2C:
                case SharedComponent.IcSeries.NY5:
                    // C# scopes a local declared in a switch section to the whole switch block, so
                    // the NX1 section below reuses this window variable by assignment instead of
                    // declaring it again.
                    Window window = null;
                    WindowExists(w => window = w, typeof(QMelody.Ui.View.MainWindow));

                    QMelody.Ui.View.MainWindow mainWindow = null;
                    if (window != null)
                    {
                        if (window.WindowState == WindowState.Minimized)
                        {
                            window.WindowState = WindowState.Normal;
                        }
                        window.Activate();
                        // The cast succeeds because WindowExists matched this exact type.
                        mainWindow = window as QMelody.Ui.View.MainWindow;
                    }
                    else
                    {
                        QMelody.Ui.ViewModel.QMelodyLocator.Reset();
                        mainWindow = CreateNy25Window();

                        mainWindow.Show();
                    }

                    // If the DataContext is of another type, the handler ends without creating the
                    // project.
                    var mainVm = mainWindow.DataContext as QMelody.Ui.ViewModel.MainViewModel;
                    if (mainVm == null)
                    {
                        return;
                    }
                    mainVm.IsCheckForUpdate = !AppUtility.IsPortableVersion();
                    mainVm.CreateIcSeriesProject(e.NewProjectSettings);
                    break;

                case SharedComponent.IcSeries.NX1:
                case SharedComponent.IcSeries.NY5Plus:
                case SharedComponent.IcSeries.NY6:
                case SharedComponent.IcSeries.NY7:
                    window = null;
                    WindowExists(w => window = w, typeof(MainWindow));
                    MainWindow editor = null;

                    if (window != null)
                    {
                        if (window.WindowState == WindowState.Minimized)
                        {
                            window.WindowState = WindowState.Normal;
                        }
                        window.Activate();
                        editor = window as MainWindow;
                    }
                    else
                    {
                        // The locator reset comes before creation, as in every path that builds a
                        // new MainWindow editor.
                        ViewModelLocator.Reset();
                        editor = CreateNx1Ny5Plus67Window();

                        Current.MainWindow = editor;
                        editor.Show();
                    }
                    var mainEditorVm = editor.DataContext as MainViewModel;
                    if (mainEditorVm == null)
                    {
                        return;
                    }
                    mainEditorVm.CheckForUpdatesIsEnabled = !AppUtility.IsPortableVersion();
                    mainEditorVm.CreateIcSeriesProject(e.NewProjectSettings);
                    break;
            }
        }

        /// <summary>
        /// Called when an editor asks to open a project file. Nothing happens unless the path is
        /// non-empty and the file exists. .mpj, .mpj2 and .spr open in QMelody.Ui.View.MainWindow,
        /// .mpr and .mpr3 in the MainWindow editor, and other extensions are ignored without a
        /// message.
        /// </summary>
        private void Vm_RaiseOpenIcSeriesProject(object sender, SharedComponent.EventArg.ProjectEventArgs e)
        {
            //show editor
            if (string.IsNullOrEmpty(e.FilePath) || File.Exists(e.FilePath) == false)
            {
                return;
            }
            // The whole path is lowercased, so "A.MPJ2" matches ".mpj2".
            var extension = e.FilePath.ToLower();
            if (extension.EndsWith(".mpj") || extension.EndsWith(".mpj2") || extension.EndsWith(".spr"))
            {
                Window window = null;
                WindowExists(w => window = w, typeof(QMelody.Ui.View.MainWindow));

                QMelody.Ui.View.MainWindow mainWindow = null;
                if (window != null)
                {
                    if (window.WindowState == WindowState.Minimized)
                    {
                        window.WindowState = WindowState.Normal;
                    }
                    window.Activate();
                    mainWindow = window as QMelody.Ui.View.MainWindow;
                }
                else
                {
                    QMelody.Ui.ViewModel.QMelodyLocator.Reset();
                    mainWindow = CreateNy25Window();

                    mainWindow.Show();
                }

                var mainVm = mainWindow.DataContext as QMelody.Ui.ViewModel.MainViewModel;
                if (mainVm != null)
                {
                    mainVm.IsCheckForUpdate = !AppUtility.IsPortableVersion();
                    mainVm.OpenProject(e.FilePath);
                }
            }
            else if (extension.EndsWith(".mpr") || extension.EndsWith(".mpr3"))
            {
                Window window = null;
                WindowExists(w => window = w, typeof(MainWindow));
                MainWindow editor = null;

                if (window != null)
                {
                    if (window.WindowState == WindowState.Minimized)
                    {
                        window.WindowState = WindowState.Normal;
                    }
                    window.Activate();
                    editor = window as MainWindow;
                }
                else
                {
                    ViewModelLocator.Reset();
                    editor = CreateNx1Ny5Plus67Window();

                    Current.MainWindow = editor;
                    editor.Show();
                }
                var mainVm = editor.DataContext as MainViewModel;
                if (mainVm != null)
                {
                    mainVm.CheckForUpdatesIsEnabled = !AppUtility.IsPortableVersion();
                    mainVm.OpenProjectFile(e.FilePath);
                }
            }
        }

        /// <summary>
        /// Handles PropertyChanged from the QMelody.Ui view model; only "Language" is acted on. The
        /// new value is mapped to LanguageType and the matching culture string is saved to
        /// Settings, which the next start reads back. The value then goes to the MainWindow editor,
        /// or straight to UiService and MessageService when that editor is not open. Finally the
        /// thread culture and _languageType are updated.
        /// </summary>
        private void Ny25Vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Language")
            {
                if (_languageIsChanging)
                {
                    return;
                }
                // The flag is set before writing to the other view model. That write raises
                // Nx1Ny5PlusNy67Vm_PropertyChanged, which sees the flag and returns, so the change
                // does not bounce back here.
                _languageIsChanging = true;
                var vm = sender as QMelody.Ui.ViewModel.MainViewModel;
                // An enum value not listed in the switch keeps English and saves nothing to
                // Settings.
                LanguageType type = LanguageType.English;
                switch (vm.Language)
                {
                    case QMelody.Ui.Enum.LanguageType.English:
                        type = LanguageType.English;
                        Q_Midi.Properties.Settings.Default.Language = "en-US";
                        Q_Midi.Properties.Settings.Default.Save();
                        break;
                    case QMelody.Ui.Enum.LanguageType.SimplifiedChinese:
                        type = LanguageType.SimplifiedChinese;
                        Q_Midi.Properties.Settings.Default.Language = "zh-CN";
                        Q_Midi.Properties.Settings.Default.Save();
                        break;
                    case QMelody.Ui.Enum.LanguageType.TraditionalChinese:
                        type = LanguageType.TraditionalChinese;
                        Q_Midi.Properties.Settings.Default.Language = "zh-TW";
                        Q_Midi.Properties.Settings.Default.Save();
                        break;
                }

                Window win = null;
                WindowExists(w => win = w, typeof(MainWindow));
                if (win != null)
                {
                    var editorWin = win as MainWindow;
                    var wvm = editorWin.DataContext as MainViewModel;
                    // The MainWindow view model receives the value through its Language property.
                    // The services are called directly only when no such editor exists.
                    wvm.Language = type;
                }
                else
                {
                    UiService.ChangeLanguage(type);
                    MessageService.ChangeLanguage(type);
                }
                SetThreadCulture(type);
                _languageType = type;
                _languageIsChanging = false;
            }
        }
        /// <summary>
        /// Requires the QMelody.Ui.View.MainWindow constructor to have already set a MainViewModel
        /// as DataContext, since vm is used without a null check. Language is set from
        /// _languageType before PropertyChanged is subscribed, so this first value triggers no
        /// Settings save and no push into the other editor. The create and open requests are then
        /// routed back to this class.
        /// </summary>
        private QMelody.Ui.View.MainWindow CreateNy25Window()
        {
            var win = new QMelody.Ui.View.MainWindow();
            var vm = win.DataContext as QMelody.Ui.ViewModel.MainViewModel;
            if (_languageType == LanguageType.SimplifiedChinese)
            {
                vm.Language = QMelody.Ui.Enum.LanguageType.SimplifiedChinese;
            }
            else if (_languageType == LanguageType.TraditionalChinese)
            {
                vm.Language = QMelody.Ui.Enum.LanguageType.TraditionalChinese;
            }
            else
            {
                vm.Language = QMelody.Ui.Enum.LanguageType.English;
            }
            vm.RaiseCreateIcSeriesProject += Vm_RaiseCreateIcSeriesProject;
            vm.RaiseOpenIcSeriesProject += Vm_RaiseOpenIcSeriesProject;
            vm.PropertyChanged += Ny25Vm_PropertyChanged;
            return win;
        }

        /// <summary>
        /// Mirror handler for the MainWindow editor. It maps that editor's LanguageType to the
        /// QMelody.Ui enum and sets it on an open QMelody.Ui.View.MainWindow, whose own handler
        /// then returns because of _languageIsChanging. Unlike Ny25Vm_PropertyChanged, it does not
        /// save Settings or call UiService and MessageService.
        /// </summary>
        private void Nx1Ny5PlusNy67Vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Language")
            {
                if (_languageIsChanging)
                {
                    return;
                }
                _languageIsChanging = true;
                var vm = sender as MainViewModel;
                QMelody.Ui.Enum.LanguageType type = QMelody.Ui.Enum.LanguageType.English;
                switch (vm.Language)
                {
                    case LanguageType.English:
                        type = QMelody.Ui.Enum.LanguageType.English;
                        break;
                    case LanguageType.SimplifiedChinese:
                        type = QMelody.Ui.Enum.LanguageType.SimplifiedChinese;

                        break;
                    case LanguageType.TraditionalChinese:
                        type = QMelody.Ui.Enum.LanguageType.TraditionalChinese;
                        break;
                }
                Window win = null;
                WindowExists(w => win = w, typeof(QMelody.Ui.View.MainWindow));
                if (win != null)
                {
                    var ny25Win = win as QMelody.Ui.View.MainWindow;
                    var ny25Vm = ny25Win.DataContext as QMelody.Ui.ViewModel.MainViewModel;
                    ny25Vm.Language = type;
                }
                // The thread culture and _languageType take vm.Language directly, since it is
                // already a LanguageType.
                SetThreadCulture(vm.Language);
                _languageType = vm.Language;
                _languageIsChanging = false;
            }
        }
        /// <summary>
        /// Same contract as CreateNy25Window. The MainWindow constructor must set a MainViewModel
        /// as DataContext, and Language is assigned from _languageType before
        /// Nx1Ny5PlusNy67Vm_PropertyChanged is attached, so creating a window does not start the
        /// cross-editor language sync. Callers decide whether the window becomes the application's
        /// MainWindow.
        /// </summary>
        private MainWindow CreateNx1Ny5Plus67Window()
        {
            var win = new MainWindow();
            var vm = win.DataContext as MainViewModel;
            vm.Language = _languageType;
            vm.RaiseCreateIcSeriesProject += Vm_RaiseCreateIcSeriesProject;
            vm.RaiseOpenIcSeriesProject += Vm_RaiseOpenIcSeriesProject;
            vm.PropertyChanged += Nx1Ny5PlusNy67Vm_PropertyChanged;
            return win;
        }
    }
}
