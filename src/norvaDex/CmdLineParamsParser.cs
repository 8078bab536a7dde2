/*
 * Builds a CollectorConfig from command-line arguments using two static tables: one for options
 * that take an integer value and one for flags that take none. TryParseParams walks the arguments
 * left to right, and each table entry is a setter that writes straight into the config. Arguments
 * found in neither table are passed over without a message. Parsing stops and returns false on
 * "/?", or on a missing or non-integer value, after printing a line to the console.
 */
using norvaDex.Collector.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace norvaDex
{
    /// <summary>
    /// Returns true with a filled config, or false after printing help or an error to the console.
    /// </summary>
    interface ICmdLineParamsParser
    {
        public bool TryParseParams(string[] args, out Collector.Data.CollectorConfig config);
    }
    internal class CmdLineParamsParser : ICmdLineParamsParser
    {
        /// <summary>
        /// Maps each option name to a setter for options that take an integer. The static
        /// constructor replaces this empty instance before any parse runs.
        /// </summary>
        static Dictionary<string, Action<CollectorConfig, int>> intParmsParsersDefinition = new Dictionary<string, Action<CollectorConfig, int>>();
        static Dictionary<string, Action<CollectorConfig>> switcherParmsParsersDefinition = new Dictionary<string, Action<CollectorConfig>>();
        static CmdLineParamsParser()
        {
            PrepareParmsParsersDefinition();
        }

        /// <summary>
        /// Lookup is exact and case-sensitive, so "--topcount" is not recognised. Unit options
        /// scale the given number: --MinValueKb 4 stores 4096, and --CriticalThresholdMb 2 stores
        /// 2097152 as a decimal.
        /// </summary>
        static void PrepareParmsParsersDefinition()
        {
            intParmsParsersDefinition = new Dictionary<string, Action<CollectorConfig, int>>()
            {
                { "--IntervalMin", (config, value) => config.IntervalMin = value},
                { "--TopCount", (config, value) => config.TopCount = value},
                { "--MaxTotalCount", (config, value) => config.MaxTotalCount = value},
                { "--MinValueKb", (config, value) => config.MinValue = value*1024},
                { "--CriticalThresholdMb", (config, value) => config.CriticalThreshold = value*1024m*1024},
                { "--CriticalProcessThresholdMb", (config, value) => config.CriticalProcessThreshold = value*1024m*1024}
            };
            switcherParmsParsersDefinition = new Dictionary<string, Action<CollectorConfig>>()
            {
                { "--FilterSystemRegistryMftEtc", (config) => config.FilterSystemRegistryMftEtc = true},
                { "--HideFileName", (config) => config.HideFileName = true},
                { "--HideUserName", (config) => config.HideUserName = true}
            };
        }

        public bool TryParseParams(string[] args, out Collector.Data.CollectorConfig config)
        {
            // Every parse starts from a fresh config, so options not given keep the
            // CollectorConfig defaults. CleanHistoryAfterEachRequest is set to true here, and no
            // option changes it.
            config = new CollectorConfig()
            {
                CleanHistoryAfterEachRequest = true
            };
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == @"/?")
                {
                    var names = string.Join(Environment.NewLine, intParmsParsersDefinition.Keys.Union(switcherParmsParsersDefinition.Keys));
                    Console.WriteLine($@"Possible params are: {Environment.NewLine}{names}");
                    return false;
                }
                if (intParmsParsersDefinition.TryGetValue(args[i], out var parsingDefinition))
                {
                    string parameterNameToReport = args[i];
                    // Moves the index onto the value, so the loop's own increment then steps past
                    // it. An integer option given as the last argument fails here.
                    if (++i >= args.Length)
                    {
                        Console.WriteLine($@"Value of {parameterNameToReport} is missing.");
                        return false;
                    }
                    var valueToParse = args[i];
                    if (!int.TryParse(valueToParse, out var value))
                    {
                        Console.WriteLine($@"Failed to parse {parameterNameToReport}: {valueToParse} as int.");
                        return false;
                    }
                    // If an option is repeated, its last occurrence wins, because each setter only
                    // assigns.
                    parsingDefinition(config, value);
                }
                if (switcherParmsParsersDefinition.TryGetValue(args[i], out var switcherDefinition))
                {
                    switcherDefinition(config);
                }
            }
            return true;
        }
    }
}
