/*
 * Keeps a per-MIDI build report for the currently loaded project and can write the same report out
 * as an HTML file. The project service drives it: load and close events only track which project
 * is current, while each build event reorders every MIDI file's used patches, refills a DataTable
 * whose DefaultView is bound through BuildInfoDataView, and stores the conversion result. The
 * export and print commands read that stored result, so an export does nothing until a project is
 * loaded and a build has delivered a full conversion result. Both outputs share one order:
 * non-percussion patches by Id, then percussion patches by Id, with each patch's sub-patches by
 * base pitch.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Nyquest.MIDIConverter.Core;
using Q_Midi.Model;

using MessageBox = System.Windows.MessageBox;
using Nyquest.Audio.Idb2;
using Q_Midi.Converters;
using System.Web.UI;

namespace Q_Midi.ViewModel
{
    /// <summary>
    /// View model for the build information window; all of its state comes from QMidiProjectService
    /// events, so an instance shows nothing until the service raises ProjectBuilded with a full
    /// conversion result.
    /// </summary>
    public class BuildInfoWindowViewModel : ViewModelBase
    {
        //***************
        // コンストラクタ
        //***************
        #region コンストラクタ
        public BuildInfoWindowViewModel(QMidiProjectService projectService)
        {
            // The service reference is kept only to subscribe to its three events; the handlers
            // are never unsubscribed here, so the service keeps this view model reachable for as
            // long as the service lives.
            _projectService = projectService;
            // Loading only records the project, whose FilePath later decides where the HTML export
            // is written.
            _projectService.ProjectLoaded += this.ProjectService_ProjectLoaded;
            // Building is the only event that fills the table and sets the stored conversion
            // result used by export.
            _projectService.ProjectBuilded += this.ProjectService_ProjectBuilded;
            // Closing only forgets the project, which makes ExecuteExport return early even though
            // the last conversion result is still held.
            _projectService.ProjectClosed += this.ProjectService_ProjectClosed;

            // The table is created once and reused; each build clears its rows rather than
            // replacing the table, so the column objects stored in the fields stay valid for the
            // whole lifetime of the view model.
            _buildInfoDataTable = new DataTable();

            // Each column is built the same way: a display string, not nullable-checked, not
            // unique and read-only, with identical ColumnName and Caption. The ColumnName values
            // are the field names the DataView exposes, and the build handler writes cells through
            // these same names, so renaming one changes what any binding to BuildInfoDataView must
            // use.
            _midiNameColumn = new DataColumn();
            // Type.GetType("System.String") resolves to typeof(string); numbers such as sample
            // rates and ROM sizes are stored pre-formatted as text, so sorting on these columns in
            // the view is textual, not numeric.
            _midiNameColumn.DataType = Type.GetType("System.String");
            _midiNameColumn.ColumnName = "Midi";
            _midiNameColumn.AutoIncrement = false;
            _midiNameColumn.Caption = "Midi";
            _midiNameColumn.ReadOnly = true;
            _midiNameColumn.Unique = false;
            _buildInfoDataTable.Columns.Add(_midiNameColumn);

            _gmNumberColumn = new DataColumn();
            _gmNumberColumn.DataType = Type.GetType("System.String");
            _gmNumberColumn.ColumnName = "GmNumber";
            _gmNumberColumn.AutoIncrement = false;
            _gmNumberColumn.Caption = "GmNumber";
            _gmNumberColumn.ReadOnly = true;
            _gmNumberColumn.Unique = false;
            _buildInfoDataTable.Columns.Add(_gmNumberColumn);

            _instrumentNameColumn = new DataColumn();
            _instrumentNameColumn.DataType = Type.GetType("System.String");
            _instrumentNameColumn.ColumnName = "InstrumentName";
            _instrumentNameColumn.AutoIncrement = false;
            _instrumentNameColumn.Caption = "InstrumentName";
            _instrumentNameColumn.ReadOnly = true;
            _instrumentNameColumn.Unique = false;
            _buildInfoDataTable.Columns.Add(_instrumentNameColumn);

            _sourceFileColumn = new DataColumn();
            _sourceFileColumn.DataType = Type.GetType("System.String");
            _sourceFileColumn.ColumnName = "Source";
            _sourceFileColumn.AutoIncrement = false;
            _sourceFileColumn.Caption = "Source";
            _sourceFileColumn.ReadOnly = true;
            _sourceFileColumn.Unique = false;
            _buildInfoDataTable.Columns.Add(_sourceFileColumn);

            _sampleRateColumn = new DataColumn();
            _sampleRateColumn.DataType = Type.GetType("System.String");
            _sampleRateColumn.ColumnName = "SampleRate";
            _sampleRateColumn.AutoIncrement = false;
            _sampleRateColumn.Caption = "SampleRate";
            _sampleRateColumn.ReadOnly = true;
            _sampleRateColumn.Unique = false;
            _buildInfoDataTable.Columns.Add(_sampleRateColumn);

            _basePitchColumn = new DataColumn();
            _basePitchColumn.DataType = Type.GetType("System.String");
            _basePitchColumn.ColumnName = "BasePitch";
            _basePitchColumn.AutoIncrement = false;
            _basePitchColumn.Caption = "BasePitch";
            _basePitchColumn.ReadOnly = true;
            _basePitchColumn.Unique = false;
            _buildInfoDataTable.Columns.Add(_basePitchColumn);

            _minPitchColumn = new DataColumn();
            _minPitchColumn.DataType = Type.GetType("System.String");
            _minPitchColumn.ColumnName = "MinPitch";
            _minPitchColumn.AutoIncrement = false;
            _minPitchColumn.Caption = "MinPitch";
            _minPitchColumn.ReadOnly = true;
            _minPitchColumn.Unique = false;
            _buildInfoDataTable.Columns.Add(_minPitchColumn);

            _maxPitchColumn = new DataColumn();
            _maxPitchColumn.DataType = Type.GetType("System.String");
            _maxPitchColumn.ColumnName = "MaxPitch";
            _maxPitchColumn.AutoIncrement = false;
            _maxPitchColumn.Caption = "MaxPitch";
            _maxPitchColumn.ReadOnly = true;
            _maxPitchColumn.Unique = false;
            _buildInfoDataTable.Columns.Add(_maxPitchColumn);

            // Holds the text from ConvertSynthesizeModeToString, so unknown modes appear as "-".
            _synthesizeModeColumn = new DataColumn();
            _synthesizeModeColumn.DataType = Type.GetType("System.String");
            _synthesizeModeColumn.ColumnName = "Mode";
            _synthesizeModeColumn.AutoIncrement = false;
            _synthesizeModeColumn.Caption = "Mode";
            _synthesizeModeColumn.ReadOnly = true;
            _synthesizeModeColumn.Unique = false;
            _buildInfoDataTable.Columns.Add(_synthesizeModeColumn);


            // The four ROM size columns and the time column hold either an N0/F2 formatted number
            // or "-" when the underlying value is zero or negative.
            _headRomSizeColumn = new DataColumn();
            _headRomSizeColumn.DataType = Type.GetType("System.String");
            _headRomSizeColumn.ColumnName = "HeadRomSize";
            _headRomSizeColumn.AutoIncrement = false;
            _headRomSizeColumn.Caption = "HeadRomSize";
            _headRomSizeColumn.ReadOnly = true;
            _headRomSizeColumn.Unique = false;
            _buildInfoDataTable.Columns.Add(_headRomSizeColumn);

            _tailRomSizeColumn = new DataColumn();
            _tailRomSizeColumn.DataType = Type.GetType("System.String");
            _tailRomSizeColumn.ColumnName = "TailRomSize";
            _tailRomSizeColumn.AutoIncrement = false;
            _tailRomSizeColumn.Caption = "TailRomSize";
            _tailRomSizeColumn.ReadOnly = true;
            _tailRomSizeColumn.Unique = false;
            _buildInfoDataTable.Columns.Add(_tailRomSizeColumn);

            _envRomSizeColumn = new DataColumn();
            _envRomSizeColumn.DataType = Type.GetType("System.String");
            _envRomSizeColumn.ColumnName = "EnvRomSize";
            _envRomSizeColumn.AutoIncrement = false;
            _envRomSizeColumn.Caption = "EnvRomSize";
            _envRomSizeColumn.ReadOnly = true;
            _envRomSizeColumn.Unique = false;
            _buildInfoDataTable.Columns.Add(_envRomSizeColumn);

            // MIDI ROM size and time describe the whole MIDI file, so the build handler repeats
            // the same value on every row belonging to that file.
            _midiRomSizeColumn = new DataColumn();
            _midiRomSizeColumn.DataType = Type.GetType("System.String");
            _midiRomSizeColumn.ColumnName = "MidiRomSize";
            _midiRomSizeColumn.AutoIncrement = false;
            _midiRomSizeColumn.Caption = "MidiRomSize";
            _midiRomSizeColumn.ReadOnly = true;
            _midiRomSizeColumn.Unique = false;
            _buildInfoDataTable.Columns.Add(_midiRomSizeColumn);
            
            _midiTimeColumn = new DataColumn();
            _midiTimeColumn.DataType = Type.GetType("System.String");
            _midiTimeColumn.ColumnName = "MidiTime";
            _midiTimeColumn.AutoIncrement = false;
            _midiTimeColumn.Caption = "MidiTime";
            _midiTimeColumn.ReadOnly = true;
            _midiTimeColumn.Unique = false;
            _buildInfoDataTable.Columns.Add(_midiTimeColumn);

            // The only non-string column: the build handler sets it to true for percussion rows
            // and leaves it unassigned for non-percussion rows, so those rows hold the column's
            // default value instead of false.
            _changeBackgroundColorColumn = new DataColumn();
            _changeBackgroundColorColumn.DataType = Type.GetType("System.Boolean");
            _changeBackgroundColorColumn.ColumnName = "ChangeBackgroundColor";
            _changeBackgroundColorColumn.AutoIncrement = false;
            _changeBackgroundColorColumn.Caption = "ChangeBackgroundColor";
            _changeBackgroundColorColumn.ReadOnly = true;
            _changeBackgroundColorColumn.Unique = false;
            _buildInfoDataTable.Columns.Add(_changeBackgroundColorColumn);

            // The view is assigned here so the window has a (still empty) view to bind to before
            // the first build; later builds reassign it to raise PropertyChanged again.
            this.BuildInfoDataView = _buildInfoDataTable.DefaultView;
        }
        #endregion


        //**********
        // 公開戦略
        //**********
        #region 公開戦略
        #region ExportCommand
        RelayCommand _export;

        /// <summary>
        /// Created lazily on first access and cached, so every binding gets the same command
        /// instance; no CanExecute predicate is given, so the command is always enabled and
        /// ExecuteExport itself guards against missing data.
        /// </summary>
        public RelayCommand ExportCommand
        {
            get
            {
                // The null-coalescing assignment creates the command only once; later reads return
                // the stored instance.
                return _export ?? (_export = new RelayCommand(ExecuteExport));
            }
        }
        #endregion


        #region PrintCommand
        RelayCommand _print;

        /// <summary>
        /// Print is wired to the same export routine, so invoking it writes the HTML file exactly
        /// as ExportCommand does.
        /// </summary>
        public RelayCommand PrintCommand
        {
            get
            {
                return _print ?? (_print = new RelayCommand(ExecutePrint));
            }
        }
        #endregion

        #endregion


        //**************
        // プロパティ戦略
        //**************
        #region プロパティ戦略
        #region BuildInfoDataView
        DataView _buildInfoDataView;
        /// <summary>
        /// BuildInfoを表示するためのDataViewを取得または設定します。
        /// </summary>
        public DataView BuildInfoDataView
        {
            // Returns whatever view was last assigned; after construction this is always the
            // DefaultView of the single internal table.
            get
            {
                return _buildInfoDataView;
            }
            set
            {
                // The setter raises PropertyChanged unconditionally, even when the same view
                // object is assigned again, which is how the build handler makes bound controls
                // re-read the refilled table.
                _buildInfoDataView = value;
                RaisePropertyChanged("BuildInfoDataView");
            }
        }
        #endregion
        #endregion


        //**************
        // データ メンバ
        //**************
        #region データ メンバ

        #region コントロール用
        private QMidiProjectService _projectService;
        /// <summary>
        /// Set by the load event and cleared by the close event; only its FilePath is used, to
        /// place the exported HTML file.
        /// </summary>
        private QMidiProject _currentProject = null;

        /// <summary>
        /// Backs BuildInfoDataView; its rows are rebuilt from scratch on every successful build.
        /// </summary>
        private DataTable _buildInfoDataTable = null;

        private DataColumn _midiNameColumn = null;
        private DataColumn _gmNumberColumn = null;
        private DataColumn _instrumentNameColumn = null;
        private DataColumn _sourceFileColumn = null;
        private DataColumn _sampleRateColumn = null;
        private DataColumn _basePitchColumn = null;
        private DataColumn _minPitchColumn = null;
        private DataColumn _maxPitchColumn = null;
        private DataColumn _synthesizeModeColumn = null;
        private DataColumn _headRomSizeColumn = null;
        private DataColumn _tailRomSizeColumn = null;
        private DataColumn _envRomSizeColumn = null;
        private DataColumn _midiRomSizeColumn = null;
        private DataColumn _midiTimeColumn = null;
        #endregion


        #region ない
        /// <summary>
        /// The last full conversion result, with its UsedPatches lists already reordered by the
        /// build handler; ExecuteExport depends on that order to group sub-patch rows correctly.
        /// </summary>
        private IMidiConvertFullResult _convertInfo;

        /// <summary>
        /// Declared separately from the other column fields but created in the constructor like
        /// them.
        /// </summary>
        private DataColumn _changeBackgroundColorColumn = null;
        #endregion

        /// <summary>
        /// Background color given to the rows of every other MIDI file in the HTML export, starting
        /// with the first file.
        /// </summary>
        private const string midiColorCode = "#AAFFEE";
        /// <summary>
        /// Background color of the three header rows of the HTML table.
        /// </summary>
        private const string headerColorCode = "#DCDCDC";
        #endregion


        //******
        // メソッド
        //******
        #region メソッド
        private void ExecuteExport()
        {
            // Writes the stored conversion result as an HTML table to a file beside the project
            // file. Both a current project and a stored result are required; if either is missing
            // the method returns without creating any file. The output is produced in one pass
            // through HtmlTextWriter, so every RenderBeginTag must be matched by a RenderEndTag in
            // the same order.
            if (this._currentProject is null || this._convertInfo == null)
            {
                return;
            }
            // Alternates per MIDI file: true for the first file, false for the second, true for
            // the third and so on, giving striped groups of rows.
            bool changeBackColor = true;

            // 出力ファイルを開く
            string htmlFileSaveDirectoryPath = Path.GetDirectoryName(this._currentProject.FilePath);
            // The export file takes the project file's base name with an .html extension in the
            // same directory, e.g. a project at proj\Demo.qmp is exported to proj\Demo.html; an
            // existing file of that name is overwritten because StreamWriter is opened without
            // append.
            string htmlFileName = Path.GetFileNameWithoutExtension(this._currentProject.FilePath);
            htmlFileName += ".html";

            // stwObj: htmlファイル書き込みオブジェクト
            HtmlTextWriter stwObj = new HtmlTextWriter(new StreamWriter(Path.Combine(htmlFileSaveDirectoryPath, htmlFileName)));

            // 出力ストリーム
            stwObj.RenderBeginTag(HtmlTextWriterTag.Html);

            // ヘッド
            stwObj.RenderBeginTag(HtmlTextWriterTag.Head);
            // HtmlTextWriter collects AddAttribute calls and applies them to the next tag opened,
            // so these two attributes belong to the meta element opened just below.
            stwObj.AddAttribute("http-equiv", "Content-Type");
            stwObj.AddAttribute("content", "text/html; charset=UTF-8");
            // The meta element declares UTF-8, which matches the default encoding of the
            // StreamWriter the writer wraps.
            stwObj.RenderBeginTag(HtmlTextWriterTag.Meta);
            stwObj.RenderEndTag();
            stwObj.RenderEndTag();

            // ボディ
            stwObj.AddAttribute("oncontextmenu", "return false");
            // The oncontextmenu attribute added just above lands on the body element and
            // suppresses the browser's context menu in the exported page.
            stwObj.RenderBeginTag(HtmlTextWriterTag.Body);
            // Added after the body tag is opened, this style is still pending when the table is
            // opened, so together with the border attributes it is applied to the table element.
            stwObj.AddAttribute("style", "font-family:Arial; font-size:10pt");

            // テーブル
            stwObj.AddAttribute("border", "1");
            // These pending attributes, plus the font style from above, are all emitted on the
            // table tag opened next.
            stwObj.AddAttribute("bordercolor", "#000000");
            // The header is built from three rows; rowspan and colspan values across them must add
            // up to the same number of columns that each data row emits, or the browser misaligns
            // the cells.
            stwObj.RenderBeginTag(HtmlTextWriterTag.Table);

            // ヘッダー
            stwObj.AddAttribute("bgcolor", headerColorCode);
            // First header row: the single-value columns span all three header rows, Pitch spans
            // two rows over its three sub-columns, and ROM Size spans four columns above the
            // Timbre, Envelope and MIDI sub-headers.
            stwObj.RenderBeginTag(HtmlTextWriterTag.Tr);

            // Rowspan 3 keeps this header cell occupying the slot in all three header rows, so the
            // second and third rows only list the grouped sub-headers.
            stwObj.AddAttribute("rowspan", "3");
            stwObj.RenderBeginTag(HtmlTextWriterTag.Th);
            stwObj.Write("MIDI");
            stwObj.RenderEndTag();

            stwObj.AddAttribute("rowspan", "3");
            stwObj.RenderBeginTag(HtmlTextWriterTag.Th);
            stwObj.Write("GM No.");
            stwObj.RenderEndTag();

            stwObj.AddAttribute("rowspan", "3");
            stwObj.RenderBeginTag(HtmlTextWriterTag.Th);
            stwObj.Write(" Name");
            stwObj.RenderEndTag();

            stwObj.AddAttribute("rowspan", "3");
            stwObj.RenderBeginTag(HtmlTextWriterTag.Th);
            stwObj.Write("Source");
            stwObj.RenderEndTag();

            stwObj.AddAttribute("rowspan", "3");
            stwObj.RenderBeginTag(HtmlTextWriterTag.Th);
            stwObj.Write("Sample Rate (Hz)");
            stwObj.RenderEndTag();

            // Pitch covers the Base, Min and Max cells that appear in the third header row;
            // rowspan 2 leaves the second header row empty below it.
            stwObj.AddAttribute("width", "140");
            stwObj.AddAttribute("colspan", "3");
            stwObj.AddAttribute("rowspan", "2");
            stwObj.RenderBeginTag(HtmlTextWriterTag.Th);
            stwObj.Write("Pitch");
            stwObj.RenderEndTag();

            stwObj.AddAttribute("width", "90");
            stwObj.AddAttribute("rowspan", "3");
            stwObj.RenderBeginTag(HtmlTextWriterTag.Th);
            stwObj.Write("Mode");
            stwObj.RenderEndTag();

            // ROM Size (Word) covers four data columns: head, tail, envelope and whole-MIDI size,
            // which is why the byte counts in the data rows are halved.
            stwObj.AddAttribute("colspan", "4");
            stwObj.RenderBeginTag(HtmlTextWriterTag.Th);
            stwObj.Write("ROM Size (Word)");
            stwObj.RenderEndTag();

            // Time is the last column; in the data rows it is emitted only on the first row of
            // each MIDI file with a rowspan over the whole group.
            stwObj.AddAttribute("rowspan", "3");
            stwObj.RenderBeginTag(HtmlTextWriterTag.Th);
            stwObj.Write("Time (Sec.)");
            stwObj.RenderEndTag();

            // Closes the first header row.
            stwObj.RenderEndTag();


            // Second header row: only the sub-headers under ROM Size appear here, because every
            // other slot is still covered by rowspans from the first row.
            stwObj.AddAttribute("bgcolor", headerColorCode);
            stwObj.RenderBeginTag(HtmlTextWriterTag.Tr);

            // Timbre spans the Head and Tail columns, which are labelled in the third row.
            stwObj.AddAttribute("colspan", "2");
            stwObj.RenderBeginTag(HtmlTextWriterTag.Th);
            // Added after the th tag is open, this align attribute goes to the empty p element
            // that follows; the heading text is written after that p element closes.
            stwObj.AddAttribute("align", "center");
            stwObj.RenderBeginTag(HtmlTextWriterTag.P);
            stwObj.RenderEndTag();
            stwObj.Write("Timbre");
            stwObj.RenderEndTag();

            // Envelope and MIDI take rowspan 2 because they have no further sub-heading in the
            // third row.
            stwObj.AddAttribute("rowspan", "2");
            stwObj.RenderBeginTag(HtmlTextWriterTag.Th);
            stwObj.AddAttribute("align", "center");
            stwObj.RenderBeginTag(HtmlTextWriterTag.P);
            stwObj.RenderEndTag();
            stwObj.Write("Envelope");
            stwObj.RenderEndTag();

            stwObj.AddAttribute("rowspan", "2");
            stwObj.RenderBeginTag(HtmlTextWriterTag.Th);
            stwObj.AddAttribute("align", "center");
            stwObj.RenderBeginTag(HtmlTextWriterTag.P);
            stwObj.RenderEndTag();
            stwObj.Write("MIDI");
            stwObj.RenderEndTag();

            stwObj.RenderEndTag();

            
            // Third header row: Base, Min and Max under Pitch, then Head and Tail under Timbre.
            stwObj.AddAttribute("bgcolor", headerColorCode);
            stwObj.RenderBeginTag(HtmlTextWriterTag.Tr);

            // These three cells fill the three columns opened by Pitch's colspan in the first row.
            stwObj.RenderBeginTag(HtmlTextWriterTag.Th);
            stwObj.Write("Base");
            stwObj.RenderEndTag();

            stwObj.RenderBeginTag(HtmlTextWriterTag.Th);
            stwObj.Write("Min");
            stwObj.RenderEndTag();

            stwObj.RenderBeginTag(HtmlTextWriterTag.Th);
            stwObj.Write("Max");
            stwObj.RenderEndTag();

            // As in the second row, the align attribute goes to the empty p element, not to the
            // th.
            stwObj.RenderBeginTag(HtmlTextWriterTag.Th);
            stwObj.AddAttribute("align", "center");
            stwObj.RenderBeginTag(HtmlTextWriterTag.P);
            stwObj.RenderEndTag();
            stwObj.Write("Head");
            stwObj.RenderEndTag();

            stwObj.RenderBeginTag(HtmlTextWriterTag.Th);
            stwObj.AddAttribute("align", "center");
            stwObj.RenderBeginTag(HtmlTextWriterTag.P);
            stwObj.RenderEndTag();
            stwObj.Write("Tail");
            stwObj.RenderEndTag();
            // Closes the third header row; data rows follow.
            stwObj.RenderEndTag();

            // One group of table rows is written per MIDI file; the row count of the group is
            // computed first because the MIDI name, MIDI ROM size and time cells are emitted once
            // with a rowspan covering the whole group.
            foreach (IMxFileInfo mx in _convertInfo.MxFileFacts)
            {
                // A patch without sub-patches still counts as one row and a patch with sub-patches
                // counts one row per sub-patch, e.g. patches with 2, 0 and 1 sub-patches give 2 +
                // 1 + 1 = 4 rows.
                int rowMaxCount = 0;        // MIDIファイルの行数
                foreach (IdbFileV2Patch patch in mx.UsedPatches)
                {
                    if (patch.SubPatches.Count == 0)
                    {
                        rowMaxCount++;
                    }
                    else
                    {
                        foreach (SubPatchDataBase spb in patch.SubPatches)
                        {
                            rowMaxCount++;
                        }
                    }
                }
                // Carries the GM number text of the patch written on the previous row, including
                // any " (Perc.)" suffix; empty means no patch has been written yet in this MIDI
                // group.
                string back_gmnum = string.Empty; // 前の行のGM番号
                // Kept alongside the GM number so a change between percussion and non-percussion
                // is detected even for equal Ids.
                bool back_isPerc = false;         // 前の行がパーカッションか

                // col is the index into mx.UsedPatches of the patch being written; it advances
                // only once all rows of that patch have been emitted.
                int col = 0;
                // Number of sub-patch rows still to write for the current patch after its first
                // row; the sub-patch index is derived from it as SubPatches.Count minus this
                // value.
                int col_maxcol = 0;


                // Each iteration writes exactly one table row; the cells emitted depend on whether
                // the row starts a new patch or continues one with several sub-patches.
                for (int i = 0; i < rowMaxCount; i++)
                {
                    // The bgcolor attribute is pending before the tr opens, so it colors the whole
                    // row; every row of one MIDI file gets the same value.
                    if (changeBackColor)
                    {
                        stwObj.AddAttribute("bgcolor", midiColorCode);
                    }
                    stwObj.RenderBeginTag(HtmlTextWriterTag.Tr);


                    // MIDIファイル名 
                    if (i == 0)
                    {
                        // The MIDI file name cell is written once per group and spans rowMaxCount
                        // rows, so later rows of the same file must not emit it.
                        stwObj.AddAttribute("rowspan", rowMaxCount.ToString());
                        stwObj.RenderBeginTag(HtmlTextWriterTag.Td);
                        // This align attribute is added after the td opens, so it goes to the
                        // empty p element; the file name text follows the closed p element.
                        stwObj.AddAttribute("align", "left");
                        stwObj.RenderBeginTag(HtmlTextWriterTag.P);
                        stwObj.RenderEndTag();
                        stwObj.Write(mx.Name + ".mid");
                        stwObj.RenderEndTag();
                    }




                    // GM No.
                    if (back_gmnum == string.Empty)
                    {
                        // First patch of a MIDI group: its first sub-patch supplies every
                        // per-sub-patch value, so the patch is expected to have at least one
                        // sub-patch here.
                        IdbFileV2Patch patch = mx.UsedPatches[col];
                        // The Id is zero-padded to three digits, e.g. Id 5 becomes "005", and
                        // percussion adds " (Perc.)", giving "005 (Perc.)".
                        string gmnum = patch.Id.ToString("D3");
                        if (patch.IsPercussion)
                        {
                            gmnum += " (Perc.)";
                        }

                        // Instrument を書く用意
                        if (patch.SubPatches.Count > 1)
                        {
                            // With more than one sub-patch, the GM number and name cells span one
                            // row per sub-patch, so continuation rows for this patch skip these
                            // two cells.
                            stwObj.AddAttribute("rowspan", patch.SubPatches.Count.ToString());
                        }
                        stwObj.AddAttribute("align", "center");
                        stwObj.RenderBeginTag(HtmlTextWriterTag.Td);
                        stwObj.Write(gmnum);
                        stwObj.RenderEndTag();

                        // 名前
                        if (patch.SubPatches.Count > 1)
                        {
                            stwObj.AddAttribute("rowspan", patch.SubPatches.Count.ToString());
                        }
                        stwObj.RenderBeginTag(HtmlTextWriterTag.Td);
                        stwObj.Write(patch.Name);
                        stwObj.RenderEndTag();

                        // 音源元
                        stwObj.RenderBeginTag(HtmlTextWriterTag.Td);
                        // For percussion, First() and index 0 read the same first sub-patch; both
                        // branches produce the same cell.
                        if (patch.IsPercussion)
                        {
                            stwObj.Write(patch.SubPatches.First().SourceFileInfo.Name);
                        }
                        else
                        {
                            stwObj.Write(patch.SubPatches[0].SourceFileInfo.Name);
                        }
                        stwObj.RenderEndTag();

                        // サンプルレート
                        stwObj.AddAttribute(HtmlTextWriterAttribute.Align, "right");
                        stwObj.RenderBeginTag(HtmlTextWriterTag.Td);
                        if (patch.IsPercussion)
                        {
                            stwObj.Write(patch.SubPatches.First().SourceFileInfo.SampleRate.ToString("N0"));
                        }
                        else
                        {
                            stwObj.Write(patch.SubPatches[0].SourceFileInfo.SampleRate.ToString("N0"));
                        }
                        stwObj.RenderEndTag();

                        // ピッチ
                        // base
                        stwObj.AddAttribute(HtmlTextWriterAttribute.Align, "center");
                        stwObj.RenderBeginTag(HtmlTextWriterTag.Td);
                        if (patch.IsPercussion)
                        {
                            stwObj.Write(PitchTable.GetPitchStringByIntFromExtendPitchTable(patch.SubPatches.First().BasePitch));
                        }
                        else
                        {
                            stwObj.Write(PitchTable.GetPitchStringByIntFromExtendPitchTable(patch.SubPatches[0].BasePitch));
                        }
                        stwObj.RenderEndTag();
                        // min
                        stwObj.AddAttribute(HtmlTextWriterAttribute.Align, "center");
                        stwObj.RenderBeginTag(HtmlTextWriterTag.Td);
                        // Percussion patches show "-" for Min and Max; only the base pitch is
                        // written for them.
                        if (patch.IsPercussion)
                        {
                            stwObj.Write("-");
                        }
                        else
                        {
                            stwObj.Write(PitchTable.GetPitchStringByIntFromExtendPitchTable(patch.SubPatches[0].MinPitch));
                                
                        }
                        stwObj.RenderEndTag();
                        // max
                        stwObj.AddAttribute(HtmlTextWriterAttribute.Align, "center");
                        stwObj.RenderBeginTag(HtmlTextWriterTag.Td);
                        if (patch.IsPercussion)
                        {
                            stwObj.Write("-");
                        }
                        else
                        {
                            stwObj.Write(PitchTable.GetPitchStringByIntFromExtendPitchTable(patch.SubPatches[0].MaxPitch));

                        }
                        stwObj.RenderEndTag();

                        // Mode
                        stwObj.AddAttribute(HtmlTextWriterAttribute.Align, "center");
                        stwObj.RenderBeginTag(HtmlTextWriterTag.Td);
                        string mode;
                        if(patch.IsPercussion)
                        {
                            mode = ConvertSynthesizeModeToString(patch.SubPatches.First().UsedWaveMode);
                        }
                        else
                        {
                            mode = ConvertSynthesizeModeToString(patch.SubPatches[0].UsedWaveMode);
                        }
                        stwObj.Write(mode);
                        stwObj.RenderEndTag();

                        // Head ROM size
                        stwObj.AddAttribute("width", "90");
                        stwObj.AddAttribute(HtmlTextWriterAttribute.Align, "right");
                        stwObj.RenderBeginTag(HtmlTextWriterTag.Td);
                        if(patch.IsPercussion)
                        {
                            stwObj.Write((patch.SubPatches.First().HeadWaveRomSizeByte / 2).ToString("N0"));
                        }
                        else
                        {
                            stwObj.Write((patch.SubPatches[0].HeadWaveRomSizeByte / 2).ToString("N0"));
                        }
                        stwObj.RenderEndTag();

                        // Tail ROM size
                        stwObj.AddAttribute("width", "90");
                        stwObj.AddAttribute(HtmlTextWriterAttribute.Align, "right");
                        stwObj.RenderBeginTag(HtmlTextWriterTag.Td);
                        if(patch.IsPercussion)
                        {
                            stwObj.Write((patch.SubPatches.First().TailWaveRomSizeByte / 2).ToString("N0"));
                        }
                        else
                        {
                            stwObj.Write((patch.SubPatches[0].TailWaveRomSizeByte / 2).ToString("N0"));
                        }
                        stwObj.RenderEndTag();

                        // Env ROM size
                        stwObj.AddAttribute(HtmlTextWriterAttribute.Align, "right");
                        stwObj.RenderBeginTag(HtmlTextWriterTag.Td);
                        if(patch.IsPercussion)
                        {
                            // Envelope size is divided by the float 2f, so the result is a float
                            // that N0 formats without decimals.
                            stwObj.Write((patch.SubPatches.First().EnvlopeRomSizeinByte / 2f).ToString("N0"));
                        }
                        else
                        {
                            stwObj.Write((patch.SubPatches[0].EnvlopeRomSizeinByte / 2f).ToString("N0"));
                        }
                        stwObj.RenderEndTag();

                        
                        

                        // Remembering the written GM number makes the next row compare against it
                        // to decide whether it starts a new patch or continues this one.
                        back_gmnum = gmnum;
                        // A patch with at most one sub-patch occupies a single row, so the next
                        // row moves to the next patch immediately.
                        if (patch.SubPatches.Count <= 1)
                        {
                            // サブパッチが一つしかないなら次のサブパッチはない
                            col++;
                            col_maxcol = 0;
                        }
                        else
                        {
                            // With several sub-patches, the remaining row count is stored, e.g. 3
                            // sub-patches leave col_maxcol = 2 so the next rows read sub-patch 3 -
                            // 2 = 1 and then 3 - 1 = 2.
                            col_maxcol = patch.SubPatches.Count - 1;
                        }
                        // Stored with the GM number so the next row can detect a switch between
                        // percussion and non-percussion.
                        back_isPerc = patch.IsPercussion;
                    }
                    else
                    {
                        // A later row in the same MIDI group: the patch at col is compared with
                        // the previously written one to decide which cells this row needs.
                        IdbFileV2Patch patch = mx.UsedPatches[col];
                        string gmnum = patch.Id.ToString("D3");
                        if (patch.IsPercussion)
                        {
                            gmnum += " (Perc.)";
                        }

                        // Different GM text or percussion flag means col has moved to a new patch,
                        // so the full set of cells, including GM number and name, is written
                        // exactly as for the first patch.
                        if (gmnum != back_gmnum || patch.IsPercussion != back_isPerc)
                        {
                            // Instrument を書く用意
                            if (patch.SubPatches.Count > 1)
                            {
                                stwObj.AddAttribute("rowspan", patch.SubPatches.Count.ToString());
                            }
                            stwObj.AddAttribute("align", "center");
                            stwObj.RenderBeginTag(HtmlTextWriterTag.Td);
                            stwObj.Write(gmnum);
                            stwObj.RenderEndTag();

                            // 名前
                            if (patch.SubPatches.Count > 1)
                            {
                                stwObj.AddAttribute("rowspan", patch.SubPatches.Count.ToString());
                            }
                            stwObj.RenderBeginTag(HtmlTextWriterTag.Td);
                            stwObj.Write(patch.Name);
                            stwObj.RenderEndTag();

                            // 音源元
                            stwObj.RenderBeginTag(HtmlTextWriterTag.Td);
                            if (patch.IsPercussion)
                            {
                                stwObj.Write(patch.SubPatches.First().SourceFileInfo.Name);
                            }
                            else
                            {
                                stwObj.Write(patch.SubPatches[0].SourceFileInfo.Name);
                            }
                            stwObj.RenderEndTag();

                            // サンプルレート
                            stwObj.AddAttribute(HtmlTextWriterAttribute.Align, "right");
                            stwObj.RenderBeginTag(HtmlTextWriterTag.Td);
                            if (patch.IsPercussion)
                            {
                                stwObj.Write(patch.SubPatches.First().SourceFileInfo.SampleRate.ToString("N0"));
                            }
                            else
                            {
                                stwObj.Write(patch.SubPatches[0].SourceFileInfo.SampleRate.ToString("N0"));
                            }
                            stwObj.RenderEndTag();

                            // ピッチ
                            // base
                            stwObj.AddAttribute(HtmlTextWriterAttribute.Align, "center");
                            stwObj.RenderBeginTag(HtmlTextWriterTag.Td);
                            if (patch.IsPercussion)
                            {
                                stwObj.Write(PitchTable.GetPitchStringByIntFromExtendPitchTable(patch.SubPatches.First().BasePitch));
                            }
                            else
                            {
                                stwObj.Write(PitchTable.GetPitchStringByIntFromExtendPitchTable(patch.SubPatches[0].BasePitch));
                            }
                            stwObj.RenderEndTag();
                            // min
                            stwObj.AddAttribute(HtmlTextWriterAttribute.Align, "center");
                            stwObj.RenderBeginTag(HtmlTextWriterTag.Td);
                            if (patch.IsPercussion)
                            {
                                stwObj.Write("-");
                            }
                            else
                            {
                                stwObj.Write(PitchTable.GetPitchStringByIntFromExtendPitchTable(patch.SubPatches[0].MinPitch));

                            }
                            stwObj.RenderEndTag();
                            // max
                            stwObj.AddAttribute(HtmlTextWriterAttribute.Align, "center");
                            stwObj.RenderBeginTag(HtmlTextWriterTag.Td);
                            if (patch.IsPercussion)
                            {
                                stwObj.Write("-");
                            }
                            else
                            {
                                stwObj.Write(PitchTable.GetPitchStringByIntFromExtendPitchTable(patch.SubPatches[0].MaxPitch));

                            }
                            stwObj.RenderEndTag();

                            // Mode
                            stwObj.AddAttribute(HtmlTextWriterAttribute.Align, "center");
                            stwObj.RenderBeginTag(HtmlTextWriterTag.Td);
                            string mode;
                            if (patch.IsPercussion)
                            {
                                mode = ConvertSynthesizeModeToString(patch.SubPatches.First().UsedWaveMode);
                            }
                            else
                            {
                                mode = ConvertSynthesizeModeToString(patch.SubPatches[0].UsedWaveMode);
                            }
                            stwObj.Write(mode);
                            stwObj.RenderEndTag();

                            // Head ROM size
                            stwObj.AddAttribute("width", "90");
                            stwObj.AddAttribute(HtmlTextWriterAttribute.Align, "right");
                            stwObj.RenderBeginTag(HtmlTextWriterTag.Td);
                            if (patch.IsPercussion)
                            {
                                stwObj.Write((patch.SubPatches.First().HeadWaveRomSizeByte / 2).ToString("N0"));
                            }
                            else
                            {
                                stwObj.Write((patch.SubPatches[0].HeadWaveRomSizeByte / 2).ToString("N0"));
                            }
                            stwObj.RenderEndTag();

                            // Tail ROM size
                            stwObj.AddAttribute("width", "90");
                            stwObj.AddAttribute(HtmlTextWriterAttribute.Align, "right");
                            stwObj.RenderBeginTag(HtmlTextWriterTag.Td);
                            if (patch.IsPercussion)
                            {
                                stwObj.Write((patch.SubPatches.First().TailWaveRomSizeByte / 2).ToString("N0"));
                            }
                            else
                            {
                                stwObj.Write((patch.SubPatches[0].TailWaveRomSizeByte / 2).ToString("N0"));
                            }
                            stwObj.RenderEndTag();

                            // Env ROM size
                            stwObj.AddAttribute(HtmlTextWriterAttribute.Align, "right");
                            stwObj.RenderBeginTag(HtmlTextWriterTag.Td);
                            if (patch.IsPercussion)
                            {
                                stwObj.Write((patch.SubPatches.First().EnvlopeRomSizeinByte / 2f).ToString("N0"));
                            }
                            else
                            {
                                stwObj.Write((patch.SubPatches[0].EnvlopeRomSizeinByte / 2f).ToString("N0"));
                            }
                            stwObj.RenderEndTag();



                            // The same bookkeeping as for the first patch: single-sub-patch
                            // patches advance col at once, multi-sub-patch patches record how many
                            // continuation rows remain.
                            back_gmnum = gmnum;
                            if (patch.SubPatches.Count <= 1)
                            {
                                // サブパッチが一つしかないなら次のサブパッチはない
                                col++;
                            }
                            else
                            {
                                col_maxcol = patch.SubPatches.Count - 1;
                            }
                            back_isPerc = patch.IsPercussion;
                        }

                        // 前と同じならサブパッチの有無によらずルールは一緒
                        else
                        {
                            // A continuation row of a multi-sub-patch patch. Tracing 3
                            // sub-patches: the first row wrote index 0 and set col_maxcol to 2;
                            // here colnum = 3 - 2 = 1, and on the following row colnum = 3 - 1 =
                            // 2.
                            int colnum = patch.SubPatches.Count - col_maxcol;

                            // Only the per-sub-patch cells are written on this row, because the GM
                            // number and name cells from the patch's first row already span it.
                            SubPatchDataBase spb = patch.SubPatches[colnum];

                            // 音源元
                            stwObj.RenderBeginTag(HtmlTextWriterTag.Td);
                            // Percussion continuation rows still repeat the first sub-patch's
                            // values, so every row of a percussion patch shows the same source,
                            // pitch, mode and sizes.
                            if (patch.IsPercussion)
                            {
                                stwObj.Write(patch.SubPatches.First().SourceFileInfo.Name);
                            }
                            else
                            {
                                stwObj.Write(spb.SourceFileInfo.Name);
                            }
                            stwObj.RenderEndTag();

                            // サンプルレート
                            stwObj.AddAttribute(HtmlTextWriterAttribute.Align, "right");
                            stwObj.RenderBeginTag(HtmlTextWriterTag.Td);
                            if (patch.IsPercussion)
                            {
                                stwObj.Write(patch.SubPatches.First().SourceFileInfo.SampleRate.ToString("N0"));
                            }
                            else
                            {
                                stwObj.Write(spb.SourceFileInfo.SampleRate.ToString("N0"));
                            }
                            stwObj.RenderEndTag();

                            // ピッチ
                            // base
                            stwObj.AddAttribute(HtmlTextWriterAttribute.Align, "center");
                            stwObj.RenderBeginTag(HtmlTextWriterTag.Td);
                            if (patch.IsPercussion)
                            {
                                stwObj.Write(PitchTable.GetPitchStringByIntFromExtendPitchTable(patch.SubPatches.First().BasePitch));
                            }
                            else
                            {
                                stwObj.Write(PitchTable.GetPitchStringByIntFromExtendPitchTable(spb.BasePitch));
                            }
                            stwObj.RenderEndTag();
                            // min
                            stwObj.AddAttribute(HtmlTextWriterAttribute.Align, "center");
                            stwObj.RenderBeginTag(HtmlTextWriterTag.Td);
                            if (patch.IsPercussion)
                            {
                                stwObj.Write("-");
                            }
                            else
                            {
                                stwObj.Write(PitchTable.GetPitchStringByIntFromExtendPitchTable(spb.MinPitch));

                            }
                            stwObj.RenderEndTag();
                            // max
                            stwObj.AddAttribute(HtmlTextWriterAttribute.Align, "center");
                            stwObj.RenderBeginTag(HtmlTextWriterTag.Td);
                            if (patch.IsPercussion)
                            {
                                stwObj.Write("-");
                            }
                            else
                            {
                                stwObj.Write(PitchTable.GetPitchStringByIntFromExtendPitchTable(spb.MaxPitch));

                            }
                            stwObj.RenderEndTag();

                            // Mode
                            stwObj.AddAttribute(HtmlTextWriterAttribute.Align, "center");
                            stwObj.RenderBeginTag(HtmlTextWriterTag.Td);
                            string mode;
                            if (patch.IsPercussion)
                            {
                                mode = ConvertSynthesizeModeToString(patch.SubPatches.First().UsedWaveMode);
                            }
                            else
                            {
                                mode = ConvertSynthesizeModeToString(spb.UsedWaveMode);
                            }
                            stwObj.Write(mode);
                            stwObj.RenderEndTag();

                            // Head ROM size
                            stwObj.AddAttribute(HtmlTextWriterAttribute.Align, "right");
                            stwObj.RenderBeginTag(HtmlTextWriterTag.Td);
                            if (patch.IsPercussion)
                            {
                                stwObj.Write((patch.SubPatches.First().HeadWaveRomSizeByte / 2).ToString("N0"));
                            }
                            else
                            {
                                stwObj.Write((spb.HeadWaveRomSizeByte / 2).ToString("N0"));
                            }
                            stwObj.RenderEndTag();

                            // Tail ROM size
                            stwObj.AddAttribute(HtmlTextWriterAttribute.Align, "right");
                            stwObj.RenderBeginTag(HtmlTextWriterTag.Td);
                            if (patch.IsPercussion)
                            {
                                stwObj.Write((patch.SubPatches.First().TailWaveRomSizeByte / 2).ToString("N0"));
                            }
                            else
                            {
                                stwObj.Write((spb.TailWaveRomSizeByte / 2).ToString("N0"));
                            }
                            stwObj.RenderEndTag();

                            // Env ROM size
                            stwObj.AddAttribute(HtmlTextWriterAttribute.Align, "right");
                            stwObj.RenderBeginTag(HtmlTextWriterTag.Td);
                            if (patch.IsPercussion)
                            {
                                stwObj.Write((patch.SubPatches.First().EnvlopeRomSizeinByte / 2f).ToString("N0"));
                            }
                            else
                            {
                                stwObj.Write((spb.EnvlopeRomSizeinByte / 2f).ToString("N0"));
                            }
                            stwObj.RenderEndTag();

                            // Counts down the remaining rows; continuing the 3-sub-patch trace,
                            // col_maxcol goes from 2 to 1, and on the last row (col_maxcol 1) it
                            // resets to 0 and col moves to the next patch.
                            if (col_maxcol - 1 > 0)
                            {
                                col_maxcol--;
                            }
                            else
                            {
                                col_maxcol = 0;
                                col++;
                            }
                            // Only the percussion flag is refreshed here; back_gmnum stays
                            // unchanged because the GM number is the same as on the previous row.
                            back_isPerc = patch.IsPercussion;
                        }
                    }

                    // ROM size
                    if (i == 0)
                    {
                        // MIDI ROM size appears once per MIDI file, spanning the whole group; the
                        // file length is halved to words, e.g. a Length of 9000 is written as
                        // "4,500".
                        stwObj.AddAttribute("rowspan", rowMaxCount.ToString());
                        stwObj.AddAttribute("width", "90");
                        stwObj.AddAttribute(HtmlTextWriterAttribute.Align, "right");
                        stwObj.RenderBeginTag(HtmlTextWriterTag.Td);
                        stwObj.Write((mx.Length / 2f).ToString("N0"));
                        stwObj.RenderEndTag();
                    }

                    // TIME
                    if (i == 0)
                    {
                        // The time cell also spans the whole group; its align attribute goes to
                        // the p element written inside it, and the text follows that element.
                        stwObj.AddAttribute("rowspan", rowMaxCount.ToString());
                        stwObj.RenderBeginTag(HtmlTextWriterTag.Td);
                        stwObj.AddAttribute(HtmlTextWriterAttribute.Align, "right");
                        stwObj.RenderBeginTag(HtmlTextWriterTag.P);
                        // The time is the word count divided by 3000, rounded to two places and
                        // formatted with two decimals, e.g. Length 9000 gives 4500 / 3000 = 1.5,
                        // written as "1.50".
                        string str = Math.Round(mx.Length / 2f / 3000f, 2).ToString("F2");
                        stwObj.Write(str);
                        stwObj.RenderEndTag();
                    }


                    // Closes the tr opened at the top of this iteration, so each iteration leaves
                    // the writer at table level.
                    stwObj.RenderEndTag();
                }
                // Toggled once per MIDI file, not per row, so all rows of one file share one
                // background and neighbouring files alternate.
                if (changeBackColor)
                {
                    changeBackColor = false;
                }
                else
                {
                    changeBackColor = true;
                }

            }

            // These three closes end the table, body and html elements, in that order.
            stwObj.RenderEndTag();
            stwObj.RenderEndTag();
            stwObj.RenderEndTag();

            
            // Flushing then closing the HtmlTextWriter also closes the wrapped StreamWriter, which
            // releases the export file.
            stwObj.Flush();

            // HtmlTextWriterを閉じる
            stwObj.Close();
        }


        /// <summary>
        /// Print produces the same HTML file as export; nothing is sent to a printer by this
        /// method.
        /// </summary>
        void ExecutePrint()
            => ExecuteExport();

        /// <summary>
        /// IdbFileV2Patchのインスタンス　１，２のIdを比較します。（大きければ１，小さければ－１，等しければ０）
        /// </summary>
        static int CompareInstrumentId(IdbFileV2Patch patch1, IdbFileV2Patch patch2)
        {
            // Orders patches by ascending Id for List.Sort, returning -1, 0 or 1; equal Ids return
            // 0, and List.Sort is not stable, so patches with equal Ids may end up in any order.
            int result = 0;
            if (patch1.Id != patch2.Id)
            {
                if (patch1.Id < patch2.Id)
                {
                    result = -1;
                }
                else
                {
                    result = 1;
                }
            }
            return result;
        }

        /// <summary>
        /// IdbFileV2PatchのSourceWaveMode(enum)をstringに変換するメソッドです。
        /// </summary>
        /// <param name="mode">変換する際の対象</param>
        /// <returns>変換後の文字列</returns>
        private string ConvertSynthesizeModeToString(SourceWaveMode mode)
        {
            // Any SourceWaveMode other than the three handled cases yields "-", which is what both
            // the table and the HTML export then show in the Mode column.
            string result = "-";
            switch (mode)
            {
                case SourceWaveMode.HeadAndTail:
                    result = "Head + Tail";
                    break;

                case SourceWaveMode.HeadOnly:
                    result = "Head Only";
                    break;

                case SourceWaveMode.TailOnly:
                    result = "Tail Only";
                    break;
            }
            return result;
        }

        /// <summary>
        /// IdbFileV2Patch.SubPatch.BasePitchを比較します。（大きければ１，小さければ－１，等しければ０）
        /// </summary>
        static int ComparePatchContentByBasePitch(SubPatchDataBase patchContent1, SubPatchDataBase patchContent2)
        {
            // Orders sub-patches by ascending base pitch for List.Sort; equal pitches return 0 and
            // may be reordered by the unstable sort.
            int result = 0;
            if (patchContent1.BasePitch != patchContent2.BasePitch)
            {
                if (patchContent1.BasePitch < patchContent2.BasePitch)
                {
                    result = -1;
                }
                else
                {
                    result = 1;
                }
            }
            return result;
        }

        /// <summary>
        /// プロジェクトが読み込まれたときに実行します。
        /// </summary>
        private void ProjectService_ProjectLoaded(object sender, ProjectEventArgs e) => this._currentProject = e.Project;

        /// <summary>
        /// プロジェクトがビルドされたときに実行します。
        /// </summary>
        private void ProjectService_ProjectBuilded(object sender, ProjectEventArgs e)
        {

            // A build without a conversion result leaves the previous rows and stored result
            // untouched; otherwise the rows are cleared before checking the result type, so a
            // result that is not a full result leaves the table empty while the old stored result
            // stays.
            if (e.ConvertResult != null)
            {
                this._buildInfoDataTable.Rows.Clear();

                // Only results whose ConvertInfo is an IMidiConvertFullResult are shown; any other
                // kind is ignored after the rows have been cleared.
                ProjectConvertResult result = e.ConvertResult;

                if(result.ConvertInfo != null)
                {
                    if(result.ConvertInfo is IMidiConvertFullResult)
                    {
                        IMidiConvertFullResult convertResult = result.ConvertInfo as IMidiConvertFullResult;

                        // First pass: reorders each MIDI file's UsedPatches in place. Because the
                        // list belongs to the conversion result, this order is also what
                        // ExecuteExport later reads through the stored result.
                        foreach (IMxFileInfo mx in convertResult.MxFileFacts)
                        {
                            // Patches are split by the percussion flag so that all non-percussion
                            // patches come before all percussion patches, each group sorted by Id.
                            List<IdbFileV2Patch> percussionOffList = new List<IdbFileV2Patch>();
                            List<IdbFileV2Patch> percussionOnList = new List<IdbFileV2Patch>();
                            foreach (IdbFileV2Patch patch in mx.UsedPatches)
                            {
                                if (!patch.IsPercussion)
                                {
                                    percussionOffList.Add(patch);
                                }
                            }

                            // The list created just above is replaced by a fresh empty one before
                            // being filled; the percussion patches are gathered in a second loop
                            // over the same source list.
                            percussionOnList = new List<IdbFileV2Patch>();
                            foreach (IdbFileV2Patch patch in mx.UsedPatches)
                            {
                                if (patch.IsPercussion)
                                {
                                    percussionOnList.Add(patch);
                                }
                            }

                            // Sorting by Id and then sorting each patch's sub-patches by base
                            // pitch fixes the order of the table rows and of the HTML rows, e.g.
                            // Ids 40, 1, 25 become 1, 25, 40.
                            percussionOffList.Sort(CompareInstrumentId);
                            foreach (IdbFileV2Patch patch in percussionOffList)
                            {
                                // Patches without a sub-patch list, or with an empty one, are
                                // skipped here, but such patches still pass through the
                                // row-building loop below.
                                if (patch.SubPatches != null && patch.SubPatches.Count > 0)
                                {
                                    patch.SubPatches.Sort(ComparePatchContentByBasePitch);
                                }
                            }

                            percussionOnList.Sort(CompareInstrumentId);
                            foreach (IdbFileV2Patch patch in percussionOnList)
                            {
                                if (patch.SubPatches != null && patch.SubPatches.Count > 0)
                                {
                                    patch.SubPatches.Sort(ComparePatchContentByBasePitch);
                                }
                            }

                            // The original list is cleared and refilled from the two sorted lists,
                            // so mx.UsedPatches ends with every non-percussion patch first and
                            // every percussion patch after them.
                            mx.UsedPatches.Clear();
                            foreach (IdbFileV2Patch patch in percussionOffList)
                            {
                                mx.UsedPatches.Add(patch);
                            }

                            foreach (IdbFileV2Patch patch in percussionOnList)
                            {
                                mx.UsedPatches.Add(patch);
                            }
                        }

                        // Second pass: writes one row per percussion patch and one row per
                        // sub-patch of every other patch, in the order fixed by the first pass.
                        foreach (IMxFileInfo mx in convertResult.MxFileFacts)
                        {
                            
                            foreach (IdbFileV2Patch patch in mx.UsedPatches)
                            {
                                // A percussion patch gets exactly one row built from its first
                                // sub-patch, so it must have at least one sub-patch; its GM number
                                // is the plain three-digit Id without the " (Perc.)" suffix used
                                // in the HTML export.
                                if (patch.IsPercussion)
                                {
                                    DataRow row = this._buildInfoDataTable.NewRow();
                                    row[this._midiNameColumn.ColumnName] = mx.Name + ".mid";
                                    row[this._gmNumberColumn.ColumnName] = patch.Id.ToString("D3");
                                    row[this._instrumentNameColumn.ColumnName] = patch.Name;
                                    row[this._sourceFileColumn.ColumnName] = patch.SubPatches.First().SourceFileInfo.Name;
                                    row[this._sampleRateColumn.ColumnName] = patch.SubPatches.First().SourceFileInfo.SampleRate.ToString("N0");
                                    row[this._basePitchColumn.ColumnName] = PitchTable.GetPitchStringByIntFromExtendPitchTable(patch.SubPatches.First().BasePitch);
                                    // Min and Max pitch are not shown for percussion, matching the
                                    // HTML export.
                                    row[this._minPitchColumn.ColumnName] = "-";
                                    row[this._maxPitchColumn.ColumnName] = "-";
                                    row[this._synthesizeModeColumn.ColumnName] = ConvertSynthesizeModeToString(patch.SubPatches.First().UsedWaveMode);
                                    //ROM size
                                    string headRomSize = "-";
                                    string tailRomSize = "-";
                                    string envRomSize = "-";
                                    string midiRomSize = "-";
                                    string midiTime = "-";
                                    // The head check is made on the halved value, e.g. 2468 bytes
                                    // gives 1234 and is shown as "1,234".
                                    if (patch.SubPatches.First().HeadWaveRomSizeByte / 2 > 0)
                                    {
                                        headRomSize = (patch.SubPatches.First().HeadWaveRomSizeByte / 2).ToString("N0");
                                    }

                                    if (patch.SubPatches.First().TailWaveRomSizeByte / 2 > 0)
                                    {
                                        tailRomSize = (patch.SubPatches.First().TailWaveRomSizeByte / 2).ToString("N0");
                                    }

                                    // The envelope check uses the raw byte count while the
                                    // displayed value is the count divided by 2f.
                                    if (patch.SubPatches.First().EnvlopeRomSizeinByte > 0)
                                    {
                                        envRomSize = (patch.SubPatches.First().EnvlopeRomSizeinByte / 2f).ToString("N0");
                                    }

                                    // MIDI ROM size and time come from the whole MIDI file and are
                                    // identical on every row of that file.
                                    if (mx.Length > 0)
                                    {
                                        midiRomSize = (mx.Length / 2f).ToString("N0");
                                    }

                                    if (mx.Length > 0)
                                    {
                                        // Same formula as the HTML export: words divided by 3000,
                                        // rounded and shown with two decimals, e.g. Length 6000
                                        // gives "1.00".
                                        midiTime = Math.Round(mx.Length / 2f / 3000f, 2).ToString("F2");
                                    }


                                    row[this._headRomSizeColumn.ColumnName] = headRomSize;
                                    row[this._tailRomSizeColumn.ColumnName] = tailRomSize;
                                    row[this._envRomSizeColumn.ColumnName] = envRomSize;
                                    row[this._midiRomSizeColumn.ColumnName] = midiRomSize;
                                    row[this._midiTimeColumn.ColumnName] = midiTime;

                                    // Only percussion rows set this flag; it is written through
                                    // the column object rather than its name, which addresses the
                                    // same cell.
                                    row[this._changeBackgroundColorColumn] = true;

                                    // Rows are appended in iteration order, so the DataView's
                                    // default order follows the sorted patch order unless a sort
                                    // is applied to the view.
                                    this._buildInfoDataTable.Rows.Add(row);
                                }

                                else
                                {
                                    // A non-percussion patch gets one row per sub-patch, already
                                    // ordered by base pitch; a patch with no sub-patches produces
                                    // no row here, while the HTML export still counts one row for
                                    // it.
                                    foreach (SubPatchDataBase spb in patch.SubPatches)
                                    {
                                        DataRow row = this._buildInfoDataTable.NewRow();
                                        row[this._midiNameColumn.ColumnName] = mx.Name + ".mid";
                                        row[this._gmNumberColumn.ColumnName] = patch.Id.ToString("D3");
                                        row[this._instrumentNameColumn.ColumnName] = patch.Name;
                                        row[this._sourceFileColumn.ColumnName] = spb.SourceFileInfo.Name;
                                        row[this._sampleRateColumn.ColumnName] = spb.SourceFileInfo.SampleRate.ToString("N0");
                                        row[this._basePitchColumn.ColumnName] = PitchTable.GetPitchStringByIntFromExtendPitchTable(spb.BasePitch);
                                        row[this._minPitchColumn.ColumnName] = PitchTable.GetPitchStringByIntFromExtendPitchTable(spb.MinPitch);
                                        row[this._maxPitchColumn.ColumnName] = PitchTable.GetPitchStringByIntFromExtendPitchTable(spb.MaxPitch);
                                        row[this._synthesizeModeColumn.ColumnName] = ConvertSynthesizeModeToString(spb.UsedWaveMode);
                                        //ROM size
                                        string headRomSize = "-";
                                        string tailRomSize = "-";
                                        string envRomSize = "-";
                                        string midiRomSize = "-";
                                        string midiTime = "-";
                                        // Same "-" fallback rules as for percussion rows, applied
                                        // to this sub-patch's own sizes.
                                        if (spb.HeadWaveRomSizeByte / 2 > 0)
                                        {
                                            headRomSize = (spb.HeadWaveRomSizeByte / 2).ToString("N0");
                                        }

                                        if (spb.TailWaveRomSizeByte / 2 > 0)
                                        {
                                            tailRomSize = (spb.TailWaveRomSizeByte / 2).ToString("N0");
                                        }

                                        if (spb.EnvlopeRomSizeinByte > 0)
                                        {
                                            envRomSize = (spb.EnvlopeRomSizeinByte / 2f).ToString("N0");
                                        }

                                        if (mx.Length > 0)
                                        {
                                            midiRomSize = (mx.Length / 2f).ToString("N0");
                                        }

                                        if (mx.Length > 0)
                                        {
                                            midiTime = Math.Round(mx.Length / 2f / 3000f, 2).ToString("F2");
                                        }

                                        row[this._headRomSizeColumn.ColumnName] = headRomSize;
                                        row[this._tailRomSizeColumn.ColumnName] = tailRomSize;
                                        row[this._envRomSizeColumn.ColumnName] = envRomSize;
                                        row[this._midiRomSizeColumn.ColumnName] = midiRomSize;
                                        row[this._midiTimeColumn.ColumnName] = midiTime;

                                        // The background flag column is not assigned for these
                                        // rows, so it keeps the column default.
                                        this._buildInfoDataTable.Rows.Add(row);
                                    }
                                }
                            }
                        }

                        // Reassigning the same DefaultView raises PropertyChanged so the window
                        // rebinds to the refilled rows.
                        this.BuildInfoDataView = this._buildInfoDataTable.DefaultView;
                        // Stored last, after the patch lists have been reordered, so a later
                        // export reads the same order that the table shows.
                        this._convertInfo = convertResult;
                    }

                }
            }
        }


        /// <summary>
        /// プロジェクトが閉じられたときに実行します。
        /// </summary>
        void ProjectService_ProjectClosed(object sender, ProjectEventArgs e) => this._currentProject = null;
        #endregion
    }
}
