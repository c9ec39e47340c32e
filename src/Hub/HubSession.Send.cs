using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Talrivo.Desktop.Hub
{
    public sealed partial class HubSession
    {
        /// <summary>
        /// Telefona tek satırlık bir mesaj yollar: Handle'ın okuduğu biçimin aynısı, {"type", "body"}.
        /// Okuma döngüsü, havuz iş parçacığı, zamanlayıcı ve arayüz aynı anda yazabildiği için
        /// yazım _writeLock altında yapılır. Kapalı ya da kopmuş bağlantıya yazmak oturumu kapatır;
        /// hata çağırana atılmaz.
        /// </summary>
        internal void Send(string type, JObject body)
        {
            string line = new JObject { ["type"] = type, ["body"] = body }.ToString(Formatting.None);
            try
            {
                lock (_writeLock)
                {
                    if (_closed) return;
                    _writer.Write(line);
                    _writer.Write('\n');
                    _writer.Flush();
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException
                                       || ex is InvalidOperationException || ex is NotSupportedException)
            {
                Dispose();
            }
        }
    }
}
