/*
 * Supplies the DSN string for Sentry error reporting as a fixed literal returned on each read.
 */
namespace Velretra.Base
{
    public static class Constants
    {
        public static string SentryDsn
        {
            get
            {
                return
                    "https://<public-key>:<secret-key>@sentry.io/<project-id>";
            }
        }
    }
}
