using System;
using System.IO;
using System.Windows.Forms;
using Brarira.Framework;

namespace Brarira.Example
{
    /// <summary>
    /// Uses Data as a Windows Forms program would: opens the database file named on the command
    /// line, or creates it when it is missing and fills it through Customer.sql; then shows Export and
    /// Import.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            string fileName = Path.GetFullPath(args.Length > 0 ? args[0] : "Example.sdf");
            Data data = new Data();
            if (File.Exists(fileName))
            {
                if (!data.OpenDatabase(fileName))
                    return;
            }
            else
            {
                if (!data.CreateDatabase(fileName))
                    return;
                data.ExecuteFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Customer.sql"));
            }
            data.Export();
            data.Import();
            data.Dispose();
        }
    }
}
