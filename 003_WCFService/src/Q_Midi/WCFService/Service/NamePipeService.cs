using System;
using System.ServiceModel;

namespace Q_Midi.WCFService.Service
{
    /// <summary>
    /// 이름 파이프 서비스
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public class NamePipeService : INamePipeService
    {
        /// <summary>
        /// 서버 연결 이벤트
        /// </summary>
        public static event EventHandler<NamePipeConnectEventArgs> ConnectEvent;
        /// <summary>
        /// 서버 비연결 이벤트
        /// </summary>
        public static event EventHandler<NamePipeConnectEventArgs> DisconnectEvent;
        /// <summary>
        /// 서버 연결처리 메서드
        /// </summary>
        /// <param name="name">클라이언트 Name</param>
        /// <param name="parameters">매개 변수</param>
        public void Connect(string name, object[] parameters)
        {
            var callback = OperationContext.Current.GetCallbackChannel<INamedPipeCallbackService>();
            var namePipeConnectEventArgs = new NamePipeConnectEventArgs(name, callback)
            {
                Parameters = parameters,
            };
            ConnectEvent?.Invoke(this, namePipeConnectEventArgs);
        }
        /// <summary>
        /// 서버 연결 해제 메서드
        /// </summary>
        /// <param name="name">클라이언트 Name</param>
        public void Disconnect(string name)
        {
            var callback = OperationContext.Current.GetCallbackChannel<INamedPipeCallbackService>();
            DisconnectEvent?.Invoke(this, new NamePipeConnectEventArgs(name, callback));
        }
    }
    /// <summary>
    /// 이름 파이프 연결 이벤트 객체
    /// </summary>
    public class NamePipeConnectEventArgs : EventArgs
    {
        /// <summary>
        /// 이름
        /// </summary>
        public string Name { get; private set; }
        /// <summary>
        /// 클라이언트 서비스
        /// </summary>
        public INamedPipeCallbackService ClinetService { get; private set; }
        /// <summary>
        /// 클라이언트 채널
        /// </summary>
        public IClientChannel ClientChannel => (IClientChannel)ClinetService;
        /// <summary>
        /// 매개 변수 지원
        /// </summary>
        public object[] Parameters { get; set; }
        /// <summary>
        /// 생성자
        /// </summary>
        /// <param name="name">클라이언트 이름</param>
        /// <param name="clientService">채널 통신처</param>
        public NamePipeConnectEventArgs(string name, INamedPipeCallbackService clientService)
        {
            Name = name;
            ClinetService = clientService;
        }
    }
}
