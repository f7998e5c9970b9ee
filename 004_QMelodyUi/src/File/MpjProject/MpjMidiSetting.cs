using System.Collections.Generic;
using QMelody.Ui.Enum;

namespace QMelody.Ui.File.MpjProject
{
    /// <summary>NY2変換で使用する情報をメンバーに持つクラス</summary>
    public class MpjMidiSetting
    {
        /// <summary>音楽ファイルのフルパス</summary>
        public string FilePath { get; set; }

        /// <summary>楽器のアサイン情報</summary>
        public List<IInfo> InstList { get; set; } = new();

        /// <summary>ドラムのアサイン情報</summary>
        public List<DInfo> DrumList { get; set; } = new();

        /// <summary>音の配置方法</summary>
        public NoteArrangements NoteArrangements { get; set; }

        /// <summary>楽器情報のサイレンシング処理を行うか</summary>
        public bool IsInstMessage { get; set; }

        /// <summary>テンポ情報のサイレンシング処理を行うか</summary>
        public bool IsTempoMessage { get; set; }

        /// <summary>メイントラックがあるファイルか</summary>
        public bool IsMainTrack { get; set; }

        /// <summary>メイントラック番号</summary>
        public int SelectMainTrackNum { get; set; }

        /// <summary>出力チャンネル数</summary>
        public int OutputChannel { get; set; }

        /// <summary>出力ROMサイズ</summary>
        public int RomSize { get; set; }
    }

    /// <summary>楽器の情報を持つクラス</summary>
    public class IInfo
    {
        /// <summary>トラック番号</summary>
        public int Track;

        /// <summary>チャンネル番号</summary>
        public int Channel;

        /// <summary>使用楽器番号</summary>
        public int InstNum;

        /// <summary>楽器切り替え時間</summary>
        public int Time;

        /// <summary>切り替える楽器番号</summary>
        public int ChangeInstNum;

        /// <summary>以降そのトラックの使用楽器指定があるかどうか</summary>
        public bool HasSet;
    }

    /// <summary>ドラムの情報を持つクラス</summary>
    public class DInfo
    {
        /// <summary>トラック番号</summary>
        public int Track;

        /// <summary>チャンネル番号</summary>
        public int Channel;

        /// <summary>使用ドラム番号</summary>
        public int DrumNum;

        /// <summary>ドラム切り替え時間</summary>
        public int Time;

        /// <summary>切り替え後のドラム番号</summary>
        public int ChangeDrumNum;
    }
}
