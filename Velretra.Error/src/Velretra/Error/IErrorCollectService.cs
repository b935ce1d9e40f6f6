/*
 * Contract for an error backend: send exceptions or messages asynchronously, and record
 * categorized breadcrumb trails.
 */
using System.Threading.Tasks;

namespace Velretra.Error
{
    public interface IErrorCollectService
    {
        Task SendExceptionAsync(System.Exception ex);
        Task SendMessageAsync(string message);
        void AddTrail(string category, string message);
    }
}
