/*
 * Entry point that forwards its command-line arguments unchanged to ClassGenConsole.Program.Main.
 */
using System;
namespace ClassGenConsole32
{
    class Program
    {
        static void Main (String[] aArgs)
        {
            ClassGenConsole.Program.Main(aArgs);
        }
    }
}
