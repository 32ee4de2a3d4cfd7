/*
 * Declares the message-arrival callback, the broadcast contract and a hook for handling an arrived
 * Message locally.
 */
namespace Common
{
   public delegate void MessageArrivedHandler(Message msg);

   public interface IBroadcaster
   {
      event MessageArrivedHandler MessageArrived;

      void BroadcastMessage(Message msg);
   }

   public interface IEventHelper
   {
      void LocallyHandleMessageArrived(Message msg);
   }
}
