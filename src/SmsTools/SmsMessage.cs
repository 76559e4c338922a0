/*
 * Plain holder for one parsed message, with no checks on its properties.
 */
namespace SmsTools
{
    /// <summary>
    /// 报警消息：类型、号码、内容
    /// </summary>
    public class SmsMessage
    {
        public MsgTypeEnum Type { get; set; }
        public string Tel { get; set; }
        public string Content { get; set; }
    }
}
