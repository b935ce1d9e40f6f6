using System;
using System.Net;
using System.Net.Http;
using Velretra.Base.Exceptions;
using Velretra.Error;
using Velretra.Error.UI;
using Velretra.UI.Common;
using Xunit;

namespace Velretra.Tests.Error;

public class ErrorDisplayerTests : IDialogService
{
    private string _shown;

    public void ShowErrorDialog(string message) => _shown = message;

    private string Display(Exception ex, string message)
    {
        new ErrorDisplayer(this, "Velretra/1.0").DisplayError(ex, message);
        Assert.Contains("Velretra/1.0", _shown);
        return _shown;
    }

    [Fact]
    public void BuildsTheTextForEachExceptionType()
    {
        var http = Display(new FailHttpStatusException(HttpStatusCode.NotFound, "Not Found", "no such video"), "Upload failed");
        Assert.StartsWith("Upload failed", http);
        Assert.Contains("404 Not Found", http);
        Assert.Contains("no such video", http);

        var request = Display(new HttpRequestException("send failed", new WebException("connection reset")), null);
        Assert.Contains("send failed", request);
        Assert.Contains("connection reset", request);

        // The aggregate shows its first inner exception; a missing file shows its name only.
        var file = Display(new AggregateException(new RequiredFileNotFoundException("/opt/velretra/lame.exe")), null);
        Assert.StartsWith("File not found : lame.exe\r\n" + Multilingual.Search(Multilingual.Key.ErrorRequiredFileNotFound), file);

        var id = Display(new VelretraIdStoreException("save", "id.txt", "/home/u/Velretra", "denied"), null);
        Assert.StartsWith(Multilingual.Search(Multilingual.Key.ErrorVelretraIdStoreFailed), id);
        Assert.Contains(Multilingual.Search(Multilingual.Key.SaveLocation) + ": /home/u/Velretra", id);

        // Only an empty message appends the whole exception text.
        var other = new InvalidOperationException("odd", new Exception("cause"));
        Assert.Equal("Error: odd\r\nInnerError: cause\r\nVersion: Velretra/1.0", Display(other, null));
        Assert.EndsWith(other.ToString(), Display(other, ""));
    }
}
