using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Talrivo.Desktop.License {
    /// <summary>Lisans sunucusuyla ve lisans dosyasıyla konuşulan JSON: alan adları camelCase.</summary>
    public static class Json {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
        };

        /// <summary>Geçerli JSON olmayan metin (ör. bir hata sayfası) null verir.</summary>
        public static T? Parse<T>(string json) where T : class {
            try {
                return JsonConvert.DeserializeObject<T>(json, Settings);
            } catch (JsonException) {
                return null;
            }
        }

        public static string Write(object value) {
            return JsonConvert.SerializeObject(value, Settings);
        }
    }
}
