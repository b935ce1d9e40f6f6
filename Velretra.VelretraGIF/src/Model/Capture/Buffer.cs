/*
 * Holds a byte array; the reference passed in is kept, not copied.
 */
using System;

namespace Velretra.VelretraGIF.Model.Capture;

public class Buffer
{
    public byte[] Data { get; private set; }

    public Buffer(byte[] data)
    {
        Data = data;
    }
}
