using System;
using System.Linq;
using Velretra.Messaging;
using Xunit;

namespace Velretra.Tests.Messaging;

public class ControlMessageTests
{
    [Fact]
    public void MessagesAreNumberedFromWmAppAsTheReceiveWindowMapsThemBack()
    {
        // A message without data goes as a plain window message, one with data as WM_COPYDATA.
        Assert.Null(new ControlMessage(ControlMessageType.QuitApp).Data);
        var message = new ControlMessage(ControlMessageType.AppendCaptureHistory, @"C:\a.mp4");
        Assert.Equal((ControlMessageType.AppendCaptureHistory, @"C:\a.mp4"), (message.MessageType, message.Data));

        // The numbers are the wire format between the processes.
        Assert.Equal(0x8001, ControlMessageType.QuitApp.ToMessageValue());
        Assert.Equal(0x800E, ControlMessageType.AppendCaptureHistory.ToMessageValue());
        Assert.Equal(0x8012, ControlMessageType.WarmupAbort.ToMessageValue());
        var types = Enum.GetValues(typeof(ControlMessageType)).Cast<ControlMessageType>().ToList();
        Assert.Equal(types, types.Select(t => (ControlMessageType)(t.ToMessageValue() - 0x8000)));
    }
}
