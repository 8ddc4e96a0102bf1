/*
 * Pairs an organization id with the transport that sends its feedback; neither value is checked
 * for null.
 */
using InvoiceAI.Application.Feedback;

namespace InvoiceAI.Infrastructure.Feedback
{
    public sealed class FeedbackTarget
    {
        public FeedbackTarget(string organizationId, IFeedbackTransport transport)
        {
            OrganizationId = organizationId;
            Transport = transport;
        }

        public string OrganizationId { get; }

        public IFeedbackTransport Transport { get; }
    }
}
