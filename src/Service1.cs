/*
 * Runs a TCP listener as a Windows service that takes text requests from clients, parses each one
 * into an SmsMessage and hands it to a SendMessageThread on its own thread. OnStart reads the
 * encoding name, an id and the port from appSettings, binds the listening socket and starts a
 * background accept loop. Each accepted socket is stored in a shared dictionary keyed by its
 * remote endpoint and served by a chain of asynchronous receives. Parse errors are written back on
 * the same socket. StopSocket, called from OnStop, closes the stored clients, aborts the accept
 * thread and closes the listener.
 */
using SmsTools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.ServiceProcess;
using System.Net;
using System.Net.Sockets;
using System.Configuration;
using System.IO;
namespace SmsconService
{
    public class Service1 : ServiceBase
    {
        /// <summary>
        /// Reloaded from appSettings on every start and used by the receive callback to decode
        /// input and encode error replies, so it must be a name Encoding.GetEncoding accepts.
        /// </summary>
        public static string encode = "";
        /// <summary>
        /// Passed unchanged to every SendMessageThread.
        /// </summary>
        public static string macnetsId = "";
        //线程
        private Thread td;
        //服务启停动作：false未启动 ture启动
        private bool serviceState = false;
        //静态变量client连接集合
        private static Dictionary<string, Socket> clientConnectionItems = new Dictionary<string, Socket>();
        // 服务器端监听socket.
        Socket s = null;
        private System.ComponentModel.IContainer components = null;
        public Service1()
        {
            InitializeComponent();
        }

        //服务启动方法
        protected override void OnStart(string[] args)
        {
            //刷新配置文件
            ConfigurationManager.RefreshSection("appSettings");
            // ToString on a missing key throws, so the Encoding, MacnetsId and Port settings must
            // all exist.
            encode = ConfigurationManager.AppSettings["Encoding"].ToString();
            macnetsId = ConfigurationManager.AppSettings["MacnetsId"].ToString();
            // serviceState is set after a start and cleared by StopSocket; a second OnStart while
            // it is set closes the sockets instead of opening a new listener.
            if (!serviceState)
            {
                string port = ConfigurationManager.AppSettings["Port"].ToString();
                // Listens on all IPv4 interfaces; a non-numeric port makes Convert.ToInt32 throw,
                // and a value outside 0 to 65535 makes IPEndPoint throw.
                IPEndPoint ie = new IPEndPoint(IPAddress.Any, Convert.ToInt32(port));
                s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // Bind raises SocketException when the port is already in use; Listen queues up to
                // 10 pending connections.
                try
                {
                    //绑定
                    s.Bind(ie);                    
                    //监听
                    s.Listen(10);                    
                }
                catch (SocketException)
                {
                    SmsTools.LogUtil.Log("端口：" + port + "已被占用");
                    System.Diagnostics.Process.GetCurrentProcess().Kill();
                    this.OnStop();
                }     
                //打开线程监听
                td = new Thread(listener);
                // A background thread does not keep the process alive once the service stops.
                td.IsBackground = true;
                td.Start();
            }
            else
            {
                StopSocket();
            }
            serviceState = true;
        }

        //监听请求
        private void listener()
        {
            Socket s2 = null;
            // Accept blocks until a client connects; errors are logged and the loop continues, so
            // it ends only when the thread is aborted or the process exits.
            while (true)
            {
                try
                {
                    //如果监听到连接请求
                    s2 = s.Accept();
                    IPAddress clientIp = (s2.RemoteEndPoint as IPEndPoint).Address;
                    int clientPort = (s2.RemoteEndPoint as IPEndPoint).Port;
                    SmsTools.LogUtil.Log("连接服务端成功！\r\n本地IP:" + clientIp + "，本地端口" + clientPort);
                    //存入对象
                    string key=s2.RemoteEndPoint.ToString();
                    // The key is the remote endpoint text, which EndSocket recomputes to remove
                    // the entry; if the key is already present, the first socket is kept.
                    lock (clientConnectionItems)
                    {
                        if (!clientConnectionItems.ContainsKey(key))
                            clientConnectionItems.Add(key, s2);
                    }
                    //创建该连接线程
                    ParameterizedThreadStart threadStart = new ParameterizedThreadStart(recve);                    
                    Thread thread = new Thread(threadStart);
                    thread.IsBackground = true;
                    // The per-connection thread only posts the first asynchronous receive and then
                    // finishes; later reads run on callback threads.
                    thread.Start(s2);
                }
                catch (Exception e)
                {
                    SmsTools.LogUtil.Log(e.Message);
                }
            }            
        }

        /// <summary>
        /// 接收消息
        /// </summary>
        /// <param name="socek"></param>
        private void recve(object socek)
        {          
            Socket obj =socek as Socket;
            try
            {
                byte[] buffer = new byte[1024];
                // ReciveObj carries the socket and its 1024-byte buffer to ReceiveCallback, so
                // each read yields at most 1024 bytes.
                obj.BeginReceive(buffer, 0, buffer.Length, SocketFlags.None, ReceiveCallback, new SmsTools.ReciveObj(obj, buffer));
            }
            catch (Exception e)
            {
                try
                {
                    string log = "客户端" + obj.RemoteEndPoint + "已经中断连接\r\n" + e.Message + "\r\n";
                    EndSocket(obj, log);
                }
                catch { }
            }
        }

        
        void ReceiveCallback(IAsyncResult result)
        {
            SmsTools.ReciveObj obj = (SmsTools.ReciveObj)result.AsyncState;
            try
            {
                // A zero byte count means the client closed its side, so the entry is removed and
                // no further receive is posted.
                int length = obj.socket.EndReceive(result);
                result.AsyncWaitHandle.Close();
                if (length == 0)
                {
                    string log = "客户端" + obj.socket.RemoteEndPoint + "已经中断连接";
                    EndSocket(obj.socket, log);
                    return;
                }
                //解析消息
                string str = Encoding.GetEncoding(encode).GetString(obj.bts, 0, length).TrimEnd('\0');                
                SmsTools.LogUtil.Log("收到数据->" + str);
                //分析消息，判断短信息或电话及号码和内容
                SmsMessage msg = new SmsMessage();
                try
                {
                    // Text that is empty after trailing NUL characters are trimmed produces no
                    // message, and a parse failure sends the exception text back to the client.
                    if (!string.IsNullOrEmpty(str))
                        msg = analysis(str);
                    else
                        msg = null;
                }
                catch (Exception ex)
                {
                    obj.socket.Send(Encoding.GetEncoding(encode).GetBytes("21:SMS send ERROR!" + ex.Message + "\r\n"));
                    msg = null;
                    LogUtil.Log("21:SMS send ERROR!"+ex.Message+"->"+str);
                }
                //发送短信
                if (msg != null)
                {
                    // Sending runs on a separate background thread so that a slow send does not
                    // delay the next receive on this socket.
                    SendMessageThread sm = new SendMessageThread(msg, macnetsId, obj.socket, Encoding.GetEncoding(encode));
                    Thread thre = new Thread(sm.run);
                    thre.IsBackground = true;
                    thre.Start();
                }
                //继续异步接收
                byte[] Receivedbyte = new byte[obj.bts.Length];
                // A fresh buffer of the same size is posted, which keeps one pending receive per
                // connection; the chain stops only on the zero-length path or the exception path.
                obj.socket.BeginReceive(Receivedbyte, 0, Receivedbyte.Length, SocketFlags.None, ReceiveCallback, new SmsTools.ReciveObj(obj.socket, Receivedbyte));
            }
            catch (Exception ex)
            {
                //停止服务时连接已关闭，RemoteEndPoint会抛出异常
                try
                {
                    string log = "客户端" + obj.socket.RemoteEndPoint + "已经中断连接\r\n"+ex.Message+"\r\n";
                    EndSocket(obj.socket, log);
                }
                catch { }
            }
        }
        
        /// <summary>
        /// 关闭连接
        /// </summary>
        /// <param name="s"></param>
        /// <param name="log"></param>
        private void EndSocket(Socket s,string log)
        {
            try
            {
                // Removal uses the same endpoint text as the listener's key; if RemoteEndPoint
                // throws, the catch skips both the close and the log.
                lock (clientConnectionItems)
                {
                    clientConnectionItems.Remove(s.RemoteEndPoint.ToString());
                }
                s.Close();
                SmsTools.LogUtil.Log(log);
            }
            catch { }
        }       

        /// <summary>
        /// Expects a one-digit type, a two-digit number length N, N characters of number, then
        /// content ending before the marker text if it is present. Example: "11112345678901hello"
        /// gives type 1, N 11, Tel "12345678901" and Content "hello". With the marker appended,
        /// IndexOf returns 19, so the content length is 19-3-11=5.
        /// </summary>
        private SmsTools.SmsMessage analysis(string str)
        {
            try
            {
                SmsTools.SmsMessage sms = new SmsTools.SmsMessage();
                // A non-digit first character makes int.Parse throw, which the catch below turns
                // into the format error.
                sms.Type = EnumHelper.GetEnumFromInt<MsgTypeEnum>(int.Parse(str.Substring(0, 1)));
                sms.Tel = str.Substring(3, int.Parse(str.Substring(1, 2)));
                // A marker that appears within the first 3+N characters gives a negative length,
                // so Substring throws.
                int index = str.IndexOf("确认码");
                if (index < 0)
                    sms.Content = str.Substring(3 + int.Parse(str.Substring(1, 2)));
                else
                    sms.Content = str.Substring(3 + int.Parse(str.Substring(1, 2)), index - 3 - int.Parse(str.Substring(1, 2)));
                return sms;
            }
            catch (Exception)
            {
                // Every failure is replaced by one fixed message, and ReceiveCallback sends that
                // message back to the client.
                throw new Exception("格式或编码错误");
            }
        }

        /// <summary>
        /// 停止连接
        /// </summary>
        private void StopSocket()
        {
            // Holding the lock keeps the listener and EndSocket from changing the dictionary
            // during the loop; errors on one socket are ignored so the rest still close.
            lock (clientConnectionItems)
            {
                if (clientConnectionItems != null && clientConnectionItems.Count > 0)
                {
                    try
                    {
                        foreach (Socket s in clientConnectionItems.Values)
                        {
                            try
                            {
                                s.Shutdown(SocketShutdown.Both);
                                s.Close();
                            }
                            catch { }
                        }
                    }
                    catch { }

                    //清除缓存
                    clientConnectionItems.Clear();
                }
            }

            if (s != null)
            {
                //先中止监听线程，再关闭：先关闭会让监听线程在已关闭的socket上空转报错
                if (td != null)
                    td.Abort();
                s.Close();//关闭
            }
            // Clearing the flag lets the next OnStart open a new listener.
            serviceState = false;
        }

        //停止服务方法
        protected override void OnStop()
        {           
            // Client sockets close first, then the accept thread and the listener.
            StopSocket();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
