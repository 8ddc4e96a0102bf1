namespace InvoiceAI.Presentation.Shared
{
    /// <summary>A numbered step of the import, or a plain cluster of controls.</summary>
    internal enum FrameKind
    {
        Step,
        Cluster
    }
}
