using System;
using System.Windows.Forms;

namespace ObjectRelocator
{
    static class Program
    {
        /// <summary>
        /// Opens the window on the map file named by the first argument.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.Run(new ObjectRelocator(new core.Map(args[0])));
        }
    }
}
