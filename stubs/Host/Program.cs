// Stand-in for the document-capture application that loads this plug-in: the shortest host that
// does its part with the real classes, and no more.
//   Host.exe save SETTINGS NAME TITLE [TOKEN]   TOKEN stands in for the Microsoft sign-in page
//   Host.exe send SETTINGS FILE...
//   Host.exe logout SETTINGS
using System;
using System.Linq;
using Mivolix.Action;
using Mivolix.DocumentCapture.Action;

namespace Host
{
    /// <summary>
    /// Drives the action from the command line. save builds an OneNoteActionImpl directly and
    /// writes its settings. send and logout load them through ActionFactory and write them back in
    /// the finally block, even after an ActionException.
    /// </summary>
    internal static class Program
    {
        private class ScannedFile : IFileInfo
        {
            public string FileName { get; set; }
        }

        [STAThread]
        private static int Main(string[] args)
        {
            var factory = new ActionFactory();
            if (args.Length >= 4 && args[0] == "save")
            {
                var created = new OneNoteActionImpl { Name = args[2], Title = args[3] };
                created.AccessToken = args.Length > 4 ? args[4] : created.ShowAuthentificationDialog(null);
                created.Save(args[1]);
                return 0;
            }
            if (args.Length >= 2 && (args[0] == "send" || args[0] == "logout"))
            {
                IAction action = factory.Create(factory.GetSupportedTypeId()[0], args[1]);
                try
                {
                    if (args[0] == "logout")
                    {
                        ((OneNoteActionImpl)action).Logout();
                        return 0;
                    }
                    foreach (string file in args.Skip(2))
                    {
                        action.AddFile(new ScannedFile { FileName = file });
                    }
                    action.ProgressChanged += (sender, e) => Console.WriteLine("{0}%", e.ProgressPercentage);
                    Console.CancelKeyPress += (sender, e) => { e.Cancel = true; action.Cancel(); };
                    action.DoAction();
                    Console.WriteLine("done: {0} file(s)", args.Length - 2);
                    return 0;
                }
                catch (ActionException e)
                {
                    Console.WriteLine(e.Message);
                    return 1;
                }
                finally
                {
                    action.Save(args[1]);
                }
            }
            Console.WriteLine("usage: Host.exe save SETTINGS NAME TITLE [TOKEN] | send SETTINGS FILE... | logout SETTINGS");
            return 2;
        }
    }
}
