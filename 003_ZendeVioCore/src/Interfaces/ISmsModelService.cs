/*
 * Sends SMS messages for payment, password reset and expiry notices, each returning a bare Task.
 * Expiry notices come in pairs: a variant taking a count and an agent-order flag, and an Agent
 * variant taking a list of strings.
 */
using ZendeVio.Core.Entities;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZendeVio.Core.Interfaces
{
    public interface ISmsModelService
    {
        Task SendPayment(string mobile, long orderId);
        Task SendResetPassword(ZendeVio.Core.Entities.User user);
        Task SendUpcomingExpiryNotify(string mobile, int detailCount, bool isAgentOrder);
        Task SendUpcomingExpiryNotifyAgent(string mobile, List<string> ltAgentOrderTenant);
        Task SendExpiryNotify(string mobile, int detailCount, bool isAgentOrder);
        Task SendExpiryNotifyAgent(string mobile, List<string> ltAgentOrderTenant);
    }
}
