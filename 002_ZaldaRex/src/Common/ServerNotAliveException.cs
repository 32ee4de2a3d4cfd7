/*
 * Exception whose Message is always the same fixed not-connected text.
 */
namespace Common
{
   using System;

   public class ServerNotAliveException : Exception
   {
      public override string Message
      {
         get { return "Server is not connected!"; }
      }
   }
}
