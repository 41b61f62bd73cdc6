namespace SDK_Demo_Net
{
    using System;
    using System.Windows.Forms;

    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);           
            // Run blocks until the form closes; devices open in its constructor.
            Application.Run(new MianForm());

        }
    }
}
