namespace InvoiceAI.Application.Notices
{
    /// <summary>
    /// Каков риск уже принятых строк.
    /// </summary>
    internal enum NoticeSeverity { Warning, Critical }
}
