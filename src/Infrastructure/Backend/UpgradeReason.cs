namespace InvoiceAI.Infrastructure.Backend
{
    /// <summary>
    /// Причина запроса перехода на лицензию: заканчивается или уже закончилась.
    /// </summary>
    public enum UpgradeReason
    {
        RunningLow,

        Exhausted
    }
}
