/*
 * Init takes a logger, and IntegrateNotificationDataDto then handles one notification DTO
 * asynchronously.
 */
using Mitaro3Toolkit;
using System.Threading.Tasks;

namespace One
{
    public interface INotificationHelperManager
    {
        void Init(IMitaroLogger mitaroLogger);
        Task IntegrateNotificationDataDto(NotificationDataDto notificationDataDto);
    }
}
