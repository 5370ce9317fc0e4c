/*
 * Declares the asynchronous contract for sending toast text tagged with an app version.
 */
using System.Threading.Tasks;

namespace MessageToast
{
    public interface IMessageDispatcher
    {
        Task SendToastMessageAsync(string messageBody, int version);
    }
}
