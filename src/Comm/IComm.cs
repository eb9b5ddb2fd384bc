/*
 * Transport contract shared by the serial and UDP links: open, close, flush, and byte-count writes
 * and reads that report success or bytes read.
 */
using System.Threading.Tasks;

namespace MGConfig.Comm
{
    public interface IComm
    {
        string TargetAddress { get; set; }
        string BindingIpAddress { get; set; }
        string RecentPeerAddress { get; set; }

        bool Open();
        void Close();
        void Flush();
        Task<bool> WriteAsync(byte[] buffer, int count);
        Task<int> ReadAsync(byte[] buffer, int count);
    }
}
