using System.Threading.Tasks;

namespace InvoiceAI.Application.Feedback
{
    /// <summary>Sends one serialized feedback payload to the server.</summary>
    public interface IFeedbackTransport
    {
        Task<FeedbackSendResult> SendAsync(string payloadJson);
    }
}
