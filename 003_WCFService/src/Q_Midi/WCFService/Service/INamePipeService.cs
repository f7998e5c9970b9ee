using System.ServiceModel;

namespace Q_Midi.WCFService.Service
{
    /// <summary>
    /// 이름 파이프 서비스
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(INamedPipeCallbackService))]
    public interface INamePipeService
    {
        /// <summary>
        /// 서버 연결 메서드
        /// </summary>
        /// <param name="name">클라이언트 Name</param>
        /// <param name="parameters">매개 변수</param>
        [OperationContract(IsOneWay = true)]
        void Connect(string name, object[] parameters = null);
        /// <summary>
        /// 서버 연결 해제 메서드
        /// </summary>
        /// <param name="name"></param>
        [OperationContract(IsOneWay = true)]
        void Disconnect(string name);
    }
}
