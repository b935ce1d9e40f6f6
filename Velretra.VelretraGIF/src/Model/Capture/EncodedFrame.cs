/*
 * Pairs the bytes of an encoded frame with its timestamp, both fixed at construction.
 */
using System;

namespace Velretra.VelretraGIF.Model.Capture;

public class EncodedFrame
{
    public DateTimeOffset Timestamp { get; private set; }
    public byte[] Data { get; private set; }

    public EncodedFrame(DateTimeOffset timestamp, byte[] data)
    {
        Timestamp = timestamp;
        Data = data;
    }
}
