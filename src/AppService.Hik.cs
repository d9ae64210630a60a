using System;

internal partial class AppService
{
    static bool IsHik(Cam c) { return c != null && string.Equals(c.vendor, "hikvision", StringComparison.OrdinalIgnoreCase); }
}
