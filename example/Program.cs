/*
 * Starts the host, then runs each line of standard input through it until the input ends.
 */
using System;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            Host.Start();
            string line;
            while ((line = Console.ReadLine()) != null) Host.Run(line);
        }
    }
}
