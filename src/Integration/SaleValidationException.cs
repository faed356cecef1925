using System;

namespace TorraLia.HuginS1.Integration
{
    /// <summary>Satış isteği doğrulama hatası; hata kodunu <see cref="Code"/> taşır.</summary>
    public class SaleValidationException : Exception
    {
        public string Code { get; }

        public SaleValidationException(string message, string code) : base(message)
        {
            Code = code;
        }
    }
}
