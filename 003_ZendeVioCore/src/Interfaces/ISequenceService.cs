/*
 * Issues sequence numbers as strings for a sequence type and user, optionally under an extra
 * string key.
 */
using ZendeVio.Core.Enums;
using System.Threading.Tasks;

namespace ZendeVio.Core.Interfaces
{
    public interface ISequenceService
    {
        Task<string> GetNum(Enums.Sequence.Type enType, long userId);
        Task<string> GetNum(Enums.Sequence.Type enType, string seqKey, long userId);
    }
}
