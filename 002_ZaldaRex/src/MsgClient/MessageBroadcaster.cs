namespace MsgClient
{
   /// <summary>
   /// Nadawca komunikatów po stronie klienta: ten sam co MsgServer.Broadcaster.
   /// </summary>
   public class MessageBroadcaster : MsgServer.Broadcaster
   {
   }
}
