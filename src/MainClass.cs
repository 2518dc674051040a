using System;

namespace Ceville
{
    /// <summary>
    /// The program's start.
    /// </summary>
    static class MainClass
    {
        [STAThread]
        static void Main()
        {
            Data.init();
        }
    }
}
