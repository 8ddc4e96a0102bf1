namespace InvoiceAI.Presentation.Shared
{
    /// <summary>Where a step stands: not reached yet, the one to do now, reached, or done.</summary>
    internal enum StepState
    {
        Upcoming,
        Current,
        Reached,
        Done
    }
}
