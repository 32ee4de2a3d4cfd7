/*
 * Creates client proxies for remoting types from their registered well-known client entries. The
 * lookup table is built once, on the first GetObject call, from RemotingConfiguration, so types
 * must be registered before that call.
 */
using System;
using System.Collections;
using System.Runtime.Remoting;

namespace Common
{
   public class RemotingHelper
   {
      internal static bool _isInit;
      static IDictionary _wellKnownTypes;

      // side with client
      public static object GetObject(Type type)
      {
         if (!_isInit)
         {
            InitTypeCache();
         }

         WellKnownClientTypeEntry entry = (WellKnownClientTypeEntry)_wellKnownTypes[type];
         if (entry == null)
         {
            // Only types registered as well-known client types can be resolved.
            throw new RemotingException("Type not found");
         }

         return Activator.GetObject(entry.ObjectType, entry.ObjectUrl);
      }

      private static void InitTypeCache()
      {
         _wellKnownTypes = new Hashtable();
         foreach (WellKnownClientTypeEntry entry in RemotingConfiguration.GetRegisteredWellKnownClientTypes())
         {
            _wellKnownTypes.Add(entry.ObjectType, entry);
         }

         _isInit = true;
      }
   }
}
