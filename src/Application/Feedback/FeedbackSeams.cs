namespace InvoiceAI.Application.Feedback
{
    /// <summary>Whether an organisation agreed to send matching feedback.</summary>
    public interface IFeedbackGate
    {
        bool IsEnabled(string organizationId);
        bool IsDisabled(string organizationId);
    }

    /// <summary>Where recorded payloads wait for transmission.</summary>
    public interface IFeedbackQueue
    {
        /// <summary>
        /// Takes one payload already serialised to JSON; the recorder calls it once per payload.
        /// </summary>
        void Enqueue(string organizationId, string payloadJson);
    }

    /// <summary>Kicks the transmitter once something was queued.</summary>
    public interface IFeedbackWake
    {
        /// <summary>
        /// The recorder calls this once after the whole batch is queued, and not at all when
        /// nothing was queued.
        /// </summary>
        void Wake();
    }
}
