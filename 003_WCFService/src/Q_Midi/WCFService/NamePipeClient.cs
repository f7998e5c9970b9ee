using Q_Midi.WCFService.Model;
using Q_Midi.WCFService.Service;
using System;
using System.ServiceModel;

namespace Q_Midi.WCFService
{
    /// <summary>
    /// 이름 파이프 클라이언트
    /// </summary>
    public class NamePipeClient
    {
        /// <summary>
        /// many calss 지원하는 클라이언트 교류 채널
        /// MVVM 패턴 클래스 간끼리 통신 지원으로 객체멤버 지원
        /// </summary>
        public DuplexChannelFactory<INamePipeService> DuplexChannelFactory { get; private set; }
        /// <summary>
        /// 클라이언트 이름 지정
        /// </summary>
        public string ClientName { get; set; }
        /// <summary>
        /// 매개 변수 지원
        /// </summary>
        public object[] Parameters { get; set; }
        /// <summary>
        /// 서버 통신 전용 객체
        /// </summary>
        public INamePipeService ServerService { get; private set; }
        /// <summary>
        /// 클라이언트 통신 객체
        /// </summary>
        public INamedPipeCallbackService ClientService { get; private set; }
        /// <summary>
        /// 연결( 3단계 파이어 방식 )
        /// </summary>
        /// <param name="namedPipeCallbackClass"><see cref="INamedPipeCallbackService"/>통신 브릿지</param>
        /// <param name="chanelName">채널 이름</param>
        public NamePipeClient(INamedPipeCallbackService namedPipeCallbackClass, string chanelName)
        {
            var factory = new DuplexChannelFactory<INamePipeService>(new InstanceContext(namedPipeCallbackClass), new NetNamedPipeBinding(),
                new EndpointAddress(NamePipeAddress.QMidiAddress + chanelName));
            ClientService = namedPipeCallbackClass;
            DuplexChannelFactory = factory;
        }
        /// <summary>
        /// <see cref="IClientChannel"/>연결 & 서버 연결
        /// </summary>
        /// <returns>연결 성공 여부</returns>
        public bool Open()
        {
            IClientChannel client = null;
            try
            {
                var channel = DuplexChannelFactory.CreateChannel();
                client = channel as IClientChannel;
                if (client == null)
                {
                    return false;
                }
                client.Open();
                ServerService = channel;
                //서버 연결
                ServerService.Connect(ClientName, Parameters);
                return true;
            }
            catch (Exception)
            {
                client?.Abort();
                if (client != null && ReferenceEquals(ServerService, client))
                {
                    ServerService = null;
                }
                return false;
            }
        }
        /// <summary>
        /// 서버 연결 해제(nullable 지원)
        /// </summary>
        public void Close()
        {
            try
            {
                try
                {
                    ServerService?.Disconnect(ClientName);
                }
                catch (Exception)
                {
                }

                //클라이언트 채널 Close
                var channel = ServerService as IClientChannel;
                try
                {
                    channel?.Close();
                }
                catch (Exception)
                {
                    channel?.Abort();
                }
                //리소스 정리
                try
                {
                    DuplexChannelFactory?.Close();
                }
                catch (Exception)
                {
                    DuplexChannelFactory?.Abort();
                }
                DuplexChannelFactory = null;
                ServerService = null;
                ClientName = null;
                ClientService = null;
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// 서버 연결 체크
        /// </summary>
        public bool ChecakServerOpend()
        {
            return ServerService != null && (((IClientChannel)ServerService).State == CommunicationState.Opened
                    || DuplexChannelFactory.State == CommunicationState.Opening);
        }
    }
}
