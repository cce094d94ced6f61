/*
 * Builds mail bodies as strings and sends them; payment sending takes an address and order id
 * rather than the OrderMain the body builder needs.
 */
using System.Threading.Tasks;
using ZendeVio.Core.Entities;

namespace ZendeVio.Core.Interfaces
{
    public interface IMailModelService
    {
        Task<string> GetMailBodyPayment(OrderMain mainObj);

        Task SendPayment(string email, long orderId);

        Task<string> GetMailBodyResetPassword(User user);

        Task SendResetPassword(User user);
    }
}
