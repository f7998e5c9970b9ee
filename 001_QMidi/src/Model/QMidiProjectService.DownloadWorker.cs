/*
 * Runs the download job on a background worker thread. It saves the current project, converts its
 * MIDI data, and writes a .qmd file beside the project. It then produces a .qc file, plus an
 * .spiprj through the SPI encoder API for NX1 projects stored in SPI flash. Next it builds the
 * .bin with the shared Q-Code build service and stamps tool information into the .bin. Progress is
 * reported through the worker at fixed steps and passed on by the ProgressChanged handler to
 * ProcessValueChanged. e.Result receives either a QMidiDownloadResult with the collected messages
 * or, when conversion reports a blocking message, the raw conversion result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;

using Nyquest.Audio;
using Nyquest.Audio.Idb2;
using Nyquest.Core;
using Nyquest.MIDIConverter;
using Nyquest.MIDIConverter.Core;
using Nyquest.Tools;
using Nyquest.Tools.QCode;
using Nyquest.Tools.QCode.BuildService;
using Nyquest.Tools.Nyasm;
using Nyquest.SpiEncoder.Domain;
using Nyquest.QFile;
using Nyquest.Bin;
using Nyquest.Bin.Html;
using Q_Midi.Utility;
using Q_Midi.SharedComponent.Utility;


using Q_Midi.Service;

using GalaSoft.MvvmLight.Messaging;

namespace Q_Midi.Model
{
    /// <summary>
    /// Q-Midi專案檔輸出工具。
    /// </summary>
    public partial class QMidiProjectService
    {
        /// <summary>
        /// 下载文件的逻辑。
        /// <remarks>
        /// 因為本功能中，需要檔案IO權限，所以將它列在背景Thread中。
        /// </remarks>
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void DownloadBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // The worker thread does not take the UI thread's culture setting from here, so the UI
            // language is applied first so that messages fetched later on this thread use it.
            SetThreadCulture(UiService.LanguageType);

            var time1 = DateTime.Now;

            this._downloadProcessPercentage = 5;
            // ReportProgress raises ProgressChanged through the worker and throws unless the
            // worker was set up to report progress; every report in this method passes only a
            // percentage.
            this._downloadBackgroundWorker.ReportProgress(this._downloadProcessPercentage);

            List<string> errorMessages = new List<string>() { };

            var time2 = DateTime.Now;

            #region 存檔

            // Saving comes first. If the save returns any message, the job stops and e.Result
            // holds only the save errors, so no conversion or build is attempted.
            if (this._currentProject != null)
            {
                var saveErrorMessages = this.SaveCurrentProjectAs(_currentProject.FilePath);
                if (saveErrorMessages.Count > 0)
                {
                    QMidiDownloadResult qDownloadResult = new QMidiDownloadResult();
                    qDownloadResult.ErrorMessages = saveErrorMessages;

                    e.Result = qDownloadResult;
                    return;
                }

                // The project is marked clean only after a save that returned no messages.
                this._currentProject.IsDirty = false;
                GC.Collect();
            }
            #endregion

            var time3 = DateTime.Now;
            var time_01 = (time3 - time2).TotalSeconds;


            this._downloadProcessPercentage = 20;
            this._downloadBackgroundWorker.ReportProgress(this._downloadProcessPercentage);

            #region Midi資料轉換

            var demoDirectory = string.Empty;
            var demoFilePaths = new List<string>();
            // The settings builder also returns the demo file paths. The demo directory is taken
            // from the first path and deleted on every exit path below; with no paths it stays
            // empty and nothing is deleted.
            var config = GetQmdConvertSettings2(out demoFilePaths);
            if (demoFilePaths.Count > 0)
            {
                demoDirectory = Path.GetDirectoryName(demoFilePaths[0]);
            }
            // Converter progress goes to Config_ProgressChange; the same handler is removed near
            // the end of the method.
            config.ProgressChange += new EventHandler<ProgressChangedEventArgs>(Config_ProgressChange);
            GC.Collect();

            IMidiConvertFullResult midiConvertResult = null;

            string qmdFilePath = string.Empty;
            string midiOptionXmlFilePath = string.Empty;
            var projectDirectory = Path.GetDirectoryName(this._currentProject.FilePath);
            try
            {

                var midiOptionXmlFileName = "midiOption.xml";
                midiOptionXmlFilePath = Path.Combine(projectDirectory, midiOptionXmlFileName);

                var time4 = DateTime.Now;

                // The result is assigned to e.Result at once, so the CPU-load exit below can
                // return it unchanged.
                midiConvertResult = MIDIConverterManager.Convert(config);
                e.Result = midiConvertResult;
                GC.Collect();

                // For NX1 only, the previous list keeps a copy of the last run's algorithms and
                // the current list is rebuilt from this conversion. Voice algorithms other than
                // the four mapped here are left out.
                if (this._currentProject.DemoSettings.Current is Nx1DemoSetting)
                {
                    #region lock algorithm binding cr
                    this._prevEncodeAlgorithms.Clear();
                    foreach (var algorithm in this._currEncodeAlgorithms)
                    {
                        this._prevEncodeAlgorithms.Add(algorithm);
                    }

                    this._currEncodeAlgorithms.Clear();
                    foreach (var algorithm in midiConvertResult.ConvertedMidiInfo.UsedVoiceEncodingAlgorithm)
                    {
                        if (algorithm == Nyquest.Core.VoiceEncodingAlgorithm.ADPCM5)
                        {
                            this._currEncodeAlgorithms.Add(EncodeAlgorithm.ADPCM5);
                        }
                        else if (algorithm == Nyquest.Core.VoiceEncodingAlgorithm.MuLaw)
                        {
                            this._currEncodeAlgorithms.Add(EncodeAlgorithm.M_LAW);
                        }
                        else if (algorithm == Nyquest.Core.VoiceEncodingAlgorithm.PCM)
                        {
                            this._currEncodeAlgorithms.Add(EncodeAlgorithm.PCM);
                        }
                        else if (algorithm == Nyquest.Core.VoiceEncodingAlgorithm.PCM8)
                        {
                            this._currEncodeAlgorithms.Add(EncodeAlgorithm.PCM8);
                        }
                    }

                    // cpu load fail
                    var cpuLoad = false;
                    // Any message flagged as CPU loading stops the job. midiOption.xml and the
                    // demo directory are removed, and the raw conversion result is left in
                    // e.Result.
                    foreach (var err in midiConvertResult.Message)
                    {
                        if (err.IsCpuLoading)
                        {
                            cpuLoad = true;
                            break;
                        }
                    }
                    if (cpuLoad)
                    {
                        if (File.Exists(midiOptionXmlFilePath))
                        {
                            File.Delete(midiOptionXmlFilePath);
                        }
                        e.Result = midiConvertResult;
                        if (demoDirectory != string.Empty && Directory.Exists(demoDirectory))
                        {
                            IOUtils.SafeDeleteDirectory(demoDirectory);
                        }
                        return;
                    }
                }
                else
                {
                    // Non-NX1 projects do not track encode algorithms, so both lists are emptied.
                    this._prevEncodeAlgorithms.Clear();
                    this._currEncodeAlgorithms.Clear();
                }
                #endregion

                var time5 = DateTime.Now;
                var time_1 = (time5 - time4).TotalSeconds;

                // Adds the converter's recorded share to the 20 reached so far. For example, a
                // share of 15 reports 35, and a fractional share is truncated by the cast.
                this._downloadProcessPercentage = (int)(this._downloadProcessPercentage + this._midiConverterProcessPercentage);
                this._downloadBackgroundWorker.ReportProgress(this._downloadProcessPercentage);

                //清理重复音头
                qmdFilePath = this.ReduceIdbFileSizeAfterConverted(
                    this._currentProject.CurrentIdbFile.FilePath,
                    midiConvertResult);
                // The returned .qmd path sits in a working directory that is deleted once the
                // final .qmd has been generated below.
                GC.Collect();

                var time6 = DateTime.Now;
                var time_2 = (time6 - time5).TotalSeconds;
            }
            catch (Exception ex)
            {
                // If conversion already returned a result, the exception came from a later step
                // and its own text is kept. Otherwise the converter itself threw, and message 53
                // is added once in place of the exception text.
                var exMsg = ex.Message;
                var idbOverflowMsg = MessageService.GetMessage(53);
                if (midiConvertResult != null)
                {
                    errorMessages.Add(exMsg);
                }
                else if (!errorMessages.Contains(idbOverflowMsg))
                {
                    errorMessages.Add(idbOverflowMsg);
                }
            }

            // A missing result or any collected error ends the job. The partial result and the
            // messages are wrapped together so the caller can show both.
            if (midiConvertResult == null || errorMessages.Count > 0)
            {
                if (demoDirectory != string.Empty && Directory.Exists(demoDirectory))
                {
                    IOUtils.SafeDeleteDirectory(demoDirectory);
                }
                QMidiDownloadResult qDownloadResult = new QMidiDownloadResult();
                qDownloadResult.MidiConvertResult = midiConvertResult;
                qDownloadResult.ErrorMessages = errorMessages;

                e.Result = qDownloadResult;

                if (File.Exists(midiOptionXmlFilePath))
                {
                    File.Delete(midiOptionXmlFilePath);
                }
                return;
            }

            // Only warnings allow the job to go on. Any non-warning message returns the raw result
            // after the same cleanup.
            if (midiConvertResult.Message.Any(error => !error.IsWarning))
            {
                e.Result = midiConvertResult;

                if (demoDirectory != string.Empty && Directory.Exists(demoDirectory))
                {
                    IOUtils.SafeDeleteDirectory(demoDirectory);
                }

                if (File.Exists(midiOptionXmlFilePath))
                {
                    File.Delete(midiOptionXmlFilePath);
                }

                return;
            }
            #endregion

            var time7 = DateTime.Now;

            #region Qmd 檔案 配置 存檔
            // The demo .qmd is named after the project file and placed in the project folder; a
            // project file song.x gives song.qmd next to it.
            var qmdFileName = Path.GetFileNameWithoutExtension(this._currentProject.FilePath) + ".qmd";
            var demoQmdFilePath = Path.Combine(projectDirectory, qmdFileName);

            // 控制是否要使用新的指令生成Qmp：Qmp情況有兩種：1.NX1 ADPCM + SPI + PCM8、2.5+ Lite MIDI + ADPCM
            var currentUseSpi = false;
            var currentUseQmpSpiFlashCMD = false;
            if (this._currentProject.DemoSettings.Current is Nx1DemoSetting)
            {
                // currentUseSpi becomes true at the first sub-patch whose head or tail audio is
                // PCM8. The outer check exits the patch loop as soon as it is set.
                foreach (var ptch in midiConvertResult.UsedPatches)
                {
                    foreach (var snd in ptch.SubPatches)
                    {
                        if (snd.HeadAudioSourceEncodeMode == Nyquest.Core.VoiceEncodingAlgorithm.PCM8 ||
                            snd.TailAudioSourceEncodeMode == Nyquest.Core.VoiceEncodingAlgorithm.PCM8)
                        {
                            currentUseSpi = true;
                            break;
                        }
                    }
                    if (currentUseSpi)
                    {
                        break;
                    }
                }
            }
            else
            {
                // Only a Ny5Plus setting of Lite type turns on the flash-command flag. Any other
                // setting leaves both flags false.
                var ny5PlusDemoSetting = this._currentProject.DemoSettings.Current as Ny5PlusDemoSetting;
                if (ny5PlusDemoSetting != null && ny5PlusDemoSetting.Type == ProjectType.Lite)
                {
                    currentUseQmpSpiFlashCMD = true;
                }
            }
            // Combines the demo files, the converted .qmd and midiOption.xml into the
            // project-folder .qmd, following the two flags.
            GenerateQmdFile(demoFilePaths, qmdFilePath, midiOptionXmlFilePath, demoQmdFilePath, currentUseSpi, currentUseQmpSpiFlashCMD);

            // Removes the working directory that held the intermediate .qmd returned by the
            // cleanup step above.
            IOUtils.SafeDeleteDirectory(Path.GetDirectoryName(qmdFilePath));
            GC.Collect();
            #endregion

            var time8 = DateTime.Now;
            var time_3 = (time8 - time7).TotalSeconds;

            this._downloadProcessPercentage = 40;
            this._downloadBackgroundWorker.ReportProgress(this._downloadProcessPercentage);

            #region 生存Qc 檔案 處理器

            var qcFilePath = string.Empty;
            var spiFilePath = string.Empty;
            var tempSpiFilePath = string.Empty;
            var qs = this._currentProject.DemoSettings.Current as Nx1DemoSetting;
            if (qs != null)
            {   // nx project
                // PCM8 data on SPI flash needs SPI encoder main version 2.02 or later. An older
                // version only adds message 1047, and processing continues.
                if (currentUseSpi && qs.DataStorage == DataStorage.SpiFlash)
                {
                    IToolInfo info = ToolInfoManager.GetInfo(ToolId.SpiEncoder);
                    if (info != null && Convert.ToDouble(info.Version.MainVersion) < 2.02)
                    {
                        var args = new string[] { "SPI_Encoder" };
                        var msg = MessageService.GetMessage(1047, args);
                        if (!errorMessages.Contains(msg))
                        {
                            errorMessages.Add(msg);
                        }
                    }
                }

                // nxsetting
                var storage = qs.DataStorage;

                if (storage == DataStorage.SpiFlash)
                {
                    #region spi
                    
                    // The API object is disposed when this block ends. Each listed load code other
                    // than OK adds one de-duplicated message, and any unlisted code adds nothing
                    // and leaves qcFilePath empty.
                    using (var domainApi = new DomainApi())
                    {
                        var time11 = DateTime.Now;
                        var code = domainApi.Load(null);
                        var time12 = DateTime.Now;
                        var time_7 = (time12 - time11).TotalSeconds;
                        switch (code)
                        {
                            case LoadErrorCode.OK:

                                #region 生存spi檔案
                                var apiLevel = domainApi.GetApiLevel();
                                var supportFunctions = domainApi.GetSupportFunction();
                                // An API level below 6, or a missing demo-project function, adds
                                // message 1047 and leaves the switch with qcFilePath still empty,
                                // which sends control to the empty-path branch further down.
                                if (apiLevel < 6 || !supportFunctions.Contains(ToolFunction.GenerateQMIDIDemoProjectFile))
                                {
                                    var args = new string[] { "SPI_Encoder" };
                                    var msg = MessageService.GetMessage(1047, args);
                                    if (!errorMessages.Contains(msg))
                                    {
                                        errorMessages.Add(msg);
                                    }
                                    break;
                                }
                                var qmpName = Path.ChangeExtension(demoQmdFilePath, ".spiprj");
                                // Writes an .spiprj next to the .qmd. If this returns false,
                                // control falls through to the plain .qc generation after this
                                // block, which still refers to that .spiprj path.
                                var generateResult = domainApi.GenerateQMIDIDemoProjectFile(demoQmdFilePath, qmpName, ChipFamily.NX1);
                                if (generateResult)
                                {
                                    // Converts the clock in Hz to whole MHz, for example
                                    // 32,000,000 Hz becomes 32. numOfData is 4 for Quad access and
                                    // 1 for any other mode.
                                    var cpuClk2HzValue = (byte)(qs.HighClockFrequency / 1000000.0);       // get current setting
                                    var numOfData = (byte)((qs.SpiAccessMode == SpiAccessMode.Quad) ? 4 : 1);
                                    var spiMode = (qs.SpiAccessMode == SpiAccessMode.Quad) ? Nyquest.Core.SpiAccessMode.Quad : Nyquest.Core.SpiAccessMode.Single;
                                    var spiVersionOn = false;

                                    // 重新生成 midiOption.xml (先生一個再刪掉讀取)
                                    var textProvider = new FileOutputStreamProvider(Path.GetDirectoryName(midiOptionXmlFilePath));

                                    // A fresh midiOption file is generated for the chosen mask ROM
                                    // with the SPI mode, read into memory, and then deleted from
                                    // disk. midiOptionData stays null if the file was not written.
                                    var maskId = GetMaskRomId(qs.Nx1IcBody);
                                    var maskrom = MaskRomManager.GetBody(maskId);
                                    MidiConfigService.GenerateMidiConfigData(textProvider, maskrom, cpuClk2HzValue, false, true, false, spiMode, MidiFormatVersion.V200);

                                    byte[] midiOptionData = null;
                                    if (File.Exists(textProvider.FilePath))
                                    {
                                        midiOptionData = File.ReadAllBytes(textProvider.FilePath);
                                    }
                                    
                                    // delete midiOption file
                                    if (File.Exists(textProvider.FilePath))
                                    {
                                        File.Delete(textProvider.FilePath);
                                    }


                                    // A copy of the .spiprj is made in the application temp
                                    // folder; it is copied back over the project-folder file at
                                    // the end of the method.
                                    var tempDirPath = AppUtility.GetTempDirectory();
                                    var fileName = Path.GetFileName(qmpName);
                                    tempSpiFilePath = Path.Combine(tempDirPath, fileName);

                                    if (!Directory.Exists(tempDirPath))
                                    {
                                        Directory.CreateDirectory(tempDirPath);
                                    }

                                    // 複製檔案到temp資料夾（生成改檔會導致qcFile誤判為idlang檔案）
                                    File.Copy(qmpName, tempSpiFilePath, true);
                                    
                                    // The temp copy gets the clock and data-width options without
                                    // midiOption data, while the project-folder .spiprj also
                                    // receives the regenerated midiOption bytes.
                                    domainApi.ChangeMIDIOption(tempSpiFilePath, cpuClk2HzValue, numOfData, spiVersionOn, null);
                                    domainApi.ChangeMIDIOption(qmpName, cpuClk2HzValue, numOfData, spiVersionOn, midiOptionData);

                                    // The .qc sits beside the project file and refers to the demo
                                    // .qmd and the .spiprj.
                                    qcFilePath = Path.ChangeExtension(this._currentProject.FilePath, ".qc");
                                    QcFile.GenerateNx1DemoQcFile(qcFilePath, demoQmdFilePath, this._currentProject, qmpName);

                                    break;

                                }

                                // Reached when .spiprj generation returned false; the .qc is still
                                // written with the same .spiprj path.
                                qcFilePath = Path.ChangeExtension(this._currentProject.FilePath, ".qc");
                                QcFile.GenerateNx1DemoQcFile(qcFilePath, demoQmdFilePath, this._currentProject, qmpName);
                                
                                break;
                                
                                #endregion

                            // error
                            case LoadErrorCode.TargetNotFound:
                                {
                                    var msg = MessageService.GetMessage(37);
                                    if (!errorMessages.Contains(msg))
                                    {
                                        errorMessages.Add(msg);
                                    }
                                }
                                break;
                            case LoadErrorCode.LicenseNotEnough:
                                {
                                    var args = new string[] { "SPI_Encoder" };
                                    var msg = MessageService.GetMessage(1047, args);
                                    if (!errorMessages.Contains(msg))
                                    {
                                        errorMessages.Add(msg);
                                    }
                                }
                                break;
                            case LoadErrorCode.UserBreak:
                                {
                                    var msg = MessageService.GetMessage(48);
                                    if (!errorMessages.Contains(msg))
                                    {
                                        errorMessages.Add(msg);
                                    }
                                }
                                break;
                        }
                    }
                    #endregion
                }
                else
                {
                    // other storage
                    qcFilePath = Path.ChangeExtension(this._currentProject.FilePath, ".qc");
                    // For NX1 storage other than SPI flash, no .spiprj is generated here, but the
                    // .qc still refers to the path it would have.
                    var generatedSpiFilePath = Path.ChangeExtension(demoQmdFilePath, ".spiprj");
                    QcFile.GenerateNx1DemoQcFile(qcFilePath, demoQmdFilePath, this._currentProject, generatedSpiFilePath);
                }

            }
            else
            {   // ny5+ project
                // Ny5+ projects get a .qc without an SPI project reference.
                qcFilePath = Path.ChangeExtension(this._currentProject.FilePath, ".qc");
                QcFile.GenerateDemoQcFile(qcFilePath, demoQmdFilePath, this._currentProject);

                // 處理prj file版本問題
                var ny5PlusDemoSetting = this._currentProject.DemoSettings.Current as Ny5PlusDemoSetting;
                if (ny5PlusDemoSetting != null && ny5PlusDemoSetting.Type == ProjectType.Lite)
                {
                    // ny5 Q-Code.7.1
                    IToolInfo info = ToolInfoManager.GetInfo(ToolId.NyquestProjectBuilder);
                    if (info == null)
                    {
                        info = ToolInfoManager.GetInfo(ToolId.QCode);
                    }

                    if (info != null && Convert.ToDouble(info.Version.MainVersion) < 7.1)
                    {
                        var args = new string[] { "Q-Code" };
                        var msg = MessageService.GetMessage(1047, args);
                        if (!errorMessages.Contains(msg))
                        {
                            errorMessages.Add(msg);
                        }
                    }

                }
            }

            // This result object is filled and assigned to e.Result only after all later steps
            // have run.
            QMidiDownloadResult qDownloadResult2 = new QMidiDownloadResult();

            // qcFilePath is empty only when the SPI-flash branch failed to load the API or stopped
            // early. A .qc is then generated if none exists yet, but no build is run on this path.
            if (qcFilePath == string.Empty)
            {
                var qcFile = Path.ChangeExtension(this._currentProject.FilePath, ".qc");
                if (!File.Exists(qcFile))
                {
                    if (this._currentProject.DemoSettings.Current is Nx1DemoSetting)
                    {
                        var generatedSpiFilePath = Path.ChangeExtension(demoQmdFilePath, ".spiprj");
                        QcFile.GenerateNx1DemoQcFile(qcFile, demoQmdFilePath, this._currentProject, generatedSpiFilePath);
                    }
                    else
                    {
                        QcFile.GenerateDemoQcFile(qcFile, demoQmdFilePath, this._currentProject);
                    }
                    
                }
                // Path.ChangeExtension adds the dot itself, so "bin" gives the same .bin path as
                // ".bin".
                var qcspiPath = Path.ChangeExtension(this._currentProject.FilePath, "bin");

                // 我們可以另外獨立add一支binfile修改的程式 不需要跟q-code連結 用nyquest.bin.dll裡的function就好
                if (File.Exists(qcspiPath) && File.Exists(spiFilePath))
                {
                    var qcspiSPIPath = demoQmdFilePath.Replace(".qmd", "_SPI.bin");
                    BinFileManager.ExportRawDataSPIBinFile(spiFilePath, qcspiSPIPath);
                    var htmlpath = spiFilePath.Replace(".bin", ".htm");
                    Nyquest.Bin.Html.HtmlManager.GenerateHtml(spiFilePath, htmlpath, null);

                    var qcpackage_path = qcspiPath.Replace(".bin", "_Pack.bin");
                    var time13 = DateTime.Now;
                    if (!BinFileManager.BinFileSPIDataChange(qcspiPath, spiFilePath, qcpackage_path))
                    {
                        var msg = MessageService.GetMessage(49);
                        if (!errorMessages.Contains(msg))
                        {
                            errorMessages.Add(msg);
                        }
                    }
                    var time14 = DateTime.Now;
                    var time_8 = (time14 - time13).TotalSeconds;
                }
            }
            else if (File.Exists(qcFilePath))
            {
                var time9 = DateTime.Now;

                // With no project builder installed, message 1008 is added and the build is
                // skipped, so the missing-.bin checks below do not run either.
                IToolInfo info = ToolInfoManager.GetInfo(ToolId.NyquestProjectBuilder);
                if (info == null)
                {
                    var args = new string[] { "Q-Code" };
                    var msg = MessageService.GetMessage(1008, args);
                    if (!errorMessages.Contains(msg))
                    {
                        errorMessages.Add(msg);
                    }
                }
                else
                {
                    var qcVersion = Convert.ToDouble(info.Version.MainVersion);

                    // NX1 projects need Q-Code 6.9 or later, and NX1 projects using PCM8 need 7.6
                    // or later. These checks only add messages, and the build is still attempted.
                    if (qcVersion < 6.9 &&
                        this._currentProject.DemoSettings.Current is Nx1DemoSetting)
                    {
                        // need Q-Code 6.9
                        var args = new string[] { "Q-Code" };
                        var msg = MessageService.GetMessage(1047, args);
                        if (!errorMessages.Contains(msg))
                        {
                            errorMessages.Add(msg);
                        }
                    }

                    if (currentUseSpi &&
                        qcVersion < 7.6 &&
                        this._currentProject.DemoSettings.Current is Nx1DemoSetting)
                    {
                        var args = new string[] { "Q-Code" };
                        var msg = MessageService.GetMessage(1047, args);
                        if (!errorMessages.Contains(msg))
                        {
                            errorMessages.Add(msg);
                        }
                    }

                    // The expected output is named after the project. The NX13FM54A body adds
                    // "_Pack", so song gives song_Pack.bin.
                    var nxPackManufacturerName = Path.GetFileNameWithoutExtension(this._currentProject.FilePath);
                    var nxSetting = this._currentProject.DemoSettings.Current as Nx1DemoSetting;
                    if (nxSetting != null && nxSetting.Nx1IcBody == Nx1IcBody.NX13FM54A)
                    {
                        nxPackManufacturerName += "_Pack";
                    }

                    var binPath = Path.Combine(projectDirectory, nxPackManufacturerName + ".bin");
                    // Any old .bin is deleted so that the existence check after the build reflects
                    // this build only.
                    if (File.Exists(binPath))
                    {
                        File.Delete(binPath);
                    }

                    // Both build message fields are cleared so that only messages from this build
                    // are reported.
                    this.qCodeBuildMessage = string.Empty;
                    _qCodeBuildMessages.Clear();

                    var p = new QCodeCompilerInvokeParameter(qcFilePath) { ToolName = "Q-MIDI 4.60" };

                    if (this._currentProject.DemoSettings.Current != null && this._currentProject.DemoSettings.Current is Nx1DemoSetting)
                    {
                        // NX1 builds ask the builder to pack the SPI data.
                        p.PackSpi = true;
                    }

                    p.Message += QcConfig_Message;
                    p.ProgressChange += QcConfig_ProgressChange;

                    var time10 = DateTime.Now;

                    #region QCode API
                    // One build service is created with GetInstance and then shared through the
                    // application resources under a fixed key, so later runs reuse it. Without a
                    // running Application, message 1008 is added and no build happens.
                    if (this._qCodeBuildService == null)
                    {
                        if (Application.Current != null)
                        {
                            var resourceKey = "QCodeBuildService";
                            if (Application.Current.Resources.Contains(resourceKey))
                            {
                                this._qCodeBuildService = (QCodeBuildService)Application.Current.Resources[resourceKey];
                            }
                            else
                            {
                                var qCodeBuildService = QCodeBuildService.GetInstance(info);
                                Application.Current.Resources.Add(resourceKey, qCodeBuildService);

                                this._qCodeBuildService = qCodeBuildService;
                            }

                        }
                        else
                        {
                            var args = new string[] { "Q-Code" };
                            var msg = MessageService.GetMessage(1008, args);
                            if (!errorMessages.Contains(msg))
                            {
                                errorMessages.Add(msg);
                            }
                        }
                    }

                    // When Build returns false, every collected build message is added as it is,
                    // without the de-duplication used elsewhere.
                    if (this._qCodeBuildService != null && !this._qCodeBuildService.Build(p))

                    {
                        foreach (var msg in this._qCodeBuildMessages)
                        {
                            errorMessages.Add(msg);
                        }
                    }
                    #endregion

                    var time11 = DateTime.Now;
                    var time_5 = (time11 - time10).TotalMilliseconds;


                    // <bin name>.bin
                    if (!File.Exists(binPath))
                    {
                        // A missing .bin adds message 1 when the build left no message of its own;
                        // otherwise it adds that build message.
                        if (this.qCodeBuildMessage == string.Empty) 
                        {
                            var msg = MessageService.GetMessage(1);

                            if (!errorMessages.Contains(msg))
                            {
                                errorMessages.Add(msg);
                            }
                        }
                        else
                        {
                            errorMessages.Add(this.qCodeBuildMessage);
                        }
                    }
                   

                    // <bin name>.htm
                    var htmPath = Path.ChangeExtension(this._currentProject.FilePath, ".htm");
                    // The .htm next to the project is removed, and a failure to delete it is
                    // ignored.
                    if (File.Exists(htmPath))     // OK
                    {
                        try
                        {
                            File.Delete(htmPath);
                        }
                        catch (Exception ex)
                        {
                            var exMsg = ex.Message;
                        }
                    }
                }

                var time12 = DateTime.Now;
                var time_6 = (time12 - time9).TotalSeconds;


            }
            else
            {
                // A .qc path was set but the file does not exist.
                var msg = MessageService.GetMessage(40);

                if (!errorMessages.Contains(msg))
                {
                    errorMessages.Add(msg);
                }
            }
            #endregion


            // added annexationToolInformation
            try
            {
                // Tool information is written into the project-named .bin in place, not into the
                // "_Pack" name. Any failure here is ignored.
                var annexTarget = Path.ChangeExtension(this._currentProject.FilePath, "bin");
                if (File.Exists(annexTarget))
                {
                    BinFileManager.AnnexationToolInformation(
                        annexTarget,
                        annexTarget,
                        new string[] { "Q-MIDI 4.60 [Build 250904.00]" });
                }
            }
            catch (Exception ex)
            {
                var exMsg = ex.Message;
            }

            // since packop.exe genreating and overwritting an new file, copy it back and remove temp sub folder
            if (!string.IsNullOrEmpty(tempSpiFilePath) && File.Exists(tempSpiFilePath))
            {
                // The temp .spiprj overwrites the project-folder copy, then the temp file and its
                // whole temp directory are removed. An exception is reported only if the temp file
                // still exists afterwards.
                var fileKey = Path.GetDirectoryName(this._currentProject.FilePath);
                var fileName = Path.GetFileName(tempSpiFilePath);
                var copyPath = Path.Combine(fileKey, fileName);

                try
                {
                    File.Copy(tempSpiFilePath, copyPath, true);
                    File.Delete(tempSpiFilePath);

                    Directory.Delete(Path.GetDirectoryName(tempSpiFilePath), true);
                }
                catch (Exception ex)
                {
                    if (File.Exists(tempSpiFilePath))
                    {
                        errorMessages.Add(ex.Message);
                    }
                }
            }



            // From this point the result is always a QMidiDownloadResult, even when messages were
            // collected.
            qDownloadResult2.MidiConvertResult = midiConvertResult;
            qDownloadResult2.ErrorMessages = errorMessages;

            e.Result = qDownloadResult2;

            this._downloadProcessPercentage = 100;
            this._downloadBackgroundWorker.ReportProgress(this._downloadProcessPercentage);

            var time15 = DateTime.Now;

            var totalSec = (time15 - time1).TotalSeconds;


            if (config != null)
            {
                // Removing a new delegate instance works because delegates with the same target
                // and method compare equal.
                config.ProgressChange -= new EventHandler<ProgressChangedEventArgs>(Config_ProgressChange);
            }

            // The demo directory and midiOption.xml are deleted here as on the early exits.
            if (demoDirectory != string.Empty && Directory.Exists(demoDirectory))
            {
                IOUtils.SafeDeleteDirectory(demoDirectory);
            }

            if (File.Exists(midiOptionXmlFilePath))
            {
                File.Delete(midiOptionXmlFilePath);
            }

            GC.Collect();
        }

        /// <summary>
        /// 下载文件的进度改变。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void DownloadBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Passes the worker's percentage, and its user state as text when present, to
            // ProcessValueChanged subscribers; nothing happens when there are none.
            if (this.ProcessValueChanged != null)
            {
                var args = new ProcessEventArgs
                {
                    Value = e.ProgressPercentage,
                };

                // The reports in the download method pass no state, so for them Text keeps its
                // default value.
                if (e.UserState != null)
                {
                    args.Text = e.UserState.ToString();
                }

                this.ProcessValueChanged(this, args);
            }
        }
    }
}
