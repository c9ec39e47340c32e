using System;
using Talrivo.Desktop.Data;

namespace Talrivo.Desktop.Services;

/// <summary>Okuyucunun aynı barkodu art arda yollamasını (çift okutma) eler.</summary>
public static class ScanGuard
{
    private static string? _lastCode;
    private static long _lastAt;

    /// <summary>
    /// False when the same code comes again within AppSettings.ScanRepeatMs of the previous read;
    /// 0 turns the guard off. Each read, refused or not, restarts the window, so a product held in
    /// front of the reader is not counted again.
    /// </summary>
    public static bool Accept(string code)
    {
        long now = Environment.TickCount64;
        int window = AppSettings.Current.ScanRepeatMs;
        bool repeat = window > 0 && code == _lastCode && now - _lastAt < window;
        _lastCode = code;
        _lastAt = now;
        return !repeat;
    }
}
