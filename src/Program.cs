/*
 * Starts App, keeps the process alive while App.IsWork stays true, then calls App.Stop once it
 * turns false.
 */
using SherpaCoordinator;
using System;

internal class Program
{
    [STAThread]
    internal static void Main()
    {
        Run(Environment.GetCommandLineArgs());
    }

    private static void Run(string[] args)
    {
        App.Start();

        while(App.IsWork)
        {
            // The flag is rechecked once a second, so Stop may begin up to about a second after
            // IsWork clears.
            System.Threading.Thread.Sleep(1000);
        }

        App.Stop();
    }
}
