using Q_Midi.WCFService.Model;
using System.ServiceModel;

namespace Q_Midi.WCFService.Service
{
    /// <summary>
    /// 네임 파이프 콘백 서비스
    /// CallbackContract = typeof(<see cref="INamedPipeCallbackService"/>)
    /// </summary>
    [ServiceContract]
    public interface INamedPipeCallbackService
    {
        /// <summary>
        /// 시뮬레이터 데이터 전달
        /// </summary>
        /// <param name="composite"></param>
        [OperationContract(IsOneWay = true)]
        void SendSimulatorData(QLcdSimulatorDataContract composite);
        /// <summary>
        /// 종료
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void Close();
    }
}
