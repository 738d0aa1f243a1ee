using System;

namespace BravoZa.Example
{
    // Does the server's part: each line of standard input is a callExtension string for Client.Invoke,
    // and each answer is written as one line.
    public static class Program
    {
        public static void Main()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Console.WriteLine(Client.Invoke(line));
            }
        }
    }
}
