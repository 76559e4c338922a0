/*
 * Runs Service1 in process by calling its non-public OnStart and OnStop through reflection and
 * talks to it over TCP in GB2312. An HttpListener on the URL the service posts to plays the SMS
 * gateway. Each gateway task answers exactly one request and returns its decoded form fields, so a
 * test must start one for every message it expects to reach the gateway. The service uses a fixed
 * port, so each test that starts it calls OnStop before finishing. The installer test only
 * inspects the installers that ProjectInstaller configures.
 */
using SmsconService;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;
using Xunit;
namespace SmsconService.Tests
{
    //App.config：服务端口18899，网关http://127.0.0.1:18898/sms/，由测试扮演
    public class ServiceTests
    {
        /// <summary>
        /// Both the messages sent and the replies read on the TCP side use this encoding.
        /// </summary>
        static readonly Encoding gb = Encoding.GetEncoding("GB2312");

        //像服务宿主一样调用OnStart、OnStop
        static void Call(Service1 service, string name, params object[] args)
        {
            typeof(Service1).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, args);
        }

        static Service1 Start()
        {
            Service1 service = new Service1();
            Call(service, "OnStart", new object[] { new string[0] });
            return service;
        }

        static string Send(TcpClient client, string message)
        {
            NetworkStream stream = client.GetStream();
            // With a 20-second timeout, a missing reply fails the test with an IOException instead
            // of hanging.
            stream.ReadTimeout = 20000;
            byte[] bts = gb.GetBytes(message);
            stream.Write(bts, 0, bts.Length);
            byte[] buffer = new byte[1024];
            // Assumes the whole reply arrives in one Read of at most 1024 bytes; only the bytes
            // actually read are decoded.
            return gb.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length));
        }

        //扮演网关：收一个请求，按status答复answer，返回收到的表单
        static Task<Dictionary<string, string>> Gateway(HttpListener listener, int status, string answer)
        {
            return Task.Run(() =>
            {
                HttpListenerContext ctx = listener.GetContext();
                string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                ctx.Response.StatusCode = status;
                byte[] bts = Encoding.UTF8.GetBytes(answer);
                ctx.Response.OutputStream.Write(bts, 0, bts.Length);
                ctx.Response.Close();
                // A value with '=' would be cut at that character, but form encoding sends it as
                // %3D, and UrlDecode also turns '+' back into spaces; a repeated key makes
                // ToDictionary throw.
                return body.Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => WebUtility.UrlDecode(p[1]));
            });
        }

        [Fact]
        public void StartListensAndStopClosesClientsAndPort()
        {
            Service1 service = Start();
            TcpClient client = new TcpClient("127.0.0.1", 18899);
            // A lone "x" is expected to be rejected as malformed; no gateway listens in this test.
            Assert.Equal("21:SMS send ERROR!格式或编码错误\r\n", Send(client, "x"));
            Call(service, "OnStop");
            // A Read that returns 0 means the service closed this connection when it stopped.
            Assert.Equal(0, client.GetStream().Read(new byte[16], 0, 16));
            // A refused connection shows that the listening socket was closed too.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 18899));
        }

        [Fact]
        public void UndefinedTypeIsMalformed()
        {
            Service1 service = Start();
            try
            {
                // The first digit is the message type, and 3 is not defined in MsgTypeEnum, so the
                // service is expected to reject the message as malformed.
                using (TcpClient client = new TcpClient("127.0.0.1", 18899))
                    Assert.Equal("21:SMS send ERROR!格式或编码错误\r\n", Send(client, "31113800138000机房告警"));
            }
            finally
            {
                Call(service, "OnStop");
            }
        }

        [Fact]
        public async Task MessagesGoThroughGatewayAndClientGetsItsAnswer()
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:18898/sms/");
            listener.Start();
            Service1 service = Start();
            try
            {
                using (TcpClient client = new TcpClient("127.0.0.1", 18899))
                {
                    // Must be started before Send, since Send blocks until the service replies,
                    // and the service replies only after the gateway answers.
                    Task<Dictionary<string, string>> sms = Gateway(listener, 200, "1");
                    Assert.Equal("20:SMS send OK!\r\n", Send(client, "11113800138000机房温度过高确认码5678"));
                    // The expected form holds id test01, which is not in the message, and content
                    // without the trailing 确认码5678.
                    Assert.Equal(new Dictionary<string, string> { { "id", "test01" }, { "type", "1" }, { "tel", "13800138000" }, { "content", "机房温度过高" } }, await sms);

                    Task<Dictionary<string, string>> call = Gateway(listener, 200, "2");
                    Assert.Equal("20:SMS send OK!\r\n", Send(client, "21113900139000机房断电"));
                    Assert.Equal(new Dictionary<string, string> { { "id", "test01" }, { "type", "2" }, { "tel", "13900139000" }, { "content", "机房断电" } }, await call);

                    // The 400 body is expected verbatim after the error prefix; the task is
                    // discarded because only the reply is checked.
                    _ = Gateway(listener, 400, "tel须为数字");
                    Assert.Equal("21:SMS send ERROR!tel须为数字\r\n", Send(client, "1021380013abc告警"));

                    // With the listener stopped, the post gets no HTTP response, so the reason is
                    // an exception message and only the prefix is checked.
                    listener.Stop();
                    Assert.StartsWith("21:SMS send ERROR!", Send(client, "11113800138000机房告警"));
                }
            }
            finally
            {
                // Runs even when an assertion fails, so the prefix and the service port are
                // released for the next test.
                listener.Close();
                Call(service, "OnStop");
            }
        }

        [Fact]
        public void InstallerRegistersAutomaticLocalSystemService()
        {
            ProjectInstaller installer = new ProjectInstaller();
            // Single throws unless there is exactly one installer of each kind.
            Assert.Equal(ServiceAccount.LocalSystem, installer.Installers.OfType<ServiceProcessInstaller>().Single().Account);
            ServiceInstaller service = installer.Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal("SmsconService", service.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, service.StartType);
        }
    }
}
