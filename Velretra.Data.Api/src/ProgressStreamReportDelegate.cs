/*
 * Declares the handler signature for progress events carrying ProgressStreamReportEventArgs.
 */
using System.Net.Http;
using System.Net.Http.Headers;

namespace Velretra.Data.Api
{
    public delegate void ProgressStreamReportDelegate(object sender, ProgressStreamReportEventArgs args);
}
