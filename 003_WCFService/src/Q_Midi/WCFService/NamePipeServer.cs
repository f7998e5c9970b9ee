/*
 * Hosts a named-pipe WCF endpoint at the Q_Midi base address plus a channel name, and relays
 * client connect and disconnect notifications to this object's own events. The constructor
 * subscribes to NamePipeService's static events and builds the host, Open starts listening and
 * turns any failure into false, and Close unsubscribes and then closes the host. Because those
 * service events are static, every NamePipeServer alive in the process hears connects from every
 * host, not only its own.
 */
using Q_Midi.WCFService.Model;
using Q_Midi.WCFService.Service;
using System;
using System.ServiceModel;

namespace Q_Midi.WCFService
{
    /// <summary>
    /// 이름 파이프 서버
    /// </summary>
    public class NamePipeServer
    {
        /// <summary>
        /// 연결 이벤트
        /// </summary>
        public event EventHandler<NamePipeConnectEventArgs> CilentConnectEvent;
        /// <summary>
        /// 연결 해제 이벤트
        /// </summary>
        public event EventHandler<NamePipeConnectEventArgs> ClientDisConnentEvent;
        /// <summary>
        /// 서비스 호스트
        /// </summary>
        public ServiceHost ServiceHost { get; private set; }
        /// <summary>
        /// 네임 파이프 바인딩
        /// </summary>
        public NetNamedPipeBinding NamedPipeBinding { get; private set; }
        /// <summary>
        /// 생성자
        /// </summary>
        /// <param name="chanelGuid">채널구분 Guid</param>
        public NamePipeServer(Guid chanelGuid)
            : this(chanelGuid.ToString())
        { 
        }
        /// <summary>
        /// 생성자
        /// </summary>
        /// <param name="chanelName">채널구분 Name</param>
        public NamePipeServer(string chanelName)
        {
            // Static subscriptions keep this instance referenced by NamePipeService until Close
            // removes them.
            NamePipeService.ConnectEvent += OnServiceConnect;
            NamePipeService.DisconnectEvent += OnServiceDisconnect;
            // A maximum ReceiveTimeout stops idle client sessions from being dropped by the
            // binding.
            var binding = new NetNamedPipeBinding() { ReceiveTimeout = TimeSpan.MaxValue };

            // Passing the type rather than an instance lets the PerSession behavior create one
            // NamePipeService per client session.
            var serviceHost = new ServiceHost(typeof(NamePipeService));
            serviceHost.AddServiceEndpoint(typeof(INamePipeService), binding, NamePipeAddress.QMidiAddress + chanelName);
            ServiceHost = serviceHost;
            NamedPipeBinding = binding;
        }
        private void OnServiceConnect(object sender, NamePipeConnectEventArgs e)
        {
            // The sender stays the per-session service, and e.ClinetService is that client's
            // callback channel.
            CilentConnectEvent?.Invoke(sender, e);
        }
        private void OnServiceDisconnect(object sender, NamePipeConnectEventArgs e)
        {
            ClientDisConnentEvent?.Invoke(sender, e);
        }
        /// <summary>
        /// 서비스 활성화
        /// </summary>
        /// <returns>서비스 활성화 성공여부</returns>
        public bool Open()
        {
            try
            {
                // A ServiceHost opens only once, so calling Open again after Close or after a
                // failed open throws and returns false.
                ServiceHost.Open();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// 서비스 비활성화
        /// </summary>
        public void Close()
        {
            // Handlers are removed even if the host was never opened or fails to close.
            NamePipeService.ConnectEvent -= OnServiceConnect;
            NamePipeService.DisconnectEvent -= OnServiceDisconnect;
            try
            {
                ServiceHost.Close();
            }
            catch (Exception)
            {
            }
        }
    }
}
