// Stand-in for the host application's message types, which can't be had here: only the members that
// the add-in uses. SendLocal writes the body to standard output instead of handing it to the host.
using System;

namespace Micaps.Msg
{
    public class MessageBody
    {
        public string Command { get; set; }
        public object UserData { get; set; }
    }

    public class MessageProcessor
    {
        private static readonly MessageProcessor _instance = new MessageProcessor();
        public static MessageProcessor Instance
        {
            get { return _instance; }
        }
        public void SendLocal(MessageBody body)
        {
            Console.WriteLine(body.Command + " " + body.UserData);
        }
    }
}
namespace Micaps.Message
{
    public class SwanUDPMessageData
    {
        public object MessageContent { get; set; }
    }
}
