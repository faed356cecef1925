using System;
using System.Globalization;

namespace TorraLia.HuginS1
{
    /// <summary>Tutarların Türkçe metin, Hugin JSON ve decimal arasında dönüşümü.</summary>
    public static class NumberUtil
    {
        private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

        /// <summary>"12,50" biçimi.</summary>
        public static string ToTurkish(decimal value) => value.ToString("0.00", Turkish);

        /// <summary>"12,50" ve "12.50" okunur; boş ya da okunamayan değer 0'dır.</summary>
        public static decimal Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return 0m;
            text = text.Trim();
            // Son görülen ayraç ondalık ayracıdır.
            var culture = text.LastIndexOf(',') > text.LastIndexOf('.') ? Turkish : CultureInfo.InvariantCulture;
            return decimal.TryParse(text, NumberStyles.Number, culture, out var value) ? value : 0m;
        }

        /// <summary>Hugin JSON'undaki tutar: iki haneye yuvarlanmış decimal.</summary>
        public static decimal ToHuginAmount(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero) + 0.00M;
    }
}
