namespace Q_Midi.ViewModel
{
    /// <summary>
    /// MBT ( Measure Beat Tick ) の ViewModel です。
    /// </summary>
    public class MBT
    {
        /// <summary>
        /// 小節を表すプロパティです。
        /// </summary>
        public int Measure { get; set; } = 1;

        /// <summary>
        /// 拍を表すプロパティです。
        /// </summary>
        public int Beat { get; set; } = 1;

        /// <summary>
        /// デフォルトコンストラクタです。
        /// </summary>
        /// <remarks>
        /// 実際はMBTを使用する側で初期セットされます。
        /// </remarks>
        public MBT()
        {
        }

        /// <summary>
        /// オーバーロード コンストラクタです。
        /// </summary>
        /// <param name="measure">measure(小節)</param>
        /// <param name="beat">beat(拍)</param>
        /// <param name="tick">tick(クロック)</param>
        /// <remarks>作成時の小節・拍指定も含める場合に使用します。</remarks>
        public MBT(int measure, int beat, long tick)
        {
            this.Measure = measure;
            this.Beat = beat;
            this.Tick = tick;
        }

        /// <summary>
        /// tick を取得・設定するプロパティです。
        /// </summary>
        public long Tick { get; set; }
    }
}
