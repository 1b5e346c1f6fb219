/*
 * Feeds each command-line argument to a BinStatisticsService as a bin number and logs each
 * collection through a file logger. It then prints the count, percentage and run for every bin
 * holding parts, followed by the OK-bin summary.
 */
using System;
using System.Linq;
using SdkLibrary.Maths.Statistics.BinStatistics;
using Tools.CQ.LI.Logging;

namespace Example
{
    /// <summary>
    /// Counts the bin numbers given as arguments, e.g. "Example.exe 1 1 12 3", and prints the
    /// bins that have parts. The counts are kept in Configs\BinAlarm.json across runs.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var service = new BinStatisticsService();
            // Bins 1 through 55 are seeded only when the service has no models yet, so existing
            // models are kept as they are.
            if (!service.BinModels.Any())
                service.Initialize(Enumerable.Range(1, 55).Select(no => new BinStatisticsModel { BinNo = no }));

            using (var logger = new LogPipeline().WriteTo.File().Build())
            {
                foreach (var arg in args)
                {
                    // A rejected argument is printed and logged at Warn, and the loop still goes
                    // on to the remaining arguments.
                    try
                    {
                        service.CollectBin(int.Parse(arg));
                        logger.Log("Bin", $"Part collected into bin {arg}");
                    }
                    catch (ArgumentException ex)
                    {
                        Console.WriteLine(ex.Message);
                        logger.Log("Bin", ex.Message, LogLevel.Warn);
                    }
                }
            }

            foreach (var bin in service.BinModels.Where(b => b.Count > 0))
                Console.WriteLine($"Bin {bin.BinNo}: {bin.Count} parts, {bin.Percentage:F1}%, run {bin.ContinuousCount}");
            Console.WriteLine($"OK bins: {service.OkBinCount} of {service.BinCount} parts, {service.OkBinPercentage:F1}%");
        }
    }
}
