using System;
using System.Reflection;
using System.Threading;

namespace BravoZa.Tests
{
    // What the tests share: the answers' control characters, the opening of the licence check, polling.
    public static class Calls
    {
        public static string Success(string content = "")
        {
            return (char)1 + content;
        }

        public static string Error(string content)
        {
            return (char)15 + content;
        }

        // Begins behind the licence check: opens the calls for the test that asks.
        public static void Open(bool open = true)
        {
            typeof(Client).GetField("IgnoreCalls", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, !open);
        }

        public static string WaitFor(Func<string> call, Func<string, bool> done)
        {
            var answer = call();
            for (int i = 0; i < 100 && !done(answer); i++)
            {
                Thread.Sleep(100);
                answer = call();
            }
            return answer;
        }
    }
}
