/*
 * Eight scenario values. Their order gives them the integers 0 to 7, so reordering changes any
 * stored or cast numbers.
 */
namespace TorraLia.HuginS1.Integration
{
    /// <summary>Servis testi senaryoları (<see cref="ServiceTests.Build"/>).</summary>
    public enum ServiceTestKind
    {
        Cash,
        MultiProduct,
        CreditCard,
        CardCancelToCash,
        SplitPayment,
        OpenSale,
        PayPendingCash,
        PayPendingCard
    }
}
