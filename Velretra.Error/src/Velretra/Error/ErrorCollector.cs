/*
 * Static entry point for reporting exceptions without injecting a collect service.
 * SetErrorCollectService swaps the process-wide target, and SendException forwards each exception
 * to it in the background. Until a service is set, the null service receives every exception and
 * drops it.
 */
using System;
using System.Threading.Tasks;

namespace Velretra.Error
{
    /*
     * Sentryにエラーを送信するUtility。
     * ログ送信の必要がないメソッドにDIで参照したくないエラーを渡しDIすると、
     * 使われてないエラーが紛れ込んで邪魔なので、それを防ぐためのUtility。
     * エラー送信の処理の切り替えはSetErrorCollectServiceメソッドで行う。
    */
    public static class ErrorCollector
    {
        /// <summary>
        /// Volatile, so a service set on one thread is seen by senders on other threads.
        /// </summary>
        private static volatile IErrorCollectService _errorCollectService = new NullErrorCollectService();

        public static void SetErrorCollectService(IErrorCollectService errorCollectService)
        {
            _errorCollectService = errorCollectService;
        }

        public static void SendException(Exception ex)
        {
            // Not awaited: the caller returns at once, and any failure stays inside the task,
            // where the catch swallows it.
            SendExceptionIgnoringError(ex);
        }

        private static async Task SendExceptionIgnoringError(Exception ex)
        {
            try
            {
                await _errorCollectService.SendExceptionAsync(ex);
            }
            catch (Exception) { }
        }
    }
}
