/*
 * Posts one parsed message as a form of id, numeric type, tel and content to the URL in the SmsUrl
 * app setting, then logs the outcome and sends the client one CRLF-terminated answer line in the
 * connection's encoding. A success status from the gateway gives "20:SMS send OK!", and a failure
 * gives "21:SMS send ERROR!" followed by a reason. A failed reply to the client is logged rather
 * than thrown.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
namespace SmsTools
{
    /// <summary>
    /// 发送线程：把消息提交给短信网关（配置SmsUrl），按网关的答复回复客户端
    /// </summary>
    public class SendMessageThread
    {
        private SmsMessage msg;
        private string macnetsId;
        private Socket socket;
        private Encoding encoding;

        public SendMessageThread(SmsMessage msg, string macnetsId, Socket socket, Encoding encoding)
        {
            this.msg = msg;
            this.macnetsId = macnetsId;
            this.socket = socket;
            this.encoding = encoding;
        }

        public void run()
        {
            string answer;
            try
            {
                NameValueCollection form = new NameValueCollection();
                form["id"] = macnetsId;
                // Sends the enum's numeric value, so 电话 becomes "2".
                form["type"] = ((int)msg.Type).ToString();
                form["tel"] = msg.Tel;
                form["content"] = msg.Content;
                using (WebClient client = new WebClient())
                {
                    //网关答复流水号
                    string no = Encoding.UTF8.GetString(client.UploadValues(ConfigurationManager.AppSettings["SmsUrl"], form));
                    // Any success reply counts as sent; its body is used only in the log line.
                    answer = "20:SMS send OK!";
                    LogUtil.Log("网关流水号" + no);
                }
            }
            catch (Exception ex)
            {
                //网关拒绝时取其答复的原因，否则取异常信息
                WebException we = ex as WebException;
                string reason = ex.Message;
                // Response is null when no HTTP reply arrived, as with a refused connection; then
                // the exception message is the reason. An error status such as 400 gives its body,
                // such as "tel须为数字".
                if (we != null && we.Response != null)
                    using (StreamReader reader = new StreamReader(we.Response.GetResponseStream(), Encoding.UTF8))
                        reason = reader.ReadToEnd();
                answer = "21:SMS send ERROR!" + reason;
            }
            LogUtil.Log(answer + "->" + msg.Type + " " + msg.Tel + " " + msg.Content);
            try
            {
                socket.Send(encoding.GetBytes(answer + "\r\n"));
            }
            catch (Exception ex)
            {
                LogUtil.Log("回复客户端失败：" + ex.Message);
            }
        }
    }
}
