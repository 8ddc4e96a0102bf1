using System.Threading.Tasks;

namespace InvoiceAI.Application.AliasDictionary
{
    /// <summary>
    /// Fetches the shared alias dictionary: all of it, or only what changed since the version held.
    /// </summary>
    public interface IAliasDictionaryTransport
    {
        Task<AliasDictionaryPage> FetchAsync(int? since);
    }
}
