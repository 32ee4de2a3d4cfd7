/*
 * Remotable client-side callback: a remote caller invokes LocallyHandleMessageArrived, which
 * raises MessageArrivedLocally when it has subscribers; the null lease keeps the object alive
 * indefinitely.
 */
using System;

namespace Common
{
   [Serializable]
   public class BroadcastEventHelper : MarshalByRefObject, IEventHelper
   {
      public event MessageArrivedHandler MessageArrivedLocally;

      public void LocallyHandleMessageArrived(Message msg)
      {
         if (MessageArrivedLocally != null)
         {
            MessageArrivedLocally(msg);
         }
      }

      public override object InitializeLifetimeService()
      {
         return null;
      }
   }
}
