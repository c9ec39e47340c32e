using System;
using System.Threading.Tasks;
using Talrivo.Desktop.Data;

namespace Talrivo.Desktop.Audio
{
    /// <summary>
    /// Kısa uyarı sesleri. Ses dosyası yok: her olay bilgisayarın kendi bip sesiyle ayrı bir ezgi
    /// çalar. Ayarlarda "Sesleri çal" kapalıysa sessiz kalır.
    /// </summary>
    public static class Sounds
    {
        public static void ScanOk() => Play((1800, 60));
        public static void ScanNew() => Play((1200, 70), (1600, 70));
        public static void Error() => Play((400, 180), (300, 220));
        public static void SaleDone() => Play((1000, 80), (1300, 80), (1700, 120));
        public static void PrintRequest() => Play((900, 90), (900, 90));
        public static void Connected() => Play((1300, 80), (1900, 110));

        /// <summary>
        /// Beep blocks until the tone ends, so the notes play on a pool thread and the caller (often
        /// the UI thread) never waits.
        /// </summary>
        private static void Play(params (int Hz, int Ms)[] notes)
        {
            if (!AppSettings.Current.SoundsEnabled) return;
            Task.Run(() =>
            {
                foreach (var (hz, ms) in notes)
                    Console.Beep(hz, ms);
            });
        }
    }
}
