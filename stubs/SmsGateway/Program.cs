// 短信网关的替身（stub）：真正的短信和语音网关是外部服务器，这里拿不到。
// 它在服务配置里SmsUrl的地址上收POST表单（id、type、tel、content），检查后把每条消息记一行到
// 配置文件旁的outbox.txt并打印，答复200和流水号；不合格的答复400和原因。
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Xml.Linq;
namespace SmsGateway
{
    static class Program
    {
        static void Main(string[] args)
        {
            //网关地址取自服务的配置文件
            string config = args.Length > 0 ? args[0] : "src/App.config";
            string url = XDocument.Load(config).Descendants("add").First(e => (string)e.Attribute("key") == "SmsUrl").Attribute("value").Value;
            string outbox = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(config)), "outbox.txt");
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            Console.WriteLine("短信网关替身：" + url);
            int no = 0;
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                var form = HttpUtility.ParseQueryString(new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd());
                string tel = form["tel"] ?? "";
                string answer = null;
                if (ctx.Request.HttpMethod != "POST")
                    answer = "只收POST";
                else if (string.IsNullOrEmpty(form["id"]))
                    answer = "缺少id";
                else if (form["type"] != "1" && form["type"] != "2")
                    answer = "type须为1（短信）或2（电话）";
                else if (tel.Length == 0 || !tel.All(c => c >= '0' && c <= '9'))
                    answer = "tel须为数字";
                else if (string.IsNullOrEmpty(form["content"]))
                    answer = "content为空";
                if (answer != null)
                {
                    ctx.Response.StatusCode = 400;
                }
                else
                {
                    answer = (++no).ToString();
                    string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + form["id"] + "\t" + form["type"] + "\t" + tel + "\t" + form["content"];
                    File.AppendAllText(outbox, line + "\n");
                    Console.WriteLine(line);
                }
                byte[] bts = Encoding.UTF8.GetBytes(answer);
                ctx.Response.ContentType = "text/plain; charset=utf-8";
                ctx.Response.OutputStream.Write(bts, 0, bts.Length);
                ctx.Response.Close();
            }
        }
    }
}
