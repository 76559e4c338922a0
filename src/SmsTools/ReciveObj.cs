/*
 * Bundles a socket with the buffer that reads from it fill; both fields are public and can be
 * replaced.
 */
using System.Net.Sockets;
namespace SmsTools
{
    /// <summary>
    /// 异步接收的状态：连接和接收缓冲
    /// </summary>
    public class ReciveObj
    {
        public Socket socket;
        public byte[] bts;

        public ReciveObj(Socket socket, byte[] bts)
        {
            this.socket = socket;
            this.bts = bts;
        }
    }
}
