// Stand-in for a game client (the 8.60 client or the OTC), a host program that can't be had here.
// It appends one line with its own file name, its arguments and its working directory to
// game-client.log in its working directory, then exits.
using System;
using System.IO;

namespace WelriRia.GameClient
{
    static class Program
    {
        static void Main(string[] args)
        {
            string self = Path.GetFileName(typeof(Program).Assembly.Location);
            File.AppendAllText("game-client.log", self + " [" + string.Join(" ", args) + "] " + Environment.CurrentDirectory + Environment.NewLine);
        }
    }
}
