using System.Threading.Tasks;

namespace InvoiceAI.Application.Workstation
{
    /// <summary>Sends the serialized environment report.</summary>
    public interface IEnvironmentTransport
    {
        Task<EnvironmentSendOutcome> SendAsync(string payloadJson);
    }
}
