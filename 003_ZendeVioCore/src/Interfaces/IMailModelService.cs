/*
 * Builds payment and password reset email bodies, with send methods that take an email and order
 * id, or a user.
 */
using ZendeVio.Core.Entities;
using System.Threading.Tasks;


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
