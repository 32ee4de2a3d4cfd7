/*
 * Server-side remoting object that passes each broadcast message to every subscribed handler. A
 * handler that throws is logged to the console and unsubscribed, so later broadcasts skip it. The
 * null lease keeps the object alive indefinitely.
 */
using System;
using Common;

namespace MsgServer
{
   [Serializable]
   public class Broadcaster : MarshalByRefObject, IBroadcaster 
   {
      public override object InitializeLifetimeService()
      {
         return null;
      }

      public event MessageArrivedHandler MessageArrived;

      public void BroadcastMessage(Message msg)
      {
         SafeInvokeEvent(msg);
      }

      private void SafeInvokeEvent(Message msg)
      {
         if (MessageArrived == null)
         {
            return;
         }

         MessageArrivedHandler eventListener = null;

         // GetInvocationList returns a snapshot, so removing a handler inside the loop does not
         // disturb the iteration.
         foreach (Delegate d in MessageArrived.GetInvocationList())
         {
            try
            {
               eventListener = (MessageArrivedHandler)d;
               eventListener(msg);
            }
            catch (Exception ex)
            {
               Console.Write(ex.Message);
               MessageArrived -= eventListener;
            }
         }
      }
   }
}
