using Q_Midi.WCFService.Model;
using System;

namespace Q_Midi.WCFService.Service
{
    /// <summary>
    /// callback 클라이언트 서비스
    /// </summary>
    public class NamePipeCallbackService : INamedPipeCallbackService
    {
        /// <summary>
        /// 종료 이벤트
        /// </summary>
        public event CloseEventHandler CloseEvent;
        /// <summary>
        /// 종료 이벤트 핸들러
        /// </summary>
        /// <param name="sender">보내는 객체</param>
        /// <param name="e">이벤트 카테코리</param>
        public delegate void CloseEventHandler(object sender, EventArgs e);
        /// <summary>
        /// 파이프 통신을 통한 클래스 간의 통신
        /// 포트 모드를 통한 전달
        /// </summary>
        public event SendSimulatorDataEventHandler SendSimulatorDataEvent;
        /// <summary>
        /// 데이터 전달 이벤트 핸들러
        /// </summary>
        /// <param name="sender">보내는 객체</param>
        /// <param name="e">전달 데이터</param>
        public delegate void SendSimulatorDataEventHandler(object sender, QLcdSimulatorDataContract e);
        /// <summary>
        /// 종료
        /// </summary>
        public void Close()
        {
            CloseEvent?.Invoke(this, new EventArgs());
        }
        public void SendSimulatorData(QLcdSimulatorDataContract composite)
        {
            SendSimulatorDataEvent?.Invoke(this, composite);
        }
    }
}
