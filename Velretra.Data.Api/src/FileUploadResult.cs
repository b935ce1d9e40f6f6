/*
 * Carries the identifiers, token, URL and team name that each IApiClient upload returns.
 */
namespace Velretra.Data.Api
{
    public class FileUploadResult
    {
        public string VelretraId { get; set; }

        public string Token { get; set; }

        public string VelretraUrl { get; set; }

        public string TeamName { get; set; }
    }
}
