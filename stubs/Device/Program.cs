// The start program: the phone's screen is the console, its touch is standard input (one command a line).
using System;

namespace BridaVelDevice
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Phone phone = Phone.Start(Environment.GetEnvironmentVariable("DEVICE_DATA"));
            Console.Write(phone.Screen);
            string line;
            while (!phone.Quitted && (line = Console.ReadLine()) != null)
            {
                Console.WriteLine("> " + line);
                string screen = phone.Do(line);
                if (line.Trim() != "quit")
                {
                    Console.Write(screen);
                }
            }
            if (!phone.Quitted)
            {
                Console.WriteLine("> (end of input)");
                Console.Write(phone.CancelAndQuit());
            }
        }
    }
}
