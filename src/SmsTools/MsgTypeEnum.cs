namespace SmsTools
{
    /// <summary>
    /// 消息类型：报文的第一位数字
    /// </summary>
    public enum MsgTypeEnum
    {
        短信 = 1,
        电话 = 2
    }
}
