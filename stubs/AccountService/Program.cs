// Stands in for the account service (a Windows service) and its sign-in agent program: started
// by a person with `dotnet run --project stubs/AccountService`, it listens until Enter is pressed.
// Started by the client with "--mode console ..." (manageAccount), it shows what was asked and ends.
using System;

namespace Braribex.Stubs.AccountService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length > 1 && args[0] == "--mode" && args[1] == "console")
            {
                Console.WriteLine("manage account: " + string.Join(" ", args, 2, args.Length - 2));
                return;
            }
            using (AccountService.Start())
            {
                Console.WriteLine("account service stand-in listening at endpoint " + AccountService.ServiceEndpoint
                    + " and agent endpoint " + AccountService.AgentEndpoint + "; Enter stops it");
                Console.ReadLine();
            }
        }
    }
}
