/*
 * Collect service that does nothing. Both send methods return an already completed task, so
 * awaiting them finishes at once, and AddTrail ignores its input.
 */
using System.Threading.Tasks;

namespace Velretra.Error
{
    /*
     * Sentryにエラーを送そうのくせに、実際にはどのエラーも受け取らないクラス
     * 送信処理を行わないときに使い、DI経由でSentryサービスが使われるのを防ぐのが役割
    */
    internal class NullErrorCollectService : IErrorCollectService
    {
        public Task SendExceptionAsync(System.Exception ex)
        {
            return Task.FromResult(0);
        }

        public Task SendMessageAsync(string message)
        {
            return Task.FromResult(0);
        }

        public void AddTrail(string category, string message)
        {
        }
    }
}
