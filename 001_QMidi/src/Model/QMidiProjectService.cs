/*
 * Holds the project operations of the service that work on one current project, kept in
 * _currentProject, without touching UI controls. Query methods read that project and fall back to
 * null, string.Empty, false or zero when no project is open. Mutators change its demo settings,
 * current IDB and dirty flag, then raise ProjectClosed, ProjectLoaded, IcSeriesChanged or
 * CurrentIdbChanged. Long operations such as opening, saving, converting, exporting and
 * downloading start a BackgroundWorker and then call RaiseProcessBeginEvent to show a processing
 * screen; where an argument object is handed to the worker, the caller gets back that same object
 * or its message list. CheckToolChain checks that the external tools the current chip series needs
 * are present and new enough.
 */
using NAudio.Wave;
using Nyquest.MIDIConverter;
using Nyquest.Tools;
using Q_Midi.Service;
using Q_Midi.Utility;
using Q_Midi.SharedComponent.Utility;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Q_Midi.Model
{
    /// <summary>
    /// UIに直接触れないロジック
    /// </summary>
    public partial class QMidiProjectService
    {
        /// <summary>
        /// Returns null, not an empty list, when there is no project or no current demo setting, so
        /// callers must check for null before reading it. Otherwise it works in two phases. First,
        /// each required tool whose info is missing adds message 1048, and the method returns early
        /// if any did. Only when every tool exists does the second phase compare versions, adding
        /// message 1047 for each tool below its minimum. An empty list means the tool chain passed.
        /// </summary>
        public List<Message> CheckToolChain()
        {
            List<Message> messages = null;

            if (_currentProject == null || _currentProject.DemoSettings.Current == null)
            {
                return messages;
            }

            messages = new List<Message>();

            // The series comes from the type of the current setting, and any setting type that
            // GetIcSeries does not match counts as NY7.
            IcSeries series = this.GetIcSeries(_currentProject.DemoSettings.Current);

            IToolInfo converterInfo = ToolInfoManager.GetInfo(ToolId.NyConverter);
            IToolInfo assemblerInfo = ToolInfoManager.GetInfo(ToolId.NyAssembler);
            IToolInfo compilerInfo = ToolInfoManager.GetInfo(ToolId.NyCompiler);
            IToolInfo encoderInfo = ToolInfoManager.GetInfo(ToolId.SpiEncoder);
            IToolInfo writerInfo = ToolInfoManager.GetInfo(ToolId.Q_Writer);

            // NYASM, Q-Code and Q-Writer are needed by every series, so they are checked
            // unconditionally. Each missing tool adds its own message, so several can be reported
            // together.
            if(assemblerInfo == null)
            {
                string[] args = new string[] { "NYASM" };
                Message message = new Message() { Type = MessageType.Error, Description = MessageService.GetMessage(1048, args) };
                messages.Add(message);
            }
            
            if(compilerInfo == null)
            {
                string[] args = new string[] { "Q-Code" };
                Message message = new Message() { Type = MessageType.Error, Description = MessageService.GetMessage(1048, args) };
                messages.Add(message);
            }

            if(writerInfo == null)
            {
                string[] args = new string[] { "Q-Writer" };
                Message message = new Message() { Type = MessageType.Error, Description = MessageService.GetMessage(1048, args) };
                messages.Add(message);
            }

            // The converter and the SPI encoder are required only for NX1, so for other series a
            // null converterInfo or encoderInfo is ignored.
            if(series == IcSeries.NX1)
            {
                if(converterInfo == null)
                {
                    string[] args = new string[] { "NYC_NX1" };
                    Message message = new Message() { Type = MessageType.Error, Description = MessageService.GetMessage(1048, args) };
                    messages.Add(message);
                }

                if(encoderInfo == null)
                {
                    string[] args = new string[] { "SPI_Encoder" };
                    Message message = new Message() { Type = MessageType.Error, Description = MessageService.GetMessage(1048, args) };
                    messages.Add(message);
                }
            }
            
            // Returning here ensures the version checks below never read a null tool info for a
            // tool the current series needs.
            if(messages.Count > 0)
            {
                return messages;
            }
            
            // Each series has its own minimum versions, and a series without a branch here (NY2,
            // NY5, NY8L) passes once its tools exist. Versions compare as doubles: an NYASM
            // MainVersion of 2.01 on NX1 gives 2.01 < 2.02 and adds a 1047 message, while 2.02
            // passes.
            if (series == IcSeries.NX1)
            {
                Convert.ToDouble(converterInfo.Version.MainVersion);

                double assemblerVersion = Convert.ToDouble(assemblerInfo.Version.MainVersion);
                if (assemblerVersion < 2.02)
                {
                    string[] args = new string[] { "NYASM" };
                    Message message = new Message() { Type = MessageType.Error, Description = MessageService.GetMessage(1047, args) };
                    messages.Add(message);
                }

                double compilerVersion = Convert.ToDouble(compilerInfo.Version.MainVersion);                
                if (compilerVersion < 4.0)
                {
                    string[] args = new string[] { "Q-Code" };
                    Message message = new Message() { Type = MessageType.Error, Description = MessageService.GetMessage(1047, args) };
                    messages.Add(message);
                }

                double encoderVersion = Convert.ToDouble(encoderInfo.Version.MainVersion);
                if (encoderVersion < 1.98)
                {
                    string[] args = new string[] { "SPI_Encoder" };
                    Message message = new Message() { Type = MessageType.Error, Description = MessageService.GetMessage(1047, args) };
                    messages.Add(message);
                }

                double writerVersion = Convert.ToDouble(writerInfo.Version.MainVersion);
                if (writerVersion < 2.6)
                {
                    string[] args = new string[] { "Q-Writer" };
                    Message message = new Message() { Type = MessageType.Error, Description = MessageService.GetMessage(1047, args) };
                    messages.Add(message);
                }

                // The IC body and sample rate rules raise the Q-Code and Q-Writer minimums above
                // the NX1 baseline and run after the baseline checks. A Q-Code at 3.9 on an
                // NX11FS23A body with a 12000.0 sample rate therefore gets three Q-Code messages:
                // below 4.0, below 7.3, and below 7.3 again.
                Nx1DemoSetting setting = this._currentProject.DemoSettings.Current as Nx1DemoSetting;
                // The `as` cast gives null for any other setting type, and the null check then
                // skips both extra rules.
                if (setting != null && setting.Nx1IcBody == Nx1IcBody.NX11FS23A)
                {
                    if (compilerVersion < 7.3)
                    {
                        string[] args = new string[] { "Q-Code" };
                        Message message = new Message() { Type = MessageType.Error, Description = MessageService.GetMessage(1047, args) };
                        messages.Add(message);
                    }

                    if (writerVersion < 5.3)
                    {
                        string[] args = new string[] { "Q-Writer" };
                        Message message = new Message() { Type = MessageType.Error, Description = MessageService.GetMessage(1047, args) };
                        messages.Add(message);
                    }
                }

                // This is an exact double comparison, so only a sample rate of exactly 12000.0
                // triggers the stricter Q-Code minimum of 7.3.
                if(setting != null && setting.SampleRate == 12000.0)
                {
                    if(compilerVersion < 7.3)
                    {
                        string[] args = new string[] { "Q-Code" };
                        Message message = new Message() { Type = MessageType.Error, Description = MessageService.GetMessage(1047, args) };
                        messages.Add(message);
                    }
                }
            }
            else if (series == IcSeries.NY5Plus)
            {
                // NY5Plus has no NX1-only tools, so only the NYASM, Q-Code and Q-Writer versions
                // are compared.
                double assemblerVersion = Convert.ToDouble(assemblerInfo.Version.MainVersion);
                if (assemblerVersion < 2.3)
                {
                    string[] args = new string[] { "NYASM" };
                    Message message = new Message() { Type = MessageType.Error, Description = MessageService.GetMessage(1047, args) };
                    messages.Add(message);
                }
                
                double compilerVersion = Convert.ToDouble(compilerInfo.Version.MainVersion);
                if (compilerVersion < 6.6)
                {
                    string[] args = new string[] { "Q-Code" };
                    Message message = new Message() { Type = MessageType.Error, Description = MessageService.GetMessage(1047, args) };
                    messages.Add(message);
                }

                double writerVersion = Convert.ToDouble(writerInfo.Version.MainVersion);
                if (writerVersion < 4.6)
                {
                    string[] args = new string[] { "Q-Writer" };
                    Message message = new Message() { Type = MessageType.Error, Description = MessageService.GetMessage(1047, args) };
                    messages.Add(message);
                }
            }
            else if (series == IcSeries.NY6)
            {
                double assemblerVersion = Convert.ToDouble(assemblerInfo.Version.MainVersion);
                
                if (assemblerVersion < 2.01)
                {
                    string[] args = new string[] { "NYASM" };
                    Message message = new Message() { Type = MessageType.Error, Description = MessageService.GetMessage(1047, args) };
                    messages.Add(message);
                }

                double compilerVersion = Convert.ToDouble(compilerInfo.Version.MainVersion);
                if (compilerVersion < 3.21)
                {
                    string[] args = new string[] { "Q-Code" };
                    Message message = new Message() { Type = MessageType.Error, Description = MessageService.GetMessage(1047, args) };
                    messages.Add(message);
                }

                double writerVersion = Convert.ToDouble(writerInfo.Version.MainVersion);
                if (writerVersion < 2.5)
                {
                    string[] args = new string[] { "Q-Writer" };
                    Message message = new Message() { Type = MessageType.Error, Description = MessageService.GetMessage(1047, args) };
                    messages.Add(message);
                }
            }
            else if (series == IcSeries.NY7)
            {
                // This branch also covers any setting type that GetIcSeries does not recognise,
                // because that method defaults to NY7.
                double assemblerVersion = Convert.ToDouble(assemblerInfo.Version.MainVersion);
                if (assemblerVersion < 1.64)
                {
                    string[] args = new string[] { "NYASM" };
                    Message message = new Message() { Type = MessageType.Error, Description = MessageService.GetMessage(1047, args) };
                    messages.Add(message);
                }

                double compilerVersion = Convert.ToDouble(compilerInfo.Version.MainVersion);
                if (compilerVersion < 2.63)
                {
                    string[] args = new string[] { "Q-Code" };
                    Message message = new Message() { Type = MessageType.Error, Description = MessageService.GetMessage(1047, args) };
                    messages.Add(message);
                }

                double writerVersion = Convert.ToDouble(writerInfo.Version.MainVersion);
                if (writerVersion < 1.72)
                {
                    string[] args = new string[] { "Q-Writer" };
                    Message message = new Message() { Type = MessageType.Error, Description = MessageService.GetMessage(1047, args) };
                    messages.Add(message);
                }
            }

            // Reached with an empty list when every tool exists and meets its minimum.
            return messages;
        }

        /// <summary>
        /// 指定したIDB名を含んでいるかどうかを返します
        /// </summary>
        /// <param name="fileName">ファイル名（作成者情報などを含まない。）</param>
        /// <returns></returns>
        public bool ContainsIdb(string fileName)
        {
            // Compares names without regard to case by lowering both sides, so "Piano.idb3" and
            // "piano.IDB3" count as the same. Returns false when no project is open. When a
            // project is open, fileName must be non-null because ToLower is called on it.
            bool result = false;

            if (this._currentProject != null)
            {
                string lowerFileName = fileName.ToLower();
                
                foreach (IdbFile file in this._currentProject.IdbFiles)
                {
                    if(file.FileName.ToLower() == lowerFileName)
                    {
                        result = true;
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// 指定したパスのidbファイルを含んでいるかどうかを返します。
        /// </summary>
        /// <param name="filePath">IDBファイルのパス。</param>
        /// <returns></returns>
        public bool ContainsIdbFile(string filePath)
        {
            // Unlike ContainsIdb, this compares full paths with ordinary string equality, so paths
            // that differ only in letter case or separator style count as different files. Returns
            // false without a project.
            bool result = false;

            if (this._currentProject != null)
            {
                foreach (IdbFile file in this._currentProject.IdbFiles)
                {
                    if (file.FilePath == filePath)
                    {
                        result = true;
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// 全てのMIDIファイルを.qmdファイルに変換します。
        /// </summary>
        public void ConvertToQmd(object owner)
        {
            // RunWorkerAsync throws InvalidOperationException while this worker is still busy, so
            // a second conversion cannot start until the first has finished. With no project,
            // nothing runs and no processing screen appears.
            if (_currentProject != null)
            {
                this._convertQmdBackgroundWorker.RunWorkerAsync();
                //バックグランドワーカー起動時に処理中画面を表示させる。
                this.RaiseProcessBeginEvent(owner);
            }
        }

        /// <summary>
        /// M8LX形式に変換します。
        /// </summary>
        public void ConvertToM8LX(object owner)
        {
            // Follows the same pattern as ConvertToQmd but uses the M8LX worker. Nothing happens
            // when no project is open.
            if(_currentProject != null)
            {
                this._convertM8LXBackgroundWorker.RunWorkerAsync();
                //バックグランドワーカー起動時に処理中画面を表示させる。
                this.RaiseProcessBeginEvent(owner);
            }
        }

        /// <summary>
        /// カレントのIDBファイルが存在しているかどうかを返します
        /// </summary>
        /// <returns></returns>
        public bool CurrentIdbIsEmpty()
        {
            // Treats "no project" like "no current IDB": both return true, and false is returned
            // only when a project has a current IDB file.
            bool result = false;

            if(this._currentProject != null)
            {
                if(this._currentProject.CurrentIdbFile == null)
                {
                    result = true;
                }
            }
            else
            {
                result = true;
            }
            
            return result;
        }

        /// <summary>
        /// プロジェクトを閉じる
        /// </summary>
        public void CloseNewProject()
        {
            // The IDB temp directory is cleared first, whether or not a project was open.
            this.ClearIdbTempDirectory();

            if (this._currentProject != null)
            {
                // After this, the query methods in this class return their empty defaults.
                this._currentProject = null;
            }
            
            //全てのインスタンスから共有する値はインスタンス毎に初期化する
            _sourceWavFiles.Clear();

            // The event carries a fresh ProjectEventArgs with no Project set, so handlers cannot
            // read the closed project from it.
            ProjectEventArgs e = new ProjectEventArgs();
            ProjectClosed?.Invoke(this, e);
        }

        /// <summary>
        /// Hands the project to the new-project worker inside a ProjectEventArgs, and that same
        /// args object is what the worker receives. Returns false only if the args object already
        /// holds messages when checked, just after the worker starts and the processing screen
        /// event is raised.
        /// </summary>
        public bool CreateNewProject2(QMidiProject project)
        {
            bool result = true;

            ProjectEventArgs e = new ProjectEventArgs() { Project = project };
            _newProjectBackgroundWorker.RunWorkerAsync(e);
            // The processing screen is owned by the application's main window, not by a window the
            // caller passes in.
            this.RaiseProcessBeginEvent(Application.Current.MainWindow);

            if (e.Messages.Count > 0)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// デモプログラムをダウンロードする。
        /// </summary>
        /// <param name="owner">親となるウィンドウ</param>
        public void Download(object owner)
        {
            // Starts the download worker only when a project is open. The worker gets no argument,
            // so it has to work from the current project.
            if(_currentProject != null)
            {
                _downloadBackgroundWorker.RunWorkerAsync();

                //バックグランドワーカー起動時に処理中画面を表示させる。
                this.RaiseProcessBeginEvent(owner);
            }
        }

        /// <summary>
        /// Replaces the project's setting that has the same Name as the given one, or simply adds
        /// it when none matches, and makes it current. When a project is open, setting must be
        /// non-null because its Name is read.
        /// </summary>
        public void EditCurrentDemoSetting(IDemoSetting setting)
        {
            if (_currentProject != null)
            {
                //既存のIDemoSettingは削除
                foreach (IDemoSetting demoSetting in _currentProject.DemoSettings)
                {
                    if (demoSetting.Name == setting.Name)
                    {
                        // Breaking right after Remove stops enumerating the collection that was
                        // just changed. It also means at most one setting with that name is
                        // replaced.
                        _currentProject.DemoSettings.Remove(demoSetting);
                        break;
                    }
                }

                //新しいものを追加し、カレントに設定する
                _currentProject.DemoSettings.Add(setting);
                // The new setting goes to the end of the collection and becomes current, so
                // GetDemoSetting and GetIcSeries now see it.
                _currentProject.DemoSettings.Current = setting;

                //NY7A、NY7B/C情報をコネクトしている情報を同期させる
                if (setting is Ny7aDemoSetting || setting is Ny7bcDemoSetting)
                {
                    if (setting is Ny7aDemoSetting)
                    {
                        Ny7aDemoSetting ny7a = setting as Ny7aDemoSetting;

                        foreach (IDemoSetting demoSetting in _currentProject.DemoSettings)
                        {
                            if (demoSetting is Ny7bcDemoSetting)
                            {
                                (demoSetting as Ny7bcDemoSetting).DynamicAllocation = ny7a.DynamicAllocation;
                                (demoSetting as Ny7bcDemoSetting).NoiseFilter = ny7a.NoiseFilter;
                                (demoSetting as Ny7bcDemoSetting).SystemClock = ny7a.SystemClock;
                                (demoSetting as Ny7bcDemoSetting).Volume = ny7a.Volume;
                                (demoSetting as Ny7bcDemoSetting).Encryption = ny7a.Encryption;
                                (demoSetting as Ny7bcDemoSetting).CrossFade = ny7a.CrossFade;
                                (demoSetting as Ny7bcDemoSetting).LinearVelocity = ny7a.LinearVelocity;
                                (demoSetting as Ny7bcDemoSetting).TimeInterval = ny7a.TimeInterval;
                                (demoSetting as Ny7bcDemoSetting).TimeBase = ny7a.TimeBase;
                                (demoSetting as Ny7bcDemoSetting).DecayTime = ny7a.DecayTime;

                                break;
                            }
                        }
                    }
                    else
                    {
                        Ny7bcDemoSetting ny7bc = setting as Ny7bcDemoSetting;

                        foreach (IDemoSetting demoSetting in _currentProject.DemoSettings)
                        {
                            if (demoSetting is Ny7aDemoSetting)
                            {
                                (demoSetting as Ny7aDemoSetting).DynamicAllocation = ny7bc.DynamicAllocation;
                                (demoSetting as Ny7aDemoSetting).NoiseFilter = ny7bc.NoiseFilter;
                                (demoSetting as Ny7aDemoSetting).SystemClock = ny7bc.SystemClock;
                                (demoSetting as Ny7aDemoSetting).Volume = ny7bc.Volume;
                                (demoSetting as Ny7aDemoSetting).Encryption = ny7bc.Encryption;
                                (demoSetting as Ny7aDemoSetting).CrossFade = ny7bc.CrossFade;
                                (demoSetting as Ny7aDemoSetting).LinearVelocity = ny7bc.LinearVelocity;
                                (demoSetting as Ny7aDemoSetting).TimeInterval = ny7bc.TimeInterval;
                                (demoSetting as Ny7aDemoSetting).TimeBase = ny7bc.TimeBase;
                                (demoSetting as Ny7aDemoSetting).DecayTime = ny7bc.DecayTime;

                                break;
                            }
                        }
                    }
                }

                // Every edit made while a project is open ends with the project marked dirty, so
                // callers need not set the flag themselves.
                if(_currentProject.IsDirty == false)
                {
                    _currentProject.IsDirty = true;
                }
            }
        }

        /// <summary>
        /// リソースファイルセットをエクスポートします
        /// </summary>
        public bool ExportResourceFiles(object owner)
        {
            // Returns true as soon as the export worker has been started, not when the export
            // succeeds. False only means no project was open.
            bool result = true;

            if(_currentProject != null)
            {
                _exportResourcesBackgroundWorker.RunWorkerAsync();
                //バックグランドワーカー起動時に処理中画面を表示させる。
                this.RaiseProcessBeginEvent(owner);
            }
            else
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// 指定したMD2ファイルをMIDIファイル、IDBファイルに分解して、プロジェクトを作成します。
        /// </summary>
        /// <param name="filePath">MD2ファイル。</param>
        /// <param name="directory">プロジェクトファイルを配置するフォルダパス。</param>
        /// <returns>展開処理の結果</returns>
        public Md2FileExtractResult ExtractMd2File(string filePath, string directory)
        {
            // The result object is both the worker's argument and the return value, so the caller
            // reads the MIDI files, IDB file and error messages from the same instance the worker
            // is given.
            Md2FileExtractResult extractResult = new Md2FileExtractResult()
            {
                Md2File = filePath,
                FileDirectory = directory
            };

            _md2FileBackgroundWorker.RunWorkerAsync(extractResult);
            this.RaiseProcessBeginEvent(Application.Current.MainWindow);

            return extractResult;
        }

        /// <summary>
        /// 指定したパスのファイルがQ-Midiの旧プロジェクトファイルかどうかを返します。
        /// </summary>
        /// <param name="filePath">Q-Midiの旧プロジェクトファイルのパス</param>
        /// <returns></returns>
        public bool IsOldProjectFile(string filePath)
        {
            // Returns true for any loadable XML whose root element is not named MprProjectFile,
            // treating every such document as the old format. The reader detects the encoding from
            // a byte order mark. A missing file or malformed XML throws out of this method after
            // the finally block has closed the reader.
            bool result = false;

            StreamReader sr = new StreamReader(filePath, true);
            try
            {
                XDocument xDoc = XDocument.Load(sr);
                // On an XDocument, Element finds only the root element, so a document whose
                // MprProjectFile element sits deeper still yields null and is reported as old.
                XElement rootElement = xDoc.Element("MprProjectFile");
                if(rootElement == null)
                {
                    result = true;
                }
            }
            finally
            {
                sr.Close();
                sr.Dispose();
            }
            
            return result;
        }

        /// <summary>
        /// カレント設定へのアクセサ
        /// </summary>
        /// <param name="mprFilePath"></param>
        /// <returns></returns>
        public IDemoConfig GetCurrentDemoConfig(string mprFilePath)
        {
            // Any exception thrown by OpenNewMprFile or while reading its configurations is
            // swallowed and null is returned. Null is also returned when the file has no demo
            // configurations.
            IDemoConfig result = null;
            try
            {
                MprFile file = OpenNewMprFile(mprFilePath);                
                if (file != null && file.DemoConfigs != null)
                {
                    result = file.DemoConfigs.Current;
                }
                file = null;
            }
            catch(Exception)
            {
            }

            return result;
        }

        /// <summary>
        /// 現在のデモプログラム設定へのアクセサ
        /// </summary>
        /// <returns></returns>
        public IDemoSetting GetCurrentDemoSetting()
        {
            // Returns null when no project is open or no setting is current; otherwise it returns
            // the same instance the project holds.
            IDemoSetting setting = null;

            if(_currentProject != null)
            {
                if(_currentProject.DemoSettings.Current != null)
                {
                    setting = _currentProject.DemoSettings.Current;
                }
            }

            return setting;
        }

        /// <summary>
        /// 現在のIDBファイルへのアクセサ
        /// </summary>
        /// <returns></returns>
        public IdbFile GetCurrentIdbFile()
        {
            // Returns null when there is no project or no current IDB file. The inner check only
            // avoids assigning null to a variable that is already null.
            IdbFile file = null;

            if (this._currentProject != null)
            {
                if(this._currentProject.CurrentIdbFile != null)
                {
                    file = this._currentProject.CurrentIdbFile;
                }
            }
            return file;
        }

        /// <summary>
        /// 各シリーズのデフォルトのIDBのパスを取得します
        /// </summary>
        /// <returns></returns>
        public List<string> GetDefaultIdbPaths()
        {
            // Builds the paths of four bundled default IDB files under the default IDB folder next
            // to the executable, in a fixed order: GM_Ultimate, GM_Vintage, GM_LE, then
            // NY5plus_GM_Ultimate. The files are not checked for existence, and the list stays
            // empty when no executable directory is obtained.
            List<string> results = new List<string>();

            string executeDirectory = AppUtility.GetExeDirectory();

            if(executeDirectory != string.Empty)
            {
                string idbSourceDirectory = Path.Combine(executeDirectory, _defaultIdbFileDirectoryName);

                string fusionUltimate = Path.Combine(idbSourceDirectory, "GM_Ultimate.idb3");
                string fusionVintage = Path.Combine(idbSourceDirectory, "GM_Vintage.idb3");
                string fusionLe = Path.Combine(idbSourceDirectory, "GM_LE.idb3");
                string ny5fusionUltimate = Path.Combine(idbSourceDirectory, "NY5plus_GM_Ultimate.idb3");

                results.Add(fusionUltimate);
                results.Add(fusionVintage);
                results.Add(fusionLe);
                results.Add(ny5fusionUltimate);
            }

            return results;
        }
        
        /// <summary>
        /// 指定したICシリーズのデモプログラム設定を返します
        /// </summary>
        /// <param name="icSeries"></param>
        /// <returns></returns>
        public IDemoSetting GetDemoSetting(IcSeries icSeries)
        {
            // Returns the first setting in collection order whose series matches, or null.
            // GetIcSeries maps both NY7A and NY7B/C to NY7, so asking for NY7 returns whichever of
            // the two comes first.
            IDemoSetting result = null;

            if(_currentProject == null)
            {
                return result;
            }

            foreach(IDemoSetting setting in _currentProject.DemoSettings)
            {
                if(GetIcSeries(setting) == icSeries)
                {
                    result = setting;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// 指定した設定の種類を返します
        /// </summary>
        /// <param name="setting">設定</param>
        /// <returns>ICの型。</returns>
        public IcSeries GetIcSeries(IDemoSetting setting)
        {
            // NY7 is the starting value, so a null setting or any type not listed below is
            // reported as NY7, and callers cannot tell that default from a real NY7 setting. Both
            // NY2 classes map to NY2, and both NY7 classes map to NY7.
            IcSeries result = IcSeries.NY7;

            if (setting != null)
            {
                if (setting is Nx1DemoSetting)
                {
                    result = IcSeries.NX1;
                }
                else if (setting is Ny2abDemoSetting || setting is Ny2cDemoSetting)
                {
                    result = IcSeries.NY2;
                }
                else if (setting is Ny5DemoSetting)
                {
                    result = IcSeries.NY5;
                }
                else if (setting is Ny5PlusDemoSetting)
                {
                    result = IcSeries.NY5Plus;
                }
                else if (setting is Ny6DemoSetting)
                {
                    result = IcSeries.NY6;
                }
                else if (setting is Ny7aDemoSetting || setting is Ny7bcDemoSetting)
                {
                    result = IcSeries.NY7;
                }
                else if (setting is Ny8LDemoSetting)
                {
                    result = IcSeries.NY8L;
                }
            }

            return result;
        }

        public string GetIdbFileDirectory()
        {
            // Joins _idbDirectoryName to the folder that contains the project file; without a
            // project the result is string.Empty.
            string result = string.Empty;

            if(_currentProject != null)
            {
                result = Path.Combine(Path.GetDirectoryName(_currentProject.FilePath), _idbDirectoryName);
            }

            return result;
        }

        public string GetIdbFileDirectoryName()
        {
            // Returns the bare folder name whether or not a project is open.
            return _idbDirectoryName;
        }

        /// <summary>
        /// 編集中のプロジェクトのインストゥルメントファイルの入っているディレクトリパスを返す
        /// </summary>
        /// <returns></returns>
        public string GetInsFileDirectory()
        {
            // For a project at C:\p\Song.mpr3, the result is C:\p joined with
            // _instrumentDirectoryName.
            string result = string.Empty;

            if(_currentProject != null)
            {
                result = Path.Combine(Path.GetDirectoryName(_currentProject.FilePath), _instrumentDirectoryName);
            }

            return result;
        }

        public string GetMidPackageFileDirectory()
        {
            // Uses the same scheme as GetIdbFileDirectory, with the MIDI package folder name.
            string result = string.Empty;

            if(_currentProject != null)
            {
                result = Path.Combine(Path.GetDirectoryName(_currentProject.FilePath), _midPackFileDirectoryName);
            }

            return result;
        }
        
        public string GetNewIdbInitialDirectory()
        {
            // Appends the fixed suffix "\Instrument DataBase" by string concatenation instead of
            // Path.Combine, so a project at C:\p\Song.mpr3 gives C:\p\Instrument DataBase.
            string result = string.Empty;

            if(_currentProject != null)
            {
                result = Path.GetDirectoryName(_currentProject.FilePath);
                result += @"\Instrument DataBase";
            }

            return result;
        }

        /// <summary>
        /// プロジェクトファイルのディレクトリパスを取得する。
        /// </summary>
        /// <returns></returns>
        public string GetProjectDirectory()
        {
            // Returns only the folder part of the project file path.
            string result = string.Empty;

            if(_currentProject != null)
            {
                result = Path.GetDirectoryName(_currentProject.FilePath);
            }

            return result;
        }

        /// <summary>
        /// プロジェクトファイルのパスを取得する。
        /// </summary>
        /// <returns></returns>
        public string GetProjectFilePath()
        {
            // Returns the full path of the project file, including its name and extension.
            string result = string.Empty;

            if(_currentProject != null)
            {
                result = _currentProject.FilePath;
            }

            return result;
        }

        /// <summary>
        /// 処理途上プロジェクトの編集中状態を判定する
        /// </summary>
        /// <returns></returns>
        public bool GetProjectIsChanged()
        {
            // With no project this reports false, meaning there are no unsaved changes.
            if(this._currentProject == null)
            {
                return false;
            }

            return this._currentProject.IsDirty;
        }

        /// <summary>
        /// 編集中のプロジェクトのMIDIファイルの入っているディレクトリパスを返す
        /// </summary>
        /// <returns></returns>
        public string GetMidiInitialDirectory()
        {
            // A project at C:\p\Song.mpr3 gives C:\p\MIDI. The folder is not checked for
            // existence.
            string result = string.Empty;

            if(_currentProject != null)
            {
                result = Path.GetDirectoryName(_currentProject.FilePath);
                result += @"\MIDI";
            }

            return result;
        }
        
        public string GetMpkInitialDirectory()
        {
            // Works like GetMidiInitialDirectory, with the fixed suffix "\MIDI Package".
            string result = string.Empty;

            if (_currentProject != null)
            {
                result = Path.GetDirectoryName(_currentProject.FilePath);
                result += @"\MIDI Package";
            }

            return result;
        }

        /// <summary>
        /// 総MIDIファイル数を取得する。
        /// </summary>
        /// <returns></returns>
        public int GetTotalMidFileCount()
        {
            // Counts the project's loose MIDI files plus every MIDI file inside each MIDI package.
            // For example, 3 loose files and two packages holding 2 and 4 files give 9. Returns
            // zero without a project.
            int result = 0;

            if(_currentProject == null)
            {
                return result;
            }

            foreach (MidFile midFile in _currentProject.MidFiles)
            {
                result++;
            }

            foreach (MidPackFile midPackFile in _currentProject.MidPackFiles)
            {
                foreach(MidFile midFile in midPackFile.MidFiles)
                {
                    result++;
                }
            }

            return result;
        }

        /// <summary>
        /// 現在のプロジェクトのカレントのIDBファイルに素材音、または素材音ファイルパスが存在しているか調べる。
        /// </summary>
        /// <returns>カレントのIDBに素材音、または素材音ファイルパスが一つも存在しない、またはカレントのIDBが存在しないままのプロジェクトの場合（カレントのIDBが指定されていないとき）はfalse。1つ以上存在している場合はtrue。</returns>
        public bool HasSourceFiles()
        {
            // Starts from true and turns false at whichever level is missing: no project, no
            // current IDB, a null source list, or a list with no entries. The result is true only
            // when the current IDB lists at least one source file.
            bool result = true;

            if(_currentProject != null)
            {
                if(_currentProject.CurrentIdbFile != null)
                {
                    if (_currentProject.CurrentIdbFile.SourceFiles == null || _currentProject.CurrentIdbFile.SourceFiles.Count <= 0)
                    {
                        result = false;
                    }
                }
                else
                {
                    result = false;
                }
            }
            else
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// 指定したMD2ファイルを新規プロジェクトとして新規.mpr3ファイルを作成します。
        /// </summary>
        /// <param name="filePath">MD2ファイルのパス</param>
        /// <param name="projectFilePath">作成する.mpr3ファイルのパス</param>
        public List<Message> OpenMd2File(string filePath, string projectFilePath)
        {
            // Derives the project folder from the requested project path. For C:\work\Song.mpr3
            // the title is Song, the files go under C:\work\Song, and the project file is written
            // as C:\work\Song\Song.mpr3 rather than at the path passed in.
            string titleName = Path.GetFileNameWithoutExtension(projectFilePath);
            string fileDir = Path.Combine(Path.GetDirectoryName(projectFilePath), titleName);
            
            Md2FileExtractResult extractResult = new Md2FileExtractResult()
            {
                Md2File = filePath,
                FileDirectory = fileDir
            };
            
            // The MD2 worker receives extractResult, and the lists read below are taken from that
            // object as it stands when this method reaches them.
            _md2FileBackgroundWorker.RunWorkerAsync(extractResult);
            this.RaiseProcessBeginEvent(Application.Current.MainWindow);

            // Any error message ends the method here, before folders are created or a project is
            // built, so the current project stays unchanged.
            if (extractResult.ErrorMessages.Count > 0)
            {
                return extractResult.ErrorMessages;
            }

            // The MIDI and IDB subfolders are created up front because File.Move needs its
            // destination folder to exist.
            string midFileDir = Path.Combine(fileDir, _midDirectoryName);
            string idbFileDir = Path.Combine(fileDir, _idbDirectoryName);
            
            //事前にフォルダを作成しておく
            if (!Directory.Exists(midFileDir))
            {
                Directory.CreateDirectory(midFileDir);
            }

            if (!Directory.Exists(idbFileDir))
            {
                Directory.CreateDirectory(idbFileDir);
            }

            //プロジェクトを構築するファイルを格納するリスト
            List<string> editableMidFiles = new List<string>();

            string editableIdbFile = string.Empty;

            //MIDIファイルを編集可能なプロジェクトファイルと同じフォルダに移動させる
            if (extractResult.MidFiles != null)
            {
                // Each extracted MIDI file is moved, not copied, into the MIDI subfolder under the
                // same file name. File.Move throws if a file with that name is already there.
                foreach (string filePath1 in extractResult.MidFiles)
                {
                    string fileName = Path.GetFileName(filePath1);
                    string editableFilePath = Path.Combine(midFileDir, fileName);

                    //ファイルを移動させる
                    File.Move(filePath1, editableFilePath);

                    //移動させたファイルを記録する
                    editableMidFiles.Add(editableFilePath);
                }
            }

            // Only the single extracted IDB file is taken, and it is moved into the IDB subfolder.
            if (extractResult.IdbFile != string.Empty)
            {
                string fileName = Path.GetFileName(extractResult.IdbFile);
                string editableFilePath = Path.Combine(idbFileDir, fileName);

                //ファイルを移動させる
                File.Move(extractResult.IdbFile, editableFilePath);

                editableIdbFile = editableFilePath;
            }
            
            //抽出されたファイルを利用して新規プロジェクトの構築を行う。
            string mprPath = Path.Combine(fileDir, titleName + ".mpr3");
            QMidiProject newProject = new QMidiProject(mprPath);

            //新規プロジェクトにNY5Plusの設定を格納する。
            Ny5PlusDemoSetting newSetting = new Ny5PlusDemoSetting();
            // The new project always starts with a single default NY5Plus setting as its current
            // setting, whatever the MD2 file contained.
            newProject.DemoSettings.Add(newSetting);
            newProject.DemoSettings.Current = newSetting;

            //MIDIファイルをプロジェクトに追加する
            foreach (string path in editableMidFiles)
            {
                // Files for which OpenMidi returns null are skipped without a message and stay in
                // the MIDI folder.
                MidFile midFile = OpenMidi(path);

                if (midFile != null)
                {
                    newProject.MidFiles.Add(midFile);
                }
            }

            // This check covers the case where no IDB file was moved. The project then has no IDB
            // files and no current IDB.
            if(File.Exists(editableIdbFile))
            {
                //IDBファイルをプロジェクトに追加する
                IdbFile idbFile = OpenNewIdbFile(editableIdbFile);

                if (idbFile != null)
                {
                    newProject.IdbFiles.Add(idbFile);
                    newProject.CurrentIdbFile = idbFile;
                }
            }

            //プロジェクトファイルを保存する
            SaveNewMprFileAs(newProject, mprPath);
            // The project becomes current only after it has been saved, so the .mpr3 file already
            // exists when ProjectLoaded is raised.
            _currentProject = newProject;

            if(_currentProject.CurrentIdbFile != null)
            {
                // Points _sourceWavFiles at the current IDB's own source list, as SetCurrentIdb
                // does. When there is no IDB, the field is left as it was.
                _sourceWavFiles = _currentProject.CurrentIdbFile.SourceFiles;
            }

            ProjectEventArgs e = new ProjectEventArgs() { Project = newProject };
            ProjectLoaded?.Invoke(this, e);

            // Returns the extraction's message list, which was empty at the earlier check on this
            // path.
            return extractResult.ErrorMessages;
        }

        /// <summary>
        /// mprファイルからプロジェクトを構築します
        /// </summary>
        /// <param name="filePath"></param>
        public void OpenNewProject(string filePath)
        {
            // Only starts the open-project worker with the path and shows the processing screen.
            // This method itself does not change _currentProject.
            _openProjectBackgroundWorker.RunWorkerAsync(filePath);
            this.RaiseProcessBeginEvent(Application.Current.MainWindow);
        }
        
        /// <summary>
        /// 旧プロジェクトファイル形式のプロジェクトファイルを変換して開く
        /// </summary>
        /// <param name="oldFilePath">旧プロジェクトファイルのパス。</param>
        /// <param name="newFilePath">新ファイルのパス。</param>
        /// <returns>変換作業によって得られたエラーメッセージのリスト。</returns>
        public List<Message> OpenOldProject(string oldFilePath, string newFilePath, Dictionary<string, string> renameMidFiles, IcSeries icSeries)
        {
            // Bundles all conversion inputs into one ConvertNy5Project object that the worker
            // receives. Its Messages list is returned at once, so the caller holds the same list
            // instance the worker has access to.
            ConvertNy5Project convertNy5Project = new ConvertNy5Project()
            {
                OldPath = oldFilePath,
                NewPath = newFilePath,
                RenameMidFiles = renameMidFiles,
                IcSeries = icSeries
            };

            _convertNy5ProjectBackgroundWorker.RunWorkerAsync(convertNy5Project);
            this.RaiseProcessBeginEvent(Application.Current.MainWindow);

            return convertNy5Project.Messages;
        }

        /// <summary>
        /// プロジェクトを上書き保存する
        /// </summary>
        public void SaveNewProject()
        {
            // Saving to the existing path goes through SaveNewProjectAs, so IDB extensions are
            // corrected here too. Nothing happens without a project.
            if (_currentProject != null)
            {
                this.SaveNewProjectAs(_currentProject.FilePath);
            }
        }

        /// <summary>
        /// プロジェクトファイルを指定した名前で保存する
        /// </summary>
        /// <param name="filePath"></param>
        public void SaveNewProjectAs(string filePath)
        {
            // Extension correction runs before the worker starts, so the save works on the
            // corrected entries. Unlike the other starters, this method does not itself check that
            // a project is open.
            this.CorrectIdbFileExtension();

            _saveProjectBackgroundWorker.RunWorkerAsync(filePath);
            this.RaiseProcessBeginEvent(Application.Current.MainWindow);
        }

        /// <summary>
        /// 編集対象となる設定を設定する
        /// </summary>
        public void SetCurrentDemoSetting(IcSeries icSeries)
        {
            if(this._currentProject != null)
            {
                // The project is marked dirty even when the requested series is already current.
                // For NY2, NY5 and NY8L no branch below applies, so the setting does not change,
                // but IcSeriesChanged is still raised.
                this._currentProject.IsDirty = true;

                if (this._currentProject.DemoSettings != null)
                {
                    if(this._currentProject.DemoSettings.Current != null)
                    {
                        // Records whether the outgoing setting was NY7A or NY7B/C before Current
                        // is replaced, so that a later switch back to NY7 picks the same variant.
                        // Other series leave _prevChipSeries unchanged.
                        IDemoSetting current = this._currentProject.DemoSettings.Current;
                        if(current is Ny7aDemoSetting)
                        {
                            this._prevChipSeries = ChipSeriesEnum.NY7A;
                        }
                        else if(current is Ny7bcDemoSetting)
                        {
                            this._prevChipSeries = ChipSeriesEnum.NY7B_C;
                        }
                    }
                }

                // Each series branch makes current the first existing setting of its type, or adds
                // a new default one when none exists.
                if (icSeries == IcSeries.NX1)
                {
                    bool exists = false;
                    foreach(IDemoSetting setting in this._currentProject.DemoSettings)
                    {
                        if(setting is Nx1DemoSetting)
                        {
                            exists = true;
                            this._currentProject.DemoSettings.Current = setting;
                            break;
                        }
                    }

                    if(!exists)
                    {
                        Nx1DemoSetting setting = new Nx1DemoSetting();
                        this._currentProject.DemoSettings.Add(setting);
                        this._currentProject.DemoSettings.Current = setting;
                    }

                    // Switching to NX1 also rewrites TailOnly synthesis modes in the current IDB
                    // to HeadAndTail, as SetCurrentIdb does for NX1.
                    if (this._currentProject.CurrentIdbFile != null)
                    {
                        this.NX1CorrectSynthesizeMode();
                    }
                }
                else if (icSeries == IcSeries.NY5Plus)
                {
                    bool exists = false;
                    foreach (IDemoSetting setting in this._currentProject.DemoSettings)
                    {
                        if (setting is Ny5PlusDemoSetting)
                        {
                            exists = true;
                            this._currentProject.DemoSettings.Current = setting;
                            break;
                        }
                    }

                    if (!exists)
                    {
                        Ny5PlusDemoSetting setting = new Ny5PlusDemoSetting();
                        this._currentProject.DemoSettings.Add(setting);
                        this._currentProject.DemoSettings.Current = setting;
                    }
                }
                else if (icSeries == IcSeries.NY6)
                {
                    bool exists = false;
                    foreach (IDemoSetting setting in this._currentProject.DemoSettings)
                    {
                        if (setting is Ny6DemoSetting)
                        {
                            exists = true;
                            this._currentProject.DemoSettings.Current = setting;
                            break;
                        }
                    }

                    if (!exists)
                    {
                        Ny6DemoSetting setting = new Ny6DemoSetting();
                        this._currentProject.DemoSettings.Add(setting);
                        this._currentProject.DemoSettings.Current = setting;
                    }
                }
                else if (icSeries == IcSeries.NY7)
                {
                    bool exists = false;
                    // With a recorded NY7A variant, only an NY7A setting is looked for. When the
                    // recorded variant finds no match, the block below adds a new NY7B/C setting
                    // and records NY7B/C as the variant.
                    if(this._prevChipSeries == ChipSeriesEnum.NY7A)
                    {
                        foreach (IDemoSetting setting in this._currentProject.DemoSettings)
                        {
                            if (setting is Ny7aDemoSetting)
                            {
                                exists = true;
                                this._currentProject.DemoSettings.Current = setting;
                                break;
                            }
                        }
                    }
                    else if(this._prevChipSeries == ChipSeriesEnum.NY7B_C)
                    {
                        foreach (IDemoSetting setting in this._currentProject.DemoSettings)
                        {
                            if (setting is Ny7bcDemoSetting)
                            {
                                exists = true;
                                this._currentProject.DemoSettings.Current = setting;
                                break;
                            }
                        }
                    }
                    else
                    {
                        // With no recorded variant, the first NY7A or NY7B/C setting in collection
                        // order is taken.
                        foreach (IDemoSetting setting in this._currentProject.DemoSettings)
                        {
                            if (setting is Ny7aDemoSetting || setting is Ny7bcDemoSetting)
                            {
                                exists = true;
                                this._currentProject.DemoSettings.Current = setting;
                                break;
                            }
                        }
                    }

                    if (!exists)
                    {
                        this._prevChipSeries = ChipSeriesEnum.NY7B_C;
                        Ny7bcDemoSetting setting = new Ny7bcDemoSetting();
                        this._currentProject.DemoSettings.Add(setting);
                        this._currentProject.DemoSettings.Current = setting;
                    }
                }

                // Raised on every call made while a project is open, and carries that project.
                ProjectEventArgs e = new ProjectEventArgs() { Project = _currentProject };
                IcSeriesChanged?.Invoke(this, e);
            }
        }

        /// <summary>
        /// エクスポート設定を設定する。
        /// </summary>
        /// <param name="exportDirectory">エクスポート先。</param>
        public void SetExportSettings(string exportDirectory)
        {
            // Only stores the folder; nothing is created or checked. Without a project the value
            // is dropped.
            if(this._currentProject != null)
            {
                this._currentProject.ExportDirectory = exportDirectory;
            }
        }

        /// <summary>
        /// 処理途上プロジェクトの編集中状態を変更する
        /// </summary>
        /// <param name="isChanged"></param>
        public void SetProjectIsChanged(bool isChanged)
        {
            if (this._currentProject != null)
            { 
                // Can set the flag in either direction. Without a project the call is ignored.
                this._currentProject.IsDirty = isChanged;
            }
        }

        /// <summary>
        /// VIBRATOの有効・無効を設定する
        /// </summary>
        public void SetVibratoOnOff(bool enable)
        {
            // Sets the vibrato flag on every pitch section of every instrument in the current IDB.
            // Percussions are not touched, and the project is not marked dirty here.
            if (_currentProject != null)
            {
                if (_currentProject.CurrentIdbFile != null)
                {
                    foreach (Instrument inst in _currentProject.CurrentIdbFile.Instruments)
                    {
                        foreach (PitchSection pitch in inst.PitchSections)
                        {
                            pitch.Vibrato.IsEnabled = enable;
                        }
                    }
                }
            }
        }

        public void NX1CorrectSynthesizeMode()
        {
            // Requires an open project, because _currentProject is read directly; only a missing
            // current IDB is handled here.
            if (this._currentProject.CurrentIdbFile != null)
            {
                foreach (Instrument inst in this._currentProject.CurrentIdbFile.Instruments)
                {
                    foreach (PitchSection pitch in inst.PitchSections)
                    {
                        // Rewrites only TailOnly to HeadAndTail and leaves other modes as they
                        // are. This covers instrument pitch sections, every percussion timbre, and
                        // each percussion's ApplyTimbre.
                        if (pitch.Mode == SynthesizeMode.TailOnly)
                        {
                            pitch.Mode = SynthesizeMode.HeadAndTail;
                        }
                    }
                }

                foreach (Percussion percu in this._currentProject.CurrentIdbFile.Percussions)
                {
                    foreach (Timbre timbre in percu.Timbres)
                    {
                        if (timbre.Mode == SynthesizeMode.TailOnly)
                        {
                            timbre.Mode = SynthesizeMode.HeadAndTail;
                        }
                    }

                    // ApplyTimbre may be null and is handled apart from the Timbres list.
                    if (percu.ApplyTimbre != null)
                    {
                        if (percu.ApplyTimbre.Mode == SynthesizeMode.TailOnly)
                        {
                            percu.ApplyTimbre.Mode = SynthesizeMode.HeadAndTail;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// カレントIDBを設定する
        /// </summary>
        /// <param name="idbFile">IDBファイルの参照情報へのアクセサ。IDB情報へのアクセサではない。</param>
        public void SetCurrentIdb(IdbFile idbFile)
        {
            // Accepts only an IdbFile that the project's IdbFiles list already contains. Anything
            // else, or no open project, leaves everything unchanged and raises no event.
            if(this._currentProject != null && this._currentProject.IdbFiles.Contains(idbFile))
            {
                this._currentProject.CurrentIdbFile = idbFile;

                // Keeps _sourceWavFiles pointing at the new current IDB's source list.
                _sourceWavFiles = idbFile.SourceFiles;

                // NY5Plus and NY6 settings turn vibrato off for every instrument in the newly
                // current IDB.
                if (_currentProject.DemoSettings.Current != null)
                {
                    //NY5Plus、NY6ではVIBRATOモードは不可
                    if (_currentProject.DemoSettings.Current is Ny5PlusDemoSetting || _currentProject.DemoSettings.Current is Ny6DemoSetting)
                    {
                        SetVibratoOnOff(false);
                    }
                }

                // For NX1, TailOnly synthesis modes are rewritten to HeadAndTail. At most one of
                // these two steps runs, because the current setting has only one type.
                if(_currentProject.DemoSettings.Current != null && _currentProject.DemoSettings.Current is Nx1DemoSetting)
                {
                    NX1CorrectSynthesizeMode();
                }

                // The event args list only this file. Handlers run before IsDirty is set on the
                // next line, so they still see the earlier dirty state.
                IdbFileEventArgs e = new IdbFileEventArgs();
                e.IdbFiles.Add(idbFile);
                CurrentIdbChanged?.Invoke(this, e);
                
                this._currentProject.IsDirty = true;
            }
        }

        /// <summary>
        /// カレントIDBを設定する
        /// </summary>
        /// <param name="fileName">IDBファイルのファイル名。パスではない。</param>
        public bool SetCurrentIdb(string fileName)
        {
            // Matches the file name exactly, including case, whereas ContainsIdb ignores case, so
            // ContainsIdb can return true for a name this method does not find. Returns true only
            // when a match was found and passed to SetCurrentIdb, which raises CurrentIdbChanged.
            bool result = false;
            
            if(_currentProject != null)
            {
                foreach(IdbFile file in _currentProject.IdbFiles)
                {
                    if(file.FileName == fileName)
                    {
                        this.SetCurrentIdb(file);
                        result = true;
                        break;
                    }
                }
            }

            return result;
        }
    }
}
