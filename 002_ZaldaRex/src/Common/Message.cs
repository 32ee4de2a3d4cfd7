/*
 * Serializable wrapper carrying one text string, exposed read-only through Text.
 */
using System;

namespace Common
{
   [Serializable]
   public class Message
   {
      public string _msg;

      public Message(string msg)
      {
         _msg = msg;
      }

      public string Text
      {
         get { return _msg; }
      }
   }
}
