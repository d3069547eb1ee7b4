/*
 * Opens the main form with the file path given as the first command-line argument.
 */
using System;
using System.Windows.Forms;
using System.IO;
namespace CommentEdit
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main(String[] args)
        {
            // With no argument or a nonexistent file, it exits without showing any window.
            if (args.Length<1)
            {
                return;
            }
            if (!File.Exists(args[0]))
            {
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1(args[0]));
        }
    }
}
