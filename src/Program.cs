using System;

namespace CSharpImpl
{
    /// <summary>
    /// Empty entry point; the work happens through DriverAdapter's static methods.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
        }
    }
}
