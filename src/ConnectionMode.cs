namespace TorraLia.HuginS1
{
    /// <summary>Cihaza bağlantı yolu: yerel ağda doğrudan ya da TSM Gateway üzerinden.</summary>
    public enum ConnectionMode
    {
        Local,
        Cloud
    }
}
