/*
 * Serves as an event hub between editor views: a sender calls a Report method, which wraps its
 * arguments in the matching event-args object and raises the event, and listeners subscribe to
 * that event. The events are instance members, so reporters and listeners reach each other only
 * through the same instance. Each Report call runs the handlers synchronously on the caller's
 * thread in subscription order, and the null-conditional invoke makes it a no-op when nobody is
 * subscribed. An exception thrown by a handler reaches the reporter and skips the handlers after
 * it.
 */
using System;
using System.Collections.Generic;

namespace Q_Midi.Service
{
    /// <summary>
    /// Several events share one args type and each Report method fills only the property it needs,
    /// so a handler must read the property that its own Report method sets.
    /// </summary>
    public class CommunicatingService
    {
        /// <summary>
        /// 数据变化 发生在修改bin文件的时候
        /// </summary>
        public event EventHandler ContentChanged;
        /// <summary>
        /// 清空数据
        /// </summary>
        public event EventHandler ClearAll;
        /// <summary>
        /// 页面2列表大小变化
        /// </summary>
        public event EventHandler<ColumnSizeChangedEventArgs> MainFormColumn2SizeChanged;
        /// <summary>
        /// 报错
        /// </summary>
        public event EventHandler<ReportErrorEventArgs> ReportError;
        /// <summary>
        /// 错误递归乐器
        /// </summary>
        public event EventHandler<EditInstrumentEventArgs> ErrorInstrument;
        /// <summary>
        /// 编辑打击乐组
        /// </summary>
        public event EventHandler<EditPercussionEventArgs> EditPercusstions;
        /// <summary>
        /// 编辑乐器
        /// </summary>
        public event EventHandler<EditInstrumentEventArgs> EditInstrument;
        /// <summary>
        /// 编辑打击乐器
        /// </summary>
        public event EventHandler<EditPercussionEventArgs> EditPercussion;
        /// <summary>
        /// 编辑音高
        /// </summary>
        public event EventHandler<EditPitchSectionEventArgs> EditPitchSection;
        /// <summary>
        /// 编辑音色
        /// </summary>
        public event EventHandler<EditTimbreEventArgs> EditTimbre;
        /// <summary>
        /// 合并idb文件
        /// </summary>
        public event EventHandler<IdbFileEventArgs> IdbFileMerged;
        /// <summary>
        /// 选中概要中的某一个音阶 在试听的时候选中
        /// </summary>
        public event EventHandler<EditPitchSectionEventArgs> SelectPitchSectionByInstrumentPreview;

        /// <summary>
        /// 选中概要中的某一个音阶 通过钢琴键盘选中
        /// </summary>
        public event EventHandler<EditPitchSectionEventArgs> SelectPitchSectionByPianoPitchEditor;
        /// <summary>
        /// 移动音阶
        /// </summary>
        public event EventHandler<EditInstrumentEventArgs> PitchSectionMoved;
        /// <summary>
        /// 乐器是否启用编码
        /// </summary>
        public event EventHandler SetAllInstrumentsEncodeChanged;
        /// <summary>
        /// 载入mid文件
        /// </summary>
        public event EventHandler<MidiFileEventArgs> OpenMidFile;

        /// <summary>
        /// 停止播放编辑界面的wav
        /// </summary>
        public event EventHandler StopPlay;
        /// <summary>
        /// 编辑音乐 wav编辑器
        /// </summary>
        public event EventHandler<EditWavFileEventArgs> WavInfoChanged;
        /// <summary>
        /// 代理模式
        /// </summary>
        public event EventHandler<AgentModeEventArgs> AgentMode;
        /// <summary>
        /// 工程师模式
        /// </summary>
        public event EventHandler<EngineerModeEventArgs> EngineerMode;
        /// <summary>
        /// wav指针点击
        /// </summary>
        public event EventHandler WavEditorGetFocus;
        /// <summary>
        /// Synthesize指针点击
        /// </summary>
        public event EventHandler SynthesizeEditorGetFocus;
        /// <summary>
        /// Adsr数据产生变化
        /// </summary>
        public event EventHandler<EditPitchSectionEventArgs> AdsrEnvFileNodesChanged;

        /// <summary>
        /// 语言模式变化
        /// </summary>
        public event EventHandler<LanguageEventArgs> LanguageChanged;
        /// <summary>
        /// 刷新build的信息
        /// </summary>
        public event EventHandler<EditSubptachEventArgs> RaiseRefreshBuildInfo;

        /// <summary>
        /// 刷新乐器的信息
        /// </summary>
        public event EventHandler<EditSubptachEventArgs> RaiseRefreshInstrumentInfo;

        /// <summary>
        /// 循环区域
        /// </summary>
        public event EventHandler<EditSubptachEventArgs> SubpatchLoopRangeChanged;
        /// <summary>
        ///  合成数组
        /// </summary>
        public event EventHandler<EditSubptachEventArgs> SubpatchSynthesizeSamplesChanged;
        /// <summary>
        /// 传输报表消息
        /// </summary>
        /// <param name="messages"></param>
        public void ReportMessages(List<Message> messages)
        {
            // The list is passed on as it is, so every handler sees the same list object.
            ReportErrorEventArgs reportEventArgs= new ReportErrorEventArgs() { Messages = messages };
            ReportError?.Invoke(this, reportEventArgs);
        }
        /// <summary>
        /// wav编辑变化
        /// </summary>
        /// <param name="wavFile"></param>
        public void ReportWavInfoChanged(WavFile wavFile)
        {
            // The wav file is passed by reference, so handlers see the caller's object and any
            // changes made to it.
            EditWavFileEventArgs e = new EditWavFileEventArgs() { EditWavFile = wavFile };
            WavInfoChanged?.Invoke(this, e);
        }
        /// <summary>
        /// 清空数据
        /// </summary>
        public void ReportClearAll()
        {        
            // Plain EventHandler events here are raised with null rather than EventArgs.Empty, so
            // a ClearAll handler must not dereference its args.
            ClearAll?.Invoke(this, null);
        }
        /// <summary>
        /// 报告错误乐器
        /// </summary>
        public void ReportErrorInstrument(Instrument instrument)
        {
            // ErrorInstrument shares its args type with EditInstrument; only the instrument is set
            // here and PitchSections keeps its default.
            EditInstrumentEventArgs e = new EditInstrumentEventArgs() { EditInstrument = instrument };
            ErrorInstrument?.Invoke(this, e);
        }
        /// <summary>
        /// 内容变化
        /// </summary>
        public void ReportContentChanged()
        {
            // Handlers receive null args; only the sender, this instance, is passed.
            ContentChanged?.Invoke(this, null);
        }
        /// <summary>
        ///wave画布点击
        /// </summary>
        public void ReportWavEditorGetFocus()
        {
            // Carries no data; handlers get null args, as with the matching synthesize-canvas
            // report below.
            WavEditorGetFocus?.Invoke(this, null);
        }
        /// <summary>
        /// 合成画布点击
        /// </summary>
        public void ReportSynthesizeEditorGetFocus()
        {
            // Handlers receive null args.
            SynthesizeEditorGetFocus?.Invoke(this, null);
        }
        /// <summary>
        /// 编辑DR组
        /// </summary>
        public void ReportEditPercusstions(List<Percussion> percussions)
        {
            // EditPercusstions and EditPercussion share one args type: this report fills only the
            // EditPercussions list, and the next report fills only the single EditPercussion
            // property.
            EditPercussionEventArgs e = new EditPercussionEventArgs() { EditPercussions = percussions };
            EditPercusstions?.Invoke(this, e);
        }
        /// <summary>
        /// 编辑乐器
        /// </summary>
        public void ReportEditInstrument(Instrument instrument)
        {
            // Same args type as ErrorInstrument; only the instrument is set.
            EditInstrumentEventArgs e = new EditInstrumentEventArgs() { EditInstrument = instrument };
            EditInstrument?.Invoke(this, e);
        }
        /// <summary>
        /// 编辑DR
        /// </summary>
        public void ReportEditPercussion(Percussion percussion)
        {
            EditPercussionEventArgs e = new EditPercussionEventArgs() { EditPercussion = percussion };
            EditPercussion?.Invoke(this, e);
        }
        /// <summary>
        /// 编辑音高
        /// </summary>
        public void ReportEditPitchSection(PitchSection pitchSection)
        {
            // EditPitchSectionEventArgs is shared by four events: EditPitchSection, the two
            // selection events and AdsrEnvFileNodesChanged, and handlers tell them apart only by
            // the event they subscribed to.
            EditPitchSectionEventArgs e = new EditPitchSectionEventArgs() { EditPitchSection = pitchSection };
            EditPitchSection?.Invoke(this, e);
        }
        /// <summary>
        /// 编辑音色
        /// </summary>
        public void ReportEditTimbre(Timbre timbre)
        {
            EditTimbreEventArgs e = new EditTimbreEventArgs() { EditTimbre = timbre };
            EditTimbre?.Invoke(this, e);
        }
        /// <summary>
        /// 合并idb成功
        /// </summary>
        /// <param name="idbFile"></param>
        public void ReportIdbFileMerged(IdbFile idbFile)
        {
            // Handlers receive the merged IdbFile object itself.
            IdbFileEventArgs e = new IdbFileEventArgs() { IdbFile = idbFile };
            IdbFileMerged?.Invoke(this, e);
        }
        /// <summary>
        /// 停止播放
        /// </summary>
        public void ReportStopPlay()
        {
            // Handlers receive null args.
            StopPlay?.Invoke(this, null);
        }
        /// <summary>
        /// 代理模式
        /// </summary>
        /// <param name="agentMode"></param>
        public void ReportAgentMode(bool agentMode)
        {
            // Both true and false raise the event, so handlers learn of the mode being switched
            // off as well as on.
            AgentModeEventArgs e = new AgentModeEventArgs() { AgentMode = agentMode };
            AgentMode?.Invoke(this, e);
        }
        /// <summary>
        /// 工程师模式
        /// </summary>
        /// <param name="engineerMode"></param>
        public void ReportEngineerMode(bool engineerMode)
        {
            // Like the agent report, both values raise the event.
            EngineerModeEventArgs e = new EngineerModeEventArgs() { EngineerMode = engineerMode };
            EngineerMode?.Invoke(this, e);
        }
        /// <summary>
        /// 载入mid文件
        /// </summary>
        /// <param name="midFile"></param>
        public void ReportOpenMidFile(MidFile midFile)
        {
            MidiFileEventArgs e = new MidiFileEventArgs() { MidFile= midFile };
            OpenMidFile?.Invoke(this, e);
        }

        /// <summary>
        /// 报告页面参数变化
        /// </summary>
        /// <param name="offset"></param>
        public void ReportMainFormColumn2SizeChanged(double offset)
        {
            // The offset is passed on unchanged; handlers decide how to apply it.
            ColumnSizeChangedEventArgs e = new ColumnSizeChangedEventArgs() {Offset=offset };
            MainFormColumn2SizeChanged?.Invoke(this, e);
        }
        /// <summary>
        /// 选中概要中的某一个音阶 在试听的时候选中
        /// </summary>
        /// <param name="pitchSection"></param>
        public void ReportSelectPitchSectionByInstrumentPreview(PitchSection pitchSection)
        {
            // This and the next report raise different events for the same kind of selection, so a
            // listener knows from the event alone whether the preview or the piano pitch editor
            // chose the section.
            EditPitchSectionEventArgs e = new EditPitchSectionEventArgs() { EditPitchSection = pitchSection };
            SelectPitchSectionByInstrumentPreview?.Invoke(this, e);
        }

        /// <summary>
        /// 选中概要中的某一个音阶 通过钢琴键盘选中
        /// </summary>
        /// <param name="pitchSection"></param>
        public void ReportSelectPitchSectionByPianoPitchEditor(PitchSection pitchSection)
        {
            EditPitchSectionEventArgs e = new EditPitchSectionEventArgs() { EditPitchSection = pitchSection };
            SelectPitchSectionByPianoPitchEditor?.Invoke(this, e);
        }
        /// <summary>
        /// 移动音阶
        /// </summary>
        /// <param name="instrument"></param>
        /// <param name="pitchSections"></param>
        public void ReportPitchSectionMoved(Instrument instrument, List<PitchSection> pitchSections)
        {
            // The only report that fills PitchSections in EditInstrumentEventArgs, together with
            // the instrument.
            EditInstrumentEventArgs e = new EditInstrumentEventArgs() { EditInstrument =instrument,PitchSections= pitchSections};
            PitchSectionMoved?.Invoke(this, e);
        }
        /// <summary>
        /// 乐器是否启用编码
        /// </summary>
        public void ReportSetAllInstrumentsEncodeChanged()
        {
            // Handlers receive null args.
            SetAllInstrumentsEncodeChanged?.Invoke(this, null);
        }
        /// <summary>
        /// Adsr数据发生变化
        /// </summary>
        public void ReportPitchSectionEnvFileNodesChanged(PitchSection pitchSection)
        {
            // Raises AdsrEnvFileNodesChanged; no event with this method's own name exists.
            EditPitchSectionEventArgs e = new EditPitchSectionEventArgs() { EditPitchSection = pitchSection };
            AdsrEnvFileNodesChanged?.Invoke(this, e);
        }
        /// <summary>
        /// 语言模式变化
        /// </summary>
        /// <param name="type"></param>
        public void ReportLanguageChanged(LanguageType type)
        {
            LanguageEventArgs e = new LanguageEventArgs() { Type = type };
            LanguageChanged?.Invoke(this, e);
        }
        /// <summary>
        /// 刷新Build的信息
        /// </summary>
        public void ReportRefreshBuildInfo()
        {
            // RaiseRefreshBuildInfo and RaiseRefreshInstrumentInfo are declared with
            // EditSubptachEventArgs but raised with null, so their handlers get no args object.
            RaiseRefreshBuildInfo?.Invoke(this, null);
        }

        /// <summary>
        /// 刷新Instrument的信息
        /// </summary>
        public void ReportRefreshInstrumentInfo()
        {           
            // Handlers receive null args.
            RaiseRefreshInstrumentInfo?.Invoke(this, null);
        }

        /// <summary>
        /// 循环区域变化
        /// </summary>
        /// <param name="loopRange"></param>
        public void ReportSubpatchLoopRangeChanged(Range loopRange)
        {
            // Each subpatch report sets one field: LoopRange here and SynthesizeSamples in the
            // next, while the other keeps its default.
            EditSubptachEventArgs e = new EditSubptachEventArgs() { LoopRange= loopRange };
            SubpatchLoopRangeChanged?.Invoke(this, e);
        }
        /// <summary>
        /// 合成区域变化
        /// </summary>
        /// <param name="synthesizeSamples"></param>
        public void ReportSubpatchSynthesizeSamplesChanged(List<int> synthesizeSamples)
        {
            // The sample list is passed by reference, so all handlers share the caller's list.
            EditSubptachEventArgs e = new EditSubptachEventArgs() { SynthesizeSamples = synthesizeSamples };
            SubpatchSynthesizeSamplesChanged?.Invoke(this, e);
        }
    }
}
