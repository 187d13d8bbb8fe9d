/*
 * Finds an installed application by name and prints its key path and the values named after it.
 * Usage: Example.exe NAME [VALUE ...]
 */
using System;
using PELRADOR.Tools.Testing;

namespace PELRADOR.Tools.Testing.Example
{
    class Program
    {
        static int Main(string[] args)
        {
            RegTools regTools = new RegTools(Environment.Is64BitOperatingSystem);
            if (!regTools.FindApp(args[0]))
            {
                Console.WriteLine("not found: " + args[0]);
                return 1;
            }
            Console.WriteLine(regTools.key);
            for (int i = 1; i < args.Length; i++)
            {
                Console.WriteLine(args[i] + ": " + regTools.GetRegValue(args[i]));
            }
            return 0;
        }
    }
}
