using System;

namespace ExternalIntegration.IntegratorAgent
{
    /// <summary>
    /// The start. One argument, an item id, processes that queued item; two, an operation and its
    /// data, run the synchronous HTTP integration and print its outcome.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 1)
            {
                new IntegratorAgent().Integrate(long.Parse(args[0]));
                return 0;
            }

            if (args.Length == 2)
            {
                var result = new IntegratorAgent().Integrate(args[1], args[0]);
                Console.WriteLine($"Success: {result.Success}");
                if (result.ErrorMessagesConnect != null)
                {
                    Console.WriteLine($"Error: {result.ErrorMessagesConnect.GetErrorMessage()}");
                }
                return result.Success ? 0 : 1;
            }

            Console.Error.WriteLine("Usage: IntegratorAgent <itemId> | IntegratorAgent <operation> <internalData>");
            return 2;
        }
    }
}
