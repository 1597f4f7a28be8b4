using System;
using System.Configuration;
using System.Linq;
using System.Threading;

namespace Stubs
{
    /// <summary>
    /// Starts the reader stand-in on the ReaderAddress setting and the service stand-in on the
    /// ServiceHost setting (App.config). Arguments: --card "track1|track2|track3" sets the card that
    /// a swipe delivers; --user TOKEN (repeatable) adds a user the login service knows.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string[] card = { "%B4111111111111111^TEST/CARD^2912101000000000?", ";4111111111111111=29121010000000000?", "" };
            var users = new System.Collections.Generic.List<string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--card")
                    card = (args[i + 1] + "||").Split('|').Take(3).ToArray();
                else if (args[i] == "--user")
                    users.Add(args[i + 1]);
            }
            string readerAddress = ConfigurationManager.AppSettings["ReaderAddress"];
            string serviceHost = ConfigurationManager.AppSettings["ServiceHost"];
            new ReaderStub(readerAddress, card).Start();
            new ServiceStub(serviceHost.TrimEnd('/') + "/", users).Start();
            Console.WriteLine("Reader stand-in on " + readerAddress + ", service stand-in on " + serviceHost);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
