/*
 * Supplies the current UTC time through IClock from the system clock.
 */
using System;

namespace DalreTia.Core;

public sealed class SystemClock : IClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
