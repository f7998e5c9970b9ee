/*
 * Fills a table of patch details each time the project service reports a finished build, and
 * exposes that table as a DataView that a window can bind to. The constructor subscribes to the
 * service's ProjectBuilded event and builds thirteen read-only string columns. On each event the
 * handler clears the rows and reorders the result's used patches, putting non-percussion patches
 * first by ascending Id and then percussion patches by ascending Id, and writes that order back
 * into the result's own list. It then adds one row per percussion patch, taken from its first
 * sub-patch, and one row per sub-patch of every other patch. The ROM size columns show halved byte
 * counts, and the time column is derived from those halved counts.
 */
using GalaSoft.MvvmLight;
using Nyquest.Audio.Idb2;
using Nyquest.Core;
using Nyquest.MIDIConverter.Core;
using Q_Midi.Converters;
using Q_Midi.Model;
using System;
using System.Data;
using System.Linq;
using System.Windows;

namespace Q_Midi.ViewModel
{
    public class InstrumentInfoWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Event source for rebuilds. The handler is attached in the constructor, so this view
        /// model gets updates from this service only.
        /// </summary>
        QMidiProjectService _projectService;

        /// <summary>
        /// Holds the displayed rows. Columns are added once in the constructor, and rows are
        /// cleared and rebuilt on every event that carries a convert result.
        /// </summary>
        private DataTable _instrumentInfoDataTable;
        /// <summary>
        /// References to each column are kept so the handler can index rows by the column's
        /// ColumnName rather than by repeating literal names.
        /// </summary>
        private DataColumn _gmNumberColumn;
        private DataColumn _instrumentNameColumn;
        private DataColumn _sourceFileColumn;
        private DataColumn _sampleRateColumn;
        private DataColumn _basePitchColumn;
        private DataColumn _useMinPitchColumn;
        private DataColumn _useMaxPitchColumn;
        private DataColumn _synthesizeModeColumn;
        private DataColumn _qualityColumn;
        private DataColumn _headRomSizeColumn;
        private DataColumn _tailRomSizeColumn;
        private DataColumn _envRomSizeColumn;
        private DataColumn _instrumentTimeColumn;

        /// <summary>
        /// The setter always raises the change notification, even when the same DefaultView is
        /// assigned again, which is what the handler does after refilling the table.
        /// </summary>
        public DataView InstrumentInfoDataView
        {
            get { return _instrumentInfoDataView; }
            set 
            { 
                _instrumentInfoDataView = value;
                RaisePropertyChanged("InstrumentInfoDataView");
            }
        }
        DataView _instrumentInfoDataView;

        /// <summary>
        /// Comparison for List.Sort that orders patches by ascending Id, returning -1, 0 or 1.
        /// Patches with equal Ids compare as 0, and because List.Sort is not stable, their relative
        /// order after sorting is not fixed.
        /// </summary>
        private static int CompareInstrumentId(IdbFileV2Patch patch1, IdbFileV2Patch patch2)
        {
            int difLevel = 0;
            if (patch1.Id != patch2.Id)
            {
                if (patch1.Id < patch2.Id)
                {
                    difLevel = -1;
                }
                else
                {
                    difLevel = 1;
                }
            }
            return difLevel;
        }

        /// <summary>
        /// Every mode that is not listed, including any value outside the three cases, falls back
        /// to the "Head + Tail" label.
        /// </summary>
        private string ConvertSynthesizeModeToString(SourceWaveMode mode)
        {
            string info = "Head + Tail";
            switch (mode)
            {
                case SourceWaveMode.All:
                    info = "Head + Tail";
                    break;
                case SourceWaveMode.OnlyHead:
                    info = "Head Only";
                    break;
                case SourceWaveMode.OnlyTail:
                    info = "Tail Only";
                    break;
                default:
                    break;
            }
            return info;
        }

        /// <summary>
        /// Any algorithm other than ADPCM or PCM yields an empty string, so the Quality cell
        /// appears blank.
        /// </summary>
        private string ConvertAudioSourceEncodeModeToString(VoiceEncodingAlgorithm mode)
        {
            string info = string.Empty;
            if (mode == VoiceEncodingAlgorithm.ADPCM)
            {
                info = "ADPCM";
            }
            else if (mode == VoiceEncodingAlgorithm.PCM)
            {
                info = "PCM";
            }
            return info;
        }

        /// <summary>
        /// Rebuilds the table from a build result. Nothing changes when ConvertResult is null, so
        /// the previous rows stay visible.
        /// </summary>
        private void ProjectService_ProjectBuilded(object sender, ProjectEventArgs e)
        {
            if (e.ConvertResult != null)
            {
                // Rows are cleared before the ConvertInfo type check, so a result whose info is
                // not a full result leaves the table empty.
                _instrumentInfoDataTable.Rows.Clear();
                var result = e.ConvertResult;
                if (result.ConvertInfo != null && result.ConvertInfo is IMidiConvertFullResult)
                {
                    var info = result.ConvertInfo as IMidiConvertFullResult;
                    //试图使得INFO窗口里的数据排序符合逻辑（其本身的项目中已进行随机化）
                    //12.1.5 现将其内容复制并排序，而后再插入至原List
                    System.Collections.Generic.List<IdbFileV2Patch> sortedInstrument = new System.Collections.Generic.List<IdbFileV2Patch>();
                    System.Collections.Generic.List<IdbFileV2Patch> sortedPercussion = new System.Collections.Generic.List<IdbFileV2Patch>();
                    // Splits the patches into two lists so that percussion always comes after
                    // instruments, whatever order the Ids are in.
                    foreach (var patch in info.UsedPatches)
                    {
                        if (patch.IsPercussion)
                        {
                            sortedPercussion.Add(patch);
                        }
                        else
                        {
                            sortedInstrument.Add(patch);
                        }
                    }
                    sortedInstrument.Sort(CompareInstrumentId);
                    sortedPercussion.Sort(CompareInstrumentId);

                    // Rewrites the result's UsedPatches list in place, so any other code holding
                    // this result also sees the sorted order. The loop below reads from this
                    // rewritten list.
                    info.UsedPatches.Clear();
                    foreach (IdbFileV2Patch patch in sortedInstrument)
                    {
                        info.UsedPatches.Add(patch);
                    }
                    foreach (IdbFileV2Patch patch in sortedPercussion)
                    {
                        info.UsedPatches.Add(patch);
                    }


                    foreach (IdbFileV2Patch patch in info.UsedPatches)
                    {
                        // A percussion patch yields exactly one row, built from its first
                        // sub-patch. Enumerable.First throws InvalidOperationException if that
                        // patch has no sub-patches.
                        if (patch.IsPercussion) //是否为打击乐器
                        {
                            var row = _instrumentInfoDataTable.NewRow();
                            // The Id is zero-padded to three digits, for example 5 becomes "005"
                            // and 128 stays "128".
                            row[_gmNumberColumn.ColumnName] = patch.Id.ToString("D3");
                            row[_instrumentNameColumn.ColumnName] = patch.Name;
                            row[_sourceFileColumn.ColumnName] = patch.SubPatches.First().SourceFileInfo.Name;
                            // "N0" adds group separators with no decimals under the current
                            // culture, for example 44100 becomes "44,100" where the separator is a
                            // comma.
                            row[_sampleRateColumn.ColumnName] = patch.SubPatches.First().SourceFileInfo.SampleRate.ToString("N0");
                            row[_basePitchColumn.ColumnName] = PitchTable.GetPitchStringByIntFromExtendPitchTable(patch.SubPatches.First().BasePitch);
                            row[_useMinPitchColumn.ColumnName] = "-"; //鼓乐没有可用域
                            row[_useMaxPitchColumn.ColumnName] = "-";
                            row[_synthesizeModeColumn.ColumnName] = ConvertSynthesizeModeToString(patch.SubPatches.First().UsedWaveMode);
                            row[_qualityColumn.ColumnName] = ConvertAudioSourceEncodeModeToString(patch.SubPatches.First().HeadAudioSourceEncodeMode);

                            // Sizes default to "-" and are replaced only when the computed value
                            // is positive.
                            string headsize = "-";
                            string tailsize = "-";
                            string envsize = "-";
                            // The head and tail checks test the halved value, while the envelope
                            // check below tests the raw byte count.
                            if (patch.SubPatches.First().HeadWaveRomSizeByte / 2 > 0)
                            {
                                headsize = (patch.SubPatches.First().HeadWaveRomSizeByte / 2).ToString();
                            }
                            if (patch.SubPatches.First().TailWaveRomSizeByte / 2 > 0)
                            {
                                tailsize = (patch.SubPatches.First().TailWaveRomSizeByte / 2).ToString();
                            }
                            if (patch.SubPatches.First().EnvlopeRomSizeinByte > 0)
                            {
                                // The envelope is halved with 2.0f, so an odd byte count gives a
                                // fractional value, for example 3 bytes becomes "1.5".
                                envsize = (patch.SubPatches.First().EnvlopeRomSizeinByte/2.0f).ToString();
                            }
                            row[_headRomSizeColumn.ColumnName] = headsize;
                            row[_tailRomSizeColumn.ColumnName] = tailsize;
                            row[_envRomSizeColumn.ColumnName] = envsize;
                            // Sums the halved head, tail and envelope sizes, divides by 3000 and
                            // rounds to two places. For example, head 12000, tail 6000 and
                            // envelope 0 give 6000 + 3000 + 0 = 9000, and 9000 / 3000 = 3.00.
                            float timesec = (float)Math.Round((((patch.SubPatches.First().HeadWaveRomSizeByte / 2) + (patch.SubPatches.First().TailWaveRomSizeByte / 2) + (patch.SubPatches.First().EnvlopeRomSizeinByte / 2)) / 3000.0f), 2);
                            // "F2" always shows two decimals, so a rounded 3 is displayed as
                            // "3.00".
                            row[_instrumentTimeColumn.ColumnName] = timesec.ToString("F2");

                            _instrumentInfoDataTable.Rows.Add(row);
                        }
                        else
                        {
                            // A non-percussion patch yields one row per sub-patch. Each row
                            // repeats the patch's Id and name, so one GM number can appear on
                            // several rows.
                            foreach (var subPatch in patch.SubPatches)
                            {
                                var row = _instrumentInfoDataTable.NewRow();
                                row[_gmNumberColumn.ColumnName] = patch.Id.ToString("D3");
                                row[_instrumentNameColumn.ColumnName] = patch.Name;
                                row[_sourceFileColumn.ColumnName] = subPatch.SourceFileInfo.Name;
                                row[_sampleRateColumn.ColumnName] = subPatch.SourceFileInfo.SampleRate.ToString("N0");
                                row[_basePitchColumn.ColumnName] = PitchTable.GetPitchStringByIntFromExtendPitchTable(subPatch.BasePitch);
                                // The used pitch range comes from the patch and not from the
                                // sub-patch, so every row of a patch shows the same minimum and
                                // maximum.
                                row[_useMinPitchColumn.ColumnName] = PitchTable.GetPitchStringByIntFromExtendPitchTable(patch.MidiUsedPitchRange.MinPitch);
                                row[_useMaxPitchColumn.ColumnName] = PitchTable.GetPitchStringByIntFromExtendPitchTable(patch.MidiUsedPitchRange.MaxPitch);
                                row[_synthesizeModeColumn.ColumnName] = ConvertSynthesizeModeToString(subPatch.UsedWaveMode);
                                row[_qualityColumn.ColumnName] = ConvertAudioSourceEncodeModeToString(subPatch.HeadAudioSourceEncodeMode);

                                string headsize = "-";
                                string tailsize = "-";
                                string envsize = "-";
                                // Same size rules as the percussion branch, but applied to each
                                // sub-patch instead of only the first one.
                                if (subPatch.HeadWaveRomSizeByte / 2 > 0)
                                {
                                    headsize = (subPatch.HeadWaveRomSizeByte / 2).ToString();
                                }
                                if (subPatch.TailWaveRomSizeByte / 2 > 0)
                                {
                                    tailsize = (subPatch.TailWaveRomSizeByte / 2).ToString();
                                }
                                if (subPatch.EnvlopeRomSizeinByte > 0)
                                {
                                    envsize = (subPatch.EnvlopeRomSizeinByte/2.0f).ToString();
                                }
                                row[_headRomSizeColumn.ColumnName] = headsize;
                                row[_tailRomSizeColumn.ColumnName] = tailsize;
                                row[_envRomSizeColumn.ColumnName] = envsize;
                                // Same time formula as the percussion branch, computed per
                                // sub-patch, so each row's time reflects only that sub-patch's
                                // sizes.
                                float timesec = (float)Math.Round((((subPatch.HeadWaveRomSizeByte/2) + (subPatch.TailWaveRomSizeByte/2)+ (subPatch.EnvlopeRomSizeinByte/2)) / 3000.0f), 2);
                                row[_instrumentTimeColumn.ColumnName] = timesec.ToString("F2");

                                _instrumentInfoDataTable.Rows.Add(row);
                            }
                        }
                    }
                    // Reassigns the same DefaultView so that the change notification fires and
                    // bound views refresh after the rows are rebuilt.
                    InstrumentInfoDataView = _instrumentInfoDataTable.DefaultView;
                }
            }
        }

        /// <summary>
        /// Takes the service that raises build events, and prepares the empty table and its view.
        /// </summary>
        public InstrumentInfoWindowViewModel(QMidiProjectService projectService)
        {
            _projectService = projectService;
            // The handler uses the table and column fields created below, so it relies on the
            // event not being raised before this constructor returns.
            _projectService.ProjectBuilded += new EventHandler<ProjectEventArgs>(ProjectService_ProjectBuilded);

            // Every column follows the same pattern: string type, no auto-increment, not unique,
            // read-only, and a caption equal to its name. ReadOnly still allows the handler to set
            // values on a row from NewRow before Rows.Add, because the restriction applies only to
            // rows already in the table.
            _instrumentInfoDataTable = new DataTable();
            _gmNumberColumn = new DataColumn();
            _gmNumberColumn.DataType = System.Type.GetType("System.String");
            // ColumnName is the key the handler uses to write each cell, so renaming a column here
            // also changes how its cells are addressed.
            _gmNumberColumn.ColumnName = "GmNumber";
            _gmNumberColumn.AutoIncrement = false;
            _gmNumberColumn.Caption = "GmNumber";
            _gmNumberColumn.ReadOnly = true;
            _gmNumberColumn.Unique = false;
            _instrumentInfoDataTable.Columns.Add(_gmNumberColumn);

            _instrumentNameColumn = new DataColumn();
            _instrumentNameColumn.DataType = System.Type.GetType("System.String");
            _instrumentNameColumn.ColumnName = "InstrumentName";
            _instrumentNameColumn.AutoIncrement = false;
            _instrumentNameColumn.Caption = "InstrumentName";
            _instrumentNameColumn.ReadOnly = true;
            _instrumentNameColumn.Unique = false;
            _instrumentInfoDataTable.Columns.Add(_instrumentNameColumn);

            _sourceFileColumn = new DataColumn();
            _sourceFileColumn.DataType = System.Type.GetType("System.String");
            _sourceFileColumn.ColumnName = "Source";
            _sourceFileColumn.AutoIncrement = false;
            _sourceFileColumn.Caption = "Source";
            _sourceFileColumn.ReadOnly = true;
            _sourceFileColumn.Unique = false;
            _instrumentInfoDataTable.Columns.Add(_sourceFileColumn);

            _sampleRateColumn = new DataColumn();
            _sampleRateColumn.DataType = System.Type.GetType("System.String");
            _sampleRateColumn.ColumnName = "SampleRate";
            _sampleRateColumn.AutoIncrement = false;
            _sampleRateColumn.Caption = "SampleRate";
            _sampleRateColumn.ReadOnly = true;
            _sampleRateColumn.Unique = false;
            _instrumentInfoDataTable.Columns.Add(_sampleRateColumn);

            _basePitchColumn = new DataColumn();
            _basePitchColumn.DataType = System.Type.GetType("System.String");
            _basePitchColumn.ColumnName = "BasePitch";
            _basePitchColumn.AutoIncrement = false;
            _basePitchColumn.Caption = "BasePitch";
            _basePitchColumn.ReadOnly = true;
            _basePitchColumn.Unique = false;
            _instrumentInfoDataTable.Columns.Add(_basePitchColumn);

            _useMinPitchColumn = new DataColumn();
            _useMinPitchColumn.DataType = System.Type.GetType("System.String");
            _useMinPitchColumn.ColumnName = "UseMinPitch";
            _useMinPitchColumn.AutoIncrement = false;
            _useMinPitchColumn.Caption = "UseMinPitch";
            _useMinPitchColumn.ReadOnly = true;
            _useMinPitchColumn.Unique = false;
            _instrumentInfoDataTable.Columns.Add(_useMinPitchColumn);

            _useMaxPitchColumn = new DataColumn();
            _useMaxPitchColumn.DataType = System.Type.GetType("System.String");
            _useMaxPitchColumn.ColumnName = "UseMaxPitch";
            _useMaxPitchColumn.AutoIncrement = false;
            _useMaxPitchColumn.Caption = "UseMaxPitch";
            _useMaxPitchColumn.ReadOnly = true;
            _useMaxPitchColumn.Unique = false;
            _instrumentInfoDataTable.Columns.Add(_useMaxPitchColumn);

            _synthesizeModeColumn = new DataColumn();
            _synthesizeModeColumn.DataType = System.Type.GetType("System.String");
            // The synthesize-mode column is named "Mode" and holds the labels from
            // ConvertSynthesizeModeToString.
            _synthesizeModeColumn.ColumnName = "Mode";
            _synthesizeModeColumn.AutoIncrement = false;
            _synthesizeModeColumn.Caption = "Mode";
            _synthesizeModeColumn.ReadOnly = true;
            _synthesizeModeColumn.Unique = false;
            _instrumentInfoDataTable.Columns.Add(_synthesizeModeColumn);

            _qualityColumn = new DataColumn();
            _qualityColumn.DataType = System.Type.GetType("System.String");
            // "Quality" holds the encoding label taken from each sub-patch's head encode mode.
            _qualityColumn.ColumnName = "Quality";
            _qualityColumn.AutoIncrement = false;
            _qualityColumn.Caption = "Quality";
            _qualityColumn.ReadOnly = true;
            _qualityColumn.Unique = false;
            _instrumentInfoDataTable.Columns.Add(_qualityColumn);

            _headRomSizeColumn = new DataColumn();
            _headRomSizeColumn.DataType = System.Type.GetType("System.String");
            // The three ROM size columns hold either a halved size or "-", stored as strings
            // rather than numbers.
            _headRomSizeColumn.ColumnName = "HeadRomSize";
            _headRomSizeColumn.AutoIncrement = false;
            _headRomSizeColumn.Caption = "HeadRomSize";
            _headRomSizeColumn.ReadOnly = true;
            _headRomSizeColumn.Unique = false;
            _instrumentInfoDataTable.Columns.Add(_headRomSizeColumn);

            _tailRomSizeColumn = new DataColumn();
            _tailRomSizeColumn.DataType = System.Type.GetType("System.String");
            _tailRomSizeColumn.ColumnName = "TailRomSize";
            _tailRomSizeColumn.AutoIncrement = false;
            _tailRomSizeColumn.Caption = "TailRomSize";
            _tailRomSizeColumn.ReadOnly = true;
            _tailRomSizeColumn.Unique = false;
            _instrumentInfoDataTable.Columns.Add(_tailRomSizeColumn);

            _envRomSizeColumn = new DataColumn();
            _envRomSizeColumn.DataType = System.Type.GetType("System.String");
            _envRomSizeColumn.ColumnName = "EnvRomSize";
            _envRomSizeColumn.AutoIncrement = false;
            _envRomSizeColumn.Caption = "EnvRomSize";
            _envRomSizeColumn.ReadOnly = true;
            _envRomSizeColumn.Unique = false;
            _instrumentInfoDataTable.Columns.Add(_envRomSizeColumn);

            _instrumentTimeColumn = new DataColumn();
            _instrumentTimeColumn.DataType = System.Type.GetType("System.String");
            // "InstrumentTime" holds the two-decimal value computed from the halved sizes.
            _instrumentTimeColumn.ColumnName = "InstrumentTime";
            _instrumentTimeColumn.AutoIncrement = false;
            _instrumentTimeColumn.Caption = "InstrumentTime";
            _instrumentTimeColumn.ReadOnly = true;
            _instrumentTimeColumn.Unique = false;
            _instrumentInfoDataTable.Columns.Add(_instrumentTimeColumn);

            // Exposes the still-empty table at once so a window can bind before the first build
            // event arrives.
            InstrumentInfoDataView = _instrumentInfoDataTable.DefaultView;
        }
    }
}
