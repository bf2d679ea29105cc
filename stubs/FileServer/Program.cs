// Starts the stand-in for Calnovia's file and package server: FileServer.exe <port> <dataFolder>
using System;
using System.Threading;

namespace FileServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: FileServer.exe <port> <dataFolder>");
                return;
            }
            new FileServer(int.Parse(args[0]), args[1]).Start();
            Console.WriteLine($"FileServer on port {args[0]}, data in {args[1]}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
