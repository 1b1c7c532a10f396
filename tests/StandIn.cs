using System;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Tests that share the stand-in's state (stubs/) run one after another.
    /// </summary>
    [CollectionDefinition("Stand-in", DisableParallelization = true)]
    public class StandInCollection
    {
    }

    internal static class StandIn
    {
        /// <summary>
        /// The settings folder the stand-in reads; the test command sets SCARD_STUB_DIR.
        /// </summary>
        public static readonly string Dir = Environment.GetEnvironmentVariable("SCARD_STUB_DIR")
            ?? throw new InvalidOperationException("SCARD_STUB_DIR is not set: run the README test command");

        /// <summary>
        /// Replaces the settings with the given pairs of file name and content.
        /// </summary>
        public static void Settings(params string[] nameAndContent)
        {
            foreach (string file in Directory.GetFiles(Dir))
            {
                File.Delete(file);
            }
            for (int i = 0; i < nameAndContent.Length; i += 2)
            {
                File.WriteAllText(Path.Combine(Dir, nameAndContent[i]), nameAndContent[i + 1]);
            }
        }
    }
}
