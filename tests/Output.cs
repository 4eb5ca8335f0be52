using System;
using System.IO;
using Xunit;

// The calls print with Console.WriteLine, and the output is read with Console.SetOut.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TSVar2MVVar.Tests
{
    internal static class Output
    {
        public static string Of(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return writer.ToString();
        }
    }
}
