using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Q_Midi.WCFService.Model
{
    /// <summary>
    /// <see cref="Service.INamedPipeCallbackService"/> 데이터 계약
    /// 다른 프로그램 간에 전달하기 위한 형식
    /// </summary>
    [DataContract]
    public class QLcdSimulatorDataContract
    {
        /// <summary>
        /// RamData <see cref="IList{T}"/>배열
        /// </summary>
        [DataMember]
        public IList<byte> RamData { get; set; }
    }
}
