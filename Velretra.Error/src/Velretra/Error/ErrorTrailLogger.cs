/*
 * Static holder for a collect service that receives breadcrumb trails. The field starts null, so
 * AddTrail does nothing until SetErrorCollectService supplies a service.
 */
namespace Velretra.Error
{
    /*
     * Sentryにerror trailを送信するUtility。
     * ログ送信の必要がないメソッドにDIで参照したくないエラーを渡しDIすると、
     * 使われてないエラーが紛れ込んで邪魔なので、それを防ぐためのUtility。
     * エラー送信の処理の切り替えはSetErrorCollectServiceメソッドで行う。
    */
    public static class ErrorTrailLogger
    {
        private static volatile IErrorCollectService _errorCollectService;

        public static void SetErrorCollectService(IErrorCollectService errorCollectService)
        {
            _errorCollectService = errorCollectService;
        }

        public static void AddTrail(string category, string message)
        {
            _errorCollectService?.AddTrail(category, message);
        } 
    }
}
