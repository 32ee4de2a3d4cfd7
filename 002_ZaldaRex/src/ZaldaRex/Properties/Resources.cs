/*
 * Exposes the program's icons as typed properties backed by one shared resource manager.
 */
using System.Drawing;
using System.Resources;

namespace ZaldaRex.Properties
{
    /// <summary>
    /// Ikony programu (Resources.resx).
    /// </summary>
    internal class Resources
    {
        /// <summary>
        /// Looks up resources under this type's full name in its assembly.
        /// </summary>
        private static readonly ResourceManager oRes = new ResourceManager(typeof(Resources));

        /// <summary>
        /// Each access fetches the icon again; a missing name yields null rather than an exception.
        /// </summary>
        internal static Icon client { get { return (Icon)oRes.GetObject("client"); } }
        internal static Icon client_print { get { return (Icon)oRes.GetObject("client_print"); } }
        internal static Icon server { get { return (Icon)oRes.GetObject("server"); } }
        internal static Icon server_error { get { return (Icon)oRes.GetObject("server_error"); } }
        internal static Icon server_print { get { return (Icon)oRes.GetObject("server_print"); } }
    }
}
