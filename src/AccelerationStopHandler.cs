using System.Threading.Tasks;
using CallaRio.Models;

namespace CallaRio
{
    /// <summary>
    /// 撤销加速启动所做的事 / undoes what starting acceleration did
    /// </summary>
    public static class AccelerationStopHandler
    {
        public static Task StopAcceleration()
        {
            return Task.Run(() =>
            {
                ProcessManager.Instance.StopMonitoring();
                AccelerateCore.StopAll();
                AccelerateTimer.Instance.Stop();
                GlobalData.Instance.IsAccelerationActive = false;
                GlobalData.Instance.ModeOneAccelerationSuccess = 0;
            });
        }
    }
}
