// Stand-in for the installed Meltalio app, which is another program: it only leaves a sign that the
// launcher started it.
using System;
using System.IO;
using System.Reflection;

static class App
{
    static void Main()
    {
        File.WriteAllText(Assembly.GetExecutingAssembly().Location + ".started", DateTime.Now.ToString("o"));
        Console.WriteLine("Meltalio started");
    }
}
