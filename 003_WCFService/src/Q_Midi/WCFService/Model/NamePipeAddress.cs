namespace Q_Midi.WCFService.Model
{
    /// <summary>
    /// Midi 채널
    /// 범용 파이프 채널 라우팅
    /// </summary>
    internal class NamePipeAddress
    {
        /// <summary>
        /// Q Midi 파이프 주소
        /// </summary>
        public const string QMidiAddress = @"net.pipe://localhost/Q_Midi/";
    }
}
