/*
 * Supplies the local clock time behind the ITimeProvider interface.
 */
using System;

namespace Velretra.Base;

public class TimeProvider : ITimeProvider
{
    public DateTime Now()
    {
        return DateTime.Now;
    }
}
