/*
 * A BackgroundWorker subclass that only adds a public WorkerError flag, initially false.
 */
using System.Windows;
using System.Windows.Forms;

namespace XadesXml
{
    class BackGround : System.ComponentModel.BackgroundWorker
    {
        public bool WorkerError = false;
        public BackGround()
        {
        }

     }
}
